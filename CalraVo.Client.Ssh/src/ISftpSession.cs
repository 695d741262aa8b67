namespace CalraVo.Client.Ssh;

/// <summary>
/// SFTP over a connection whose host key has been accepted, closed on disposal along with the connection it rides on.
/// </summary>
public interface ISftpSession : IRemoteFileStore, IAsyncDisposable
{
    /// <summary>
    /// The key the host presented for what it said it was.
    /// </summary>
    HostKeyPresentation HostKey { get; }

    /// <summary>
    /// The bulk cipher the negotiation agreed on, null only if the answer somehow came with no name on it.
    /// </summary>
    string? Cipher { get; }
}
