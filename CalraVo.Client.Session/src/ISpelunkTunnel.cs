using CalraVo.Client.Api;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Session;

/// <summary>
/// Opening one relayed element connection, and showing that the element — not the relay — is
/// on the other end.
/// </summary>
/// <remarks>
/// The relay only mints the address the operator dials; it is not trusted to say which element
/// answers. The far end is checked against the sign-in this client already holds, so a relay
/// cannot stand in for an element it merely names.
/// </remarks>
public interface ISpelunkTunnel
{
    /// <summary>
    /// Opens the tunnel and verifies — against <paramref name="signIn"/> — that the far end is
    /// the element it names, not whatever a relay answered.
    /// </summary>
    Task<SpelunkTunnelRoute> OpenAsync(
        string apiBase,
        Guid serverId,
        string token,
        int port,
        SpelunkSignIn? signIn,
        CancellationToken cancellationToken);
}
