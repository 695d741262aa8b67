/*
 * A stream that is never connected and never produces a notice, exposing one shared Instance.
 */
using CalraVo.Contracts;

namespace CalraVo.Client.Api;

public sealed class IdleVaultEventStream : IVaultEventStream
{
    public static IdleVaultEventStream Instance { get; } = new();

    public bool IsConnected => false;

    public async ValueTask<VaultEvent> ReadAsync(CancellationToken cancellationToken)
    {
        // This only ends by throwing on cancellation, so the Ping below is never returned.
        await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        return new VaultEvent(VaultEventKinds.Ping, null, null, null, null, null);
    }

    public bool TryRead(out VaultEvent notice)
    {
        notice = new VaultEvent(VaultEventKinds.Ping, null, null, null, null, null);
        return false;
    }

    public void Dispose()
    {
    }
}
