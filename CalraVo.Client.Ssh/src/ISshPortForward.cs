namespace CalraVo.Client.Ssh;

/// <summary>
/// One port forward, from the moment it is asked for to when it is taken down: what was asked, what is actually
/// bound and how it ended.
/// </summary>
public interface ISshPortForward : IAsyncDisposable
{
    /// <summary>
    /// What was asked for, exactly as it was asked for.
    /// </summary>
    SshPortForwardSpec Spec { get; }

    /// <summary>
    /// The port the machine is actually listening on, which differs from the requested one when it asked for 0.
    /// </summary>
    int BoundPort { get; }

    /// <summary>
    /// Whether it is currently accepting connections.
    /// </summary>
    bool IsListening { get; }

    /// <summary>
    /// The last error the forward ran into, null when there was none.
    /// </summary>
    string? LastError { get; }

    /// <summary>
    /// Raised when the forward fails.
    /// </summary>
    event EventHandler<SshPortForwardErrorEventArgs>? ErrorOccurred;
}
