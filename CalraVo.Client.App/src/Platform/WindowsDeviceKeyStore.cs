using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

/// <summary><see cref="IDeviceKeyStore"/> for Windows, over the platform key-storage provider (CNG).
/// <para>
/// The device private key is sealed with an RSA key held by the Microsoft Platform Crypto Provider, and only the
/// sealed bytes are written to the device key file.
/// </para></summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceKeyStore : IDeviceKeyStore
{
    /// <summary>
    /// The default container name for the sealing key, also used when the container named by
    /// <c>DeviceKeyNames</c> does not exist.
    /// </summary>
    private const string KeyName = "CalraVo.DeviceKey.v1";

    /// <summary>
    /// The TPM-backed key storage provider.
    /// </summary>
    private const string PlatformProvider = "Microsoft Platform Crypto Provider";

    /// <summary>
    /// Shown when the key is used.
    /// </summary>
    private const string ConsentPrompt = "Unlock your CalraVo vault";

    private readonly ClientPaths paths;
    private readonly string keyName;

    public WindowsDeviceKeyStore(ClientPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        this.paths = paths;

        // The container name can differ per client paths; KeyName stays the fallback that
        // TryLoadAsync reads when this name has no container.
        keyName = DeviceKeyNames.For(paths, KeyName);
    }

    /// <summary>
    /// Whether the Platform provider will create and hold a key on this machine. A machine being unable
    /// to create a key at all is normal, so this answers rather than throwing.
    /// </summary>
    internal static bool IsSupported()
    {
        // A name only this probe knows, so creating it below can never collide with the user's own key.
        string probe = $"CalraVo.Probe.{Guid.CreateVersion7():N}";

        // The probe creates a real key, so it costs a provider round trip every time it is called,
        // including from each IsAvailableAsync.
        try
        {
            using CngKey key = CngKey.Create(
                CngAlgorithm.Rsa,
                probe,
                new CngKeyCreationParameters { Provider = new CngProvider(PlatformProvider) });

            // Deleted at once so probing leaves no container behind; if Delete throws a
            // CryptographicException the answer is still false.
            key.Delete();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Synchronous work wrapped in a completed ValueTask; the token is not observed.
    /// </summary>
    public ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken) => ValueTask.FromResult(IsSupported());

    public async ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken)
    {
        using CngKey key = OpenOrCreate(keyName);
        using var rsa = new RSACng(key);

        // OAEP with SHA-256 under the RSA key limits how many bytes can be sealed in one call; a
        // longer device key makes Encrypt throw.
        byte[] sealedKey = rsa.Encrypt(devicePrivateKey.Span, RSAEncryptionPadding.OaepSHA256);

        // The folder is ensured only after sealing succeeds, so a failed seal writes nothing to
        // disk.
        paths.EnsureCreated();
        // The file holds only ciphertext; it is overwritten whole, and a new container is created
        // only when none exists.
        await File.WriteAllBytesAsync(paths.DeviceKeyFile, sealedKey, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<byte[]> TryLoadAsync(CancellationToken cancellationToken)
    {
        // A missing file means no saved key and returns null, not an error.
        if (!File.Exists(paths.DeviceKeyFile))
        {
            return null;
        }

        byte[] sealedKey = await File.ReadAllBytesAsync(paths.DeviceKeyFile, cancellationToken).ConfigureAwait(false);

        // The named container is used when it exists; otherwise the default name is tried.
        string name = keyName is not KeyName && CngKey.Exists(keyName, new CngProvider(PlatformProvider))
            ? keyName
            : KeyName;

        // Any failure to unseal comes back as null, so callers cannot tell a missing container
        // from altered bytes.
        return Unseal(sealedKey, name);
    }

    /// <summary>
    /// Deletes the device key file and the sealing key's container.
    /// </summary>
    public ValueTask ForgetAsync(CancellationToken cancellationToken)
    {
        // The file goes first, so even if deleting the container fails the sealed key is no longer
        // on disk.
        if (File.Exists(paths.DeviceKeyFile))
        {
            File.Delete(paths.DeviceKeyFile);
        }

        // Only the per-paths name is removed; a container under the default KeyName is left in
        // place when the names differ.
        if (CngKey.Exists(keyName, new CngProvider(PlatformProvider)))
        {
            using CngKey key = CngKey.Open(keyName, new CngProvider(PlatformProvider));
            key.Delete();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Null where the key cannot be opened or the ciphertext is not openable with it (altered,
    /// truncated, or stored by something else).
    /// </summary>
    private static byte[] Unseal(byte[] sealedKey, string name)
    {
        try
        {
            // Checked before Open, so a missing container is an answer rather than an exception.
            if (!CngKey.Exists(name, new CngProvider(PlatformProvider)))
            {
                // A null here is the same answer as a decryption failure.
                return null;
            }

            using CngKey key = CngKey.Open(name, new CngProvider(PlatformProvider));
            using var rsa = new RSACng(key);
            return rsa.Decrypt(sealedKey, RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the named key when it exists and creates it otherwise.
    /// </summary>
    private static CngKey OpenOrCreate(string name)
    {
        var provider = new CngProvider(PlatformProvider);

        if (CngKey.Exists(name, provider))
        {
            return CngKey.Open(name, provider);
        }

        // ProtectKey with the prompt makes Windows ask for consent when the key is used; the probe
        // key is created without this policy.
        return CngKey.Create(
            CngAlgorithm.Rsa,
            name,
            new CngKeyCreationParameters
            {
                Provider = provider,
                UIPolicy = new CngUIPolicy(CngUIProtectionLevels.ProtectKey, ConsentPrompt),
                KeyCreationOptions = CngKeyCreationOptions.None,
            });
    }
}

/// <summary>Chooses the <see cref="IDeviceKeyStore"/> for the desktop platform the client runs on.</summary>
public static class DesktopDeviceKeyStores
{
    /// <summary>The right store for this machine, decided by what the platform offers.</summary>
    public static IDeviceKeyStore ForThisMachine(ClientPaths paths, Func<DevicePinPurpose, CancellationToken, ValueTask<string>> askForPin)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(askForPin);

        // Probed when the store is first asked rather than when the app starts.
        return new ProbedDeviceKeyStore(() => Choose(paths, askForPin));
    }

    private static IDeviceKeyStore Choose(ClientPaths paths, Func<DevicePinPurpose, CancellationToken, ValueTask<string>> askForPin)
    {
        // Order matters only in that each branch is gated by its own OS check; at most one
        // platform probe runs.
        if (OperatingSystem.IsWindows() && WindowsDeviceKeyStore.IsSupported())
        {
            return new WindowsDeviceKeyStore(paths);
        }

        if (OperatingSystem.IsMacOS() && MacDeviceKeyStore.IsSupported())
        {
            return new MacDeviceKeyStore(paths);
        }

        if (OperatingSystem.IsLinux() && LinuxDeviceKeyStore.IsSupported())
        {
            return new LinuxDeviceKeyStore(paths, askForPin);
        }

        // Reached when the platform offers no usable store, including when its probe fails.
        return new UnavailableDeviceKeyStore();
    }
}
