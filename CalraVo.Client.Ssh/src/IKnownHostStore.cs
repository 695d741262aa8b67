namespace CalraVo.Client.Ssh;

/// <summary>
/// The store of trusted host keys the connection factory consults before it believes a server's claim to an address.
/// </summary>
public interface IKnownHostStore
{
    /// <summary>
    /// What is trusted for this host, port and algorithm, or null when there is no entry and the user will therefore be asked.
    /// </summary>
    /// <param name="algorithm">As the server itself names it in the host key message.</param>
    ValueTask<string?> FindAsync(string host, int port, string algorithm, CancellationToken cancellationToken);

    /// <summary>
    /// Every key already trusted for this host and port.
    /// </summary>
    ValueTask<IReadOnlyList<HostKeyPresentation>> FindForEndpointAsync(
        string host,
        int port,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records the presented key as trusted.
    /// </summary>
    ValueTask TrustAsync(HostKeyPresentation presentation, CancellationToken cancellationToken);

    /// <summary>
    /// Takes every trusted key for one host and port out of the store.
    /// </summary>
    /// <returns>How many entries went, zero for an address the store has never met, which is not an error.</returns>
    ValueTask<int> ForgetAsync(string host, int port, CancellationToken cancellationToken);
}
