/*
 * Keeps the macOS device private key sealed with ECIES to a Secure Enclave P-256 key, which the
 * keychain finds by an application tag built from the client paths. SaveAsync finds or creates
 * that key, encrypts to its public key and writes only the ciphertext to the device key file.
 * TryLoadAsync reads the file back and asks the enclave key to decrypt it, and that key's access
 * control requires the user present. ForgetAsync removes both the file and the key. Each Core
 * Foundation object a call creates goes through Keep into one CoreFoundationScope, held for that
 * call's using block. MacSymbols supplies the framework constants the queries are built from.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

/// <summary><see cref="IDeviceKeyStore"/> for macOS, over a Secure Enclave key.
/// <para>
/// The device private key is sealed (ECIES) to a P-256 key that never leaves the Secure Enclave and is used only
/// with the user present; only the sealed bytes are written to the device key file.
/// </para></summary>
[SupportedOSPlatform("macos")]
public sealed class MacDeviceKeyStore : IDeviceKeyStore
{
    /// <summary>
    /// Part of the tag, so changing this text stops FindKey from matching keys made under the old
    /// value.
    /// </summary>
    private const string KeyTag = "CalraVo.DeviceKey.v1";

    private readonly ClientPaths paths;
    /// <summary>
    /// The same UTF-8 bytes go into the find, create and delete queries, so all three address the
    /// same keychain item.
    /// </summary>
    private readonly byte[] tag;

    public MacDeviceKeyStore(ClientPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        this.paths = paths;
        tag = Encoding.UTF8.GetBytes(DeviceKeyNames.For(paths, KeyTag));
    }

    /// <summary>
    /// Whether the Security framework and every symbol the store needs resolve on this machine.
    /// </summary>
    internal static bool IsSupported() => MacSymbols.Resolve().Complete;

    /// <summary>
    /// Checks only that the symbols resolve, not that a key or file exists.
    /// </summary>
    public ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken) => ValueTask.FromResult(IsSupported());

    public async ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken)
    {
        var symbols = MacSymbols.Resolve();
        byte[] sealedKey;
        using (var scope = new CoreFoundationScope())
        {
            // An existing key is reused, and a new one is made only when FindKey returns null, so
            // saving again reseals to the same enclave key.
            var key = FindKey(symbols, scope) ?? CreateKey(symbols, scope);
            var publicKey = scope.Keep(MacSecurity.SecKeyCopyPublicKey(key));
            if (publicKey == IntPtr.Zero)
                throw new InvalidOperationException("The Secure Enclave key has no public key.");
            var plaintext = scope.Keep(Data(devicePrivateKey.Span));
            // The out error is kept as well, so a returned CFError joins the scope like the other
            // objects.
            var ciphertext = scope.Keep(MacSecurity.SecKeyCreateEncryptedData(publicKey, symbols.EciesAlgorithm, plaintext, out var error));
            scope.Keep(error);
            if (ciphertext == IntPtr.Zero)
                throw new InvalidOperationException("The device key could not be sealed to the Secure Enclave key.");
            sealedKey = Bytes(ciphertext);
        }

        // The file is written only after sealing succeeds, so a failed seal leaves any earlier
        // file in place.
        paths.EnsureCreated();
        await File.WriteAllBytesAsync(paths.DeviceKeyFile, sealedKey, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken)
    {
        // Without the file there is nothing to decrypt, so the keychain is not queried.
        if (!File.Exists(paths.DeviceKeyFile))
            return null;
        var sealedKey = await File.ReadAllBytesAsync(paths.DeviceKeyFile, cancellationToken).ConfigureAwait(false);

        var symbols = MacSymbols.Resolve();
        using var scope = new CoreFoundationScope();
        // A missing key or a refused or failed decryption is the same answer: no key.
        if (FindKey(symbols, scope) is not { } key)
            return null;
        var ciphertext = scope.Keep(Data(sealedKey));
        var plaintext = scope.Keep(MacSecurity.SecKeyCreateDecryptedData(key, symbols.EciesAlgorithm, ciphertext, out var error));
        scope.Keep(error);
        return plaintext == IntPtr.Zero ? null : Bytes(plaintext);
    }

    public ValueTask ForgetAsync(CancellationToken cancellationToken)
    {
        // The file goes first. The SecItemDelete status is ignored, so a key already absent from
        // the keychain raises no error.
        if (File.Exists(paths.DeviceKeyFile))
            File.Delete(paths.DeviceKeyFile);

        var symbols = MacSymbols.Resolve();
        using var scope = new CoreFoundationScope();
        var query = Dictionary(scope, symbols,
            (symbols.Class, symbols.ClassKey),
            (symbols.AttrApplicationTag, scope.Keep(Data(tag))),
            (symbols.UseDataProtectionKeychain, symbols.True));
        MacSecurity.SecItemDelete(query);
        return ValueTask.CompletedTask;
    }

    private nint? FindKey(MacSymbols symbols, CoreFoundationScope scope)
    {
        var query = Dictionary(scope, symbols,
            (symbols.Class, symbols.ClassKey),
            (symbols.AttrApplicationTag, scope.Keep(Data(tag))),
            (symbols.AttrKeyType, symbols.KeyTypeEcSecPrimeRandom),
            (symbols.ReturnRef, symbols.True),
            (symbols.UseDataProtectionKeychain, symbols.True));
        // Only a Success status together with a non-null reference counts as found; any other
        // status gives null.
        return MacSecurity.SecItemCopyMatching(query, out var key) == MacSecurity.Success && key != IntPtr.Zero
            ? scope.Keep(key)
            : null;
    }

    private unsafe nint CreateKey(MacSymbols symbols, CoreFoundationScope scope)
    {
        // The key is usable only while the device is unlocked, only on this device, and private
        // key use needs the user present.
        var access = scope.Keep(MacSecurity.SecAccessControlCreateWithFlags(IntPtr.Zero,
            symbols.AccessibleWhenUnlockedThisDeviceOnly,
            MacSecurity.AccessControlFlags.PrivateKeyUsage | MacSecurity.AccessControlFlags.UserPresence, out var accessError));
        scope.Keep(accessError);
        var privateAttributes = Dictionary(scope, symbols,
            (symbols.AttrIsPermanent, symbols.True),
            (symbols.AttrApplicationTag, scope.Keep(Data(tag))),
            (symbols.AttrAccessControl, access));
        // CFNumberCreate reads the int through its address during the call, so a stack local
        // suffices.
        var size = 256;
        var bits = scope.Keep(MacSecurity.CFNumberCreate(IntPtr.Zero, (nint)MacSecurity.CFNumberIntType, (nint)(&size)));
        // The Secure Enclave token id makes the enclave generate the private key. PrivateKeyAttrs
        // makes it permanent, with the tag and access control that FindKey later matches.
        var parameters = Dictionary(scope, symbols,
            (symbols.AttrKeyType, symbols.KeyTypeEcSecPrimeRandom),
            (symbols.AttrKeySizeInBits, bits),
            (symbols.AttrTokenId, symbols.TokenIdSecureEnclave),
            (symbols.UseDataProtectionKeychain, symbols.True),
            (symbols.PrivateKeyAttrs, privateAttributes));
        var key = scope.Keep(MacSecurity.SecKeyCreateRandomKey(parameters, out var error));
        scope.Keep(error);
        return key != IntPtr.Zero ? key : throw new InvalidOperationException("The Secure Enclave key could not be created.");
    }

    /// <summary>
    /// CFDictionaryCreate takes parallel key and value arrays, so the pairs are split into two
    /// stack arrays sized by entries.Length; the key and value callbacks come from MacSymbols.
    /// </summary>
    private static unsafe nint Dictionary(CoreFoundationScope scope, MacSymbols symbols, params (nint Key, nint Value)[] entries)
    {
        var keys = stackalloc nint[entries.Length];
        var values = stackalloc nint[entries.Length];
        for (var i = 0; i < entries.Length; i++)
        {
            keys[i] = entries[i].Key;
            values[i] = entries[i].Value;
        }

        return scope.Keep(MacSecurity.CFDictionaryCreate(IntPtr.Zero, (nint)keys, (nint)values, entries.Length,
            symbols.TypeDictionaryKeyCallBacks, symbols.TypeDictionaryValueCallBacks));
    }

    private static unsafe nint Data(ReadOnlySpan<byte> bytes)
    {
        // The span is pinned only for the CFDataCreate call, which copies the bytes into the new
        // object.
        fixed (byte* pointer = bytes)
        {
            return MacSecurity.CFDataCreate(IntPtr.Zero, (nint)pointer, bytes.Length);
        }
    }

    private static byte[] Bytes(nint data)
    {
        // The bytes are copied into a managed array, so the result outlives the scope that holds
        // the CFData.
        var bytes = new byte[MacSecurity.CFDataGetLength(data)];
        Marshal.Copy(MacSecurity.CFDataGetBytePtr(data), bytes, 0, bytes.Length);
        return bytes;
    }
}
