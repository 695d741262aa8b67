using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// Runs the private-key protection probe once and forwards every store call to whichever
/// implementation survives it. The probe runs off the calling thread, so construction stays
/// synchronous and cheap.
/// </summary>
internal sealed class ProbedDeviceKeyStore : IDeviceKeyStore
{
    private readonly Task<IDeviceKeyStore> chosen;

    internal ProbedDeviceKeyStore(Func<IDeviceKeyStore> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);

        // If choose throws, the task faults and every later call rethrows that exception.
        chosen = Task.Run(choose);
    }

    internal Task<IDeviceKeyStore> Chosen => chosen;

    public async ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // Cancellation abandons only this wait; the probe keeps running and later calls reuse its
        // result.
        var store = await chosen.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Any store other than the unavailable one counts as available.
        return store is not UnavailableDeviceKeyStore;
    }

    public async ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken)
    {
        var store = await chosen.WaitAsync(cancellationToken).ConfigureAwait(false);

        await store.SaveAsync(devicePrivateKey, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken)
    {
        var store = await chosen.WaitAsync(cancellationToken).ConfigureAwait(false);

        return await store.TryLoadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask ForgetAsync(CancellationToken cancellationToken)
    {
        var store = await chosen.WaitAsync(cancellationToken).ConfigureAwait(false);

        await store.ForgetAsync(cancellationToken).ConfigureAwait(false);
    }
}
