namespace CalraVo.Client.Ssh;

/// <summary>
/// Why the shell stopped producing output, so the session state can word it plainly.
/// </summary>
public enum SshSessionEnd
{
    /// <summary>
    /// The remote program exited or closed its side cleanly.
    /// </summary>
    RemoteClosed,

    /// <summary>
    /// The transport failed underneath the shell, including at the handshake before any program ran.
    /// </summary>
    ConnectionLost,

    /// <summary>
    /// This client closed it, for example because the connection is being replaced.
    /// </summary>
    ClosedLocally,
}
