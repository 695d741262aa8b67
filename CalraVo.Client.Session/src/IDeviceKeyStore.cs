namespace CalraVo.Client.Session;

/// <summary>
/// Where this device's private key is kept between sessions.
/// </summary>
public interface IDeviceKeyStore
{
    /// <summary>Whether this store can hold a key on this machine.</summary>
    /// <param name="cancellationToken">A token observed while checking.</param>
    ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken);

    /// <summary>Stores the device private key.</summary>
    /// <param name="devicePrivateKey">The key to store.</param>
    /// <param name="cancellationToken">A token observed while storing.</param>
    ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken);

    /// <summary>Loads the device private key, or <see langword="null"/> when none is stored.</summary>
    /// <param name="cancellationToken">A token observed while loading.</param>
    ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken);

    /// <summary>Removes the stored device private key.</summary>
    /// <param name="cancellationToken">A token observed while removing.</param>
    ValueTask ForgetAsync(CancellationToken cancellationToken);
}
