namespace CalraVo.Client.Ssh;

/// <summary>
/// Opens file-transfer sessions, checking the host key before authentication starts.
/// </summary>
public interface ISftpSessionFactory
{
    /// <summary>
    /// Opens an SFTP session, refusing a host key that is not trusted before authentication starts and returning only once SFTP itself is negotiated.
    /// </summary>
    Task<ISftpSession> OpenSftpAsync(SshConnectionRequest request, CancellationToken cancellationToken);
}
