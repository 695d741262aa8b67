using CalraVo.Client.Ssh;

namespace CalraVo.Client.Session;

/// <summary>
/// Reaching a host whose only path from this computer is through its elements.
/// </summary>
public interface IServerRelay
{
    /// <summary>
    /// Whether any element of this vault offers a relay for its hosts.
    /// </summary>
    /// <remarks>
    /// A vault of only direct-reachable servers must leave this false, because a relay must
    /// never become a mandatory upgrade path for everyone.
    /// </remarks>
    bool IsOffered { get; }

    /// <summary>
    /// Opens the relayed path to one host.
    /// </summary>
    /// <param name="hostId">The connection to reach.</param>
    /// <param name="cancellationToken">A token observed while connecting.</param>
    /// <returns>The route to the host.</returns>
    Task<RelayRoute> OpenAsync(Guid hostId, CancellationToken cancellationToken);
}
