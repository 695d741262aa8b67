using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using CalraVo.Client.Session;
using Tpm2Lib;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// The file name each data directory keeps its device key under.
/// </summary>
internal static class DeviceKeyNames
{
    /// <summary>
    /// The default data directory keeps the <paramref name="legacy"/> name; any other
    /// directory gets that name plus 8 hex bytes of the SHA-256 of its normalised,
    /// upper-cased path. Normalised via <see cref="Path.GetFullPath(string)"/> +
    /// <see cref="Path.TrimEndingDirectorySeparator(string)"/>, so a trailing slash
    /// doesn't split one directory into two files.
    /// </summary>
    internal static string For(ClientPaths paths, string legacy)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var directory = Normalise(paths.DataDirectory);
        // The comparison ignores case, matching the upper-cased hash below, so case variants of
        // one path share one file.
        if (string.Equals(directory, Normalise(ClientPaths.Default.DataDirectory), StringComparison.OrdinalIgnoreCase))
            return legacy;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()));
        // The first 8 hash bytes become 16 lowercase hex characters appended after a dot.
        return legacy + "." + Convert.ToHexStringLower(hash.AsSpan(0, 8));
    }

    static string Normalise(string directory)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
}

/// <summary>
/// Keeps the device key sealed in the machine's TPM2, behind a PIN. The PIN never
/// leaves this process except as the auth value the TPM checks; nothing of it is
/// written anywhere.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxDeviceKeyStore : IDeviceKeyStore
{
    // Magic | u32 public length | public | u32 private length | private.
    static readonly byte[] Magic = "DSHTPMv1"u8.ToArray();
    /// <summary>
    /// Bound into the PIN hash, so the TPM auth value is tied to this use and format version.
    /// </summary>
    const string PinLabel = "calravo/devicekey/pin/v1";

    readonly ClientPaths paths;
    readonly Func<DevicePinPurpose, CancellationToken, ValueTask<string?>> askForPin;
    readonly Func<Tpm2Device> openDevice;

    public LinuxDeviceKeyStore(ClientPaths paths, Func<DevicePinPurpose, CancellationToken, ValueTask<string?>> askForPin)
        : this(paths, askForPin, static () => new LinuxTpmDevice()) { }

    internal LinuxDeviceKeyStore(ClientPaths paths,
        Func<DevicePinPurpose, CancellationToken, ValueTask<string?>> askForPin,
        Func<Tpm2Device> openDevice)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(askForPin);
        ArgumentNullException.ThrowIfNull(openDevice);
        this.paths = paths;
        this.askForPin = askForPin;
        this.openDevice = openDevice;
    }

    // An ECC primary under the owner hierarchy, with the stock storage template
    // (fixedTPM, sensitiveDataOrigin, userWithAuth, the AES/CFB symmetric definition).
    static TpmPublic PrimaryTemplate => new(
        TpmAlgId.Sha256,
        ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin
            | ObjectAttr.UserWithAuth | ObjectAttr.NoDA | ObjectAttr.Restricted | ObjectAttr.Decrypt,
        null,
        new EccParms(new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb), new NullAsymScheme(), EccCurve.NistP256, new NullKdfScheme()),
        new EccPoint());

    // Data rather than a key, so the keyedhash attributes — none of the key ones,
    // and decrypt/sign never apply to it — and no scheme or auth policy.
    static TpmPublic SealedTemplate => new(
        TpmAlgId.Sha256,
        ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.UserWithAuth,
        null,
        new KeyedhashParms(new NullSchemeKeyedhash()),
        new Tpm2bDigestKeyedhash());

    /// <summary>
    /// Whether this machine's TPM2 can be reached at all.
    /// </summary>
    internal static bool IsSupported() => IsSupported(static () => new LinuxTpmDevice());

    /// <summary>
    /// Whether a primary can be created on the device <paramref name="openDevice"/> opens;
    /// the device is disposed here.
    /// </summary>
    internal static bool IsSupported(Func<Tpm2Device> openDevice)
    {
        ArgumentNullException.ThrowIfNull(openDevice);
        try
        {
            // Any failure, including a missing device or a refused CreatePrimary, counts as
            // unsupported.
            using var device = openDevice();
            device.Connect();
            var tpm = new Tpm2(device, Behavior.Strict);
            var primary = CreatePrimary(tpm);
            tpm.FlushContext(primary);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    public ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken)
        => new(IsSupported(openDevice));

    public async ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken)
    {
        var pin = await askForPin(DevicePinPurpose.Choosing, cancellationToken).ConfigureAwait(false);
        // A null or empty PIN aborts the save as cancellation, and any existing key file is left
        // untouched.
        if (string.IsNullOrEmpty(pin))
            throw new OperationCanceledException("No PIN was chosen, so no device key was stored.");

        // A copy is made because Seal zeroes its argument and the caller's buffer must stay
        // intact.
        var key = devicePrivateKey.ToArray();
        var protectedKey = await Task.Run(() => Seal(pin, key), cancellationToken).ConfigureAwait(false);
        paths.EnsureCreated();
        // The file holds only TPM-wrapped parts; it is usable only with this TPM's owner primary
        // and the PIN.
        await File.WriteAllBytesAsync(paths.DeviceKeyFile, protectedKey, cancellationToken).ConfigureAwait(false);
    }

    byte[] Seal(string pin, byte[] devicePrivateKey)
    {
        var pinAuth = PinAuth(pin);
        try
        {
            using var device = openDevice();
            device.Connect();
            var tpm = new Tpm2(device, Behavior.Strict);
            var primary = CreatePrimary(tpm);
            try
            {
                // The PIN hash becomes the sealed object's auth value; the key bytes are the
                // sealed data.
                var privatePart = tpm.Create(primary, new SensitiveCreate(pinAuth, devicePrivateKey),
                    SealedTemplate, null, [], out var publicPart, out _, out _, out _);
                return Pack(publicPart, privatePart);
            }
            finally { tpm.FlushContext(primary); }
        }
        finally
        {
            // Cleared whether the seal succeeds or throws.
            CryptographicOperations.ZeroMemory(pinAuth);
            CryptographicOperations.ZeroMemory(devicePrivateKey);
        }
    }

    public async ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken)
    {
        // A missing file, an unreadable one or no PIN all return null before the TPM is opened.
        if (!File.Exists(paths.DeviceKeyFile))
            return null;
        // A key file this version can't read is no key at all.
        if (!TryUnpack(await File.ReadAllBytesAsync(paths.DeviceKeyFile, cancellationToken).ConfigureAwait(false),
            out var publicPart, out var @private))
            return null;

        var pin = await askForPin(DevicePinPurpose.Entering, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(pin))
            return null;

        return await Task.Run(() => Unseal(pin, publicPart, @private), cancellationToken).ConfigureAwait(false);
    }

    byte[]? Unseal(string pin, TpmPublic publicPart, TpmPrivate @private)
    {
        var pinAuth = PinAuth(pin);
        try
        {
            using var device = openDevice();
            device.Connect();
            var tpm = new Tpm2(device, Behavior.Strict);
            var primary = CreatePrimary(tpm);
            try
            {
                var blob = tpm.Load(primary, @private, publicPart);
                try
                {
                    // The PIN hash is used as password auth for the Unseal command on the blob.
                    return tpm[(SessionBase)pinAuth].Unseal(blob);
                }
                finally { tpm.FlushContext(blob); }
            }
            finally { tpm.FlushContext(primary); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A wrong PIN, a failed AuthValue, a corrupt resource manager — the key just
            // stays closed; no detail, and never the PIN.
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pinAuth);
        }
    }

    // "Forget this device's key" — deletes the blob.
    public ValueTask ForgetAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(paths.DeviceKeyFile))
            File.Delete(paths.DeviceKeyFile);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// SHA-256 gives a fixed 32-byte auth value whatever the PIN's length.
    /// </summary>
    static byte[] PinAuth(string pin) => SHA256.HashData(Encoding.UTF8.GetBytes(PinLabel + " " + pin));

    // A primary is derived deterministically under the owner hierarchy, so it is
    // recreated rather than stored — no TPM handle ever outlives one operation.
    static TpmHandle CreatePrimary(Tpm2 tpm) =>
        tpm.CreatePrimary(TpmRh.Owner, new SensitiveCreate(), PrimaryTemplate, null, [],
            out _, out _, out _, out _);

    static byte[] Pack(TpmPublic publicPart, TpmPrivate @private)
    {
        // Public part first, then the private part.
        var pub = publicPart.GetTpmRepresentation();
        var priv = @private.GetTpmRepresentation();
        // The layout is the 8-byte magic, a big-endian int32 public length, the public part,
        // another length, then the private part.
        var blob = new byte[Magic.Length + 4 + pub.Length + 4 + priv.Length];
        var span = blob.AsSpan();
        var offset = Magic.Length;
        Magic.CopyTo(span);
        BinaryPrimitives.WriteInt32BigEndian(span[offset..], pub.Length);
        offset += 4;
        pub.CopyTo(span[offset..]);
        offset += pub.Length;
        BinaryPrimitives.WriteInt32BigEndian(span[offset..], priv.Length);
        offset += 4;
        priv.CopyTo(span[offset..]);
        return blob;
    }

    static bool TryUnpack(byte[] stored, out TpmPublic publicPart, out TpmPrivate @private)
    {
        publicPart = new();
        @private = new();
        try
        {
            // The minimum size is the magic plus both 4-byte length fields.
            if (stored.Length < Magic.Length + 8 || !stored.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return false;

            var offset = Magic.Length;
            var pubLength = BinaryPrimitives.ReadInt32BigEndian(stored.AsSpan(offset));
            offset += 4;
            // The check leaves room for the second length field after the public part.
            if (pubLength < 0 || offset + pubLength + 4 > stored.Length)
                return false;
            var pub = stored.AsSpan(offset, pubLength).ToArray();
            offset += pubLength;

            var privateLength = BinaryPrimitives.ReadInt32BigEndian(stored.AsSpan(offset));
            offset += 4;
            // The private part must end exactly at the end of the file; trailing bytes reject it.
            if (privateLength < 0 || offset + privateLength != stored.Length)
                return false;
            var priv = stored.AsSpan(offset, privateLength).ToArray();

            // Marshalling errors are caught below and reported as an unreadable file.
            publicPart = Marshaller.FromTpmRepresentation<TpmPublic>(pub);
            @private = Marshaller.FromTpmRepresentation<TpmPrivate>(priv);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

}
