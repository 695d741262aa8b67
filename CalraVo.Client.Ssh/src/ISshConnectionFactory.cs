namespace CalraVo.Client.Ssh;

/// <summary>
/// Reaches a server, proves what it says it is, and logs in, in that order with the host key checked before any secret leaves the machine.
/// </summary>
public interface ISshConnectionFactory
{
    /// <param name="request">Where we are going and how we intend to be believed.</param>
    /// <param name="progress">Callback for phases of the attempt.</param>
    /// <param name="cancellationToken">Covers the whole attempt.</param>
    /// <returns>A connection with the host key accepted and the user logged in.</returns>
    Task<ISshConnection> ConnectAsync(
        SshConnectionRequest request,
        IProgress<SshConnectionPhase>? progress,
        CancellationToken cancellationToken);
}
