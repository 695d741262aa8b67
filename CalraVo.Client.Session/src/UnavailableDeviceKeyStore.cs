namespace CalraVo.Client.Session;

/// <summary>
/// The device key store of last resort: this machine has no secure place to keep the device's key.
/// </summary>
/// <remarks>
/// Worth choosing on purpose. A platform that reports itself unavailable is not broken, and the app's behaviour there
/// must stay what it is without this key: it signs in interactively and never offers to remember.
///
/// Saving still fails, because an inert store cannot quietly pretend to remember. Offering "sign in on this device"
/// on a machine that cannot keep the key would be worse than not offering it.
/// </remarks>
public sealed class UnavailableDeviceKeyStore : IDeviceKeyStore
{
    /// <summary>
    /// False is this store's normal answer, not a failure.
    /// </summary>
    public ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken) => ValueTask.FromResult(false);

    public ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken) =>
        throw new NotSupportedException(
            "This machine has no device key store. Check IsAvailableAsync before offering to register one.");

    /// <summary>
    /// Loading finds nothing instead of throwing, so looking for a remembered key is harmless here
    /// even though saving one is not.
    /// </summary>
    public ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult<byte[]?>(null);

    /// <summary>
    /// Nothing is ever stored, so forgetting has nothing to remove and succeeds.
    /// </summary>
    public ValueTask ForgetAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
