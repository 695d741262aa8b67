using CalraVo.Client.Session;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// Brings the server connection back after it was lost (or never made on this run), from the refresh token the
/// session remembered, without opening a browser. Whoever holds the connection takes the new one from
/// <see cref="Reconnected"/>.
/// </summary>
internal sealed class ServerReconnectHandler(VaultSession session, TimeProvider clock)
{
    internal event EventHandler<IVaultServer>? Reconnected;

    /// <summary>The resumed connection, or null when no sign-in is remembered on this device.</summary>
    internal async Task<IVaultServer?> ResumeAsync(CancellationToken cancellationToken)
    {
        var refreshToken = await session.ReadRememberedSignInAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        var server = await ServerConnection.ResumeAsync(new Uri(session.Profile.ServerUrl), refreshToken, clock, cancellationToken)
            .ConfigureAwait(true);
        // The refresh token may rotate on resume; the new one is what the next run resumes from.
        await session.RememberSignInAsync(server.RefreshToken, cancellationToken).ConfigureAwait(true);
        Reconnected?.Invoke(this, server);
        return server;
    }
}
