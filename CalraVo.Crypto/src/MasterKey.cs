using System;
using System.Security.Cryptography;
using CalraVo.Core.Protocol;

namespace CalraVo.Crypto;

/// <summary>
/// The root secret of a user's key hierarchy.
///
/// <code>
/// passphrase ──Argon2id──▶ master key ──HKDF──▶ passphrase KEK ──AEAD──▶ secret bundle
/// </code>
///
/// <para>
/// The bundle is what gets stored; if the passphrase changes, only the bundle is re-sealed and the
/// keys inside it stay identical, so no vault has to be re-encrypted.
/// </para>
/// </summary>
public sealed class MasterKey : IDisposable
{
    private bool disposed;
    /// <summary>
    /// Owned by this instance and wiped on Dispose; it is never handed out directly.
    /// </summary>
    private readonly byte[] material = new byte[CryptoSpec.Sizes.MasterKeyLength];

    private MasterKey(ReadOnlySpan<byte> derived)
    {
        derived.CopyTo(material);
    }

    /// <summary>
    /// Derives the master key from a passphrase and a per-user salt.
    /// </summary>
    /// <param name="passphrase">The secret the user types.</param>
    /// <param name="salt">≥ <see cref="CryptoSpec.Sizes.SaltMinLength"/> bytes, unique per user.</param>
    public static MasterKey Derive(string passphrase, ReadOnlySpan<byte> salt, Argon2Profile profile)
    {
        // An empty passphrase is rejected outright and is never passed to the KDF.
        ArgumentException.ThrowIfNullOrEmpty(passphrase);
        ArgumentNullException.ThrowIfNull(profile);

        if (salt.Length < CryptoSpec.Sizes.SaltMinLength)
        {
            throw new ArgumentException(
                $"Salt must be at least {CryptoSpec.Sizes.SaltMinLength} bytes, got {salt.Length}.", nameof(salt));
        }

        // The derived bytes are copied into the instance and the temporary buffer is wiped, even
        // if construction throws.
        var derived = profile.CreateAlgorithm().DeriveBytes(passphrase, salt, CryptoSpec.Sizes.MasterKeyLength);

        try
        {
            return new MasterKey(derived);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>
    /// Wraps <paramref name="bundle"/> under a key derived from this master key.
    ///
    /// <paramref name="descriptor"/> must be the <see cref="DshAad.UserSecretBundle"/> for the *stored
    /// profile*, so that a bundle cannot be replayed under a different user's row, which the AAD
    /// commits to; under another KDF profile the derived key differs and the bundle does not open.
    /// </summary>
    public byte[] WrapBundle(UserSecretBundle bundle, in AadDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ObjectDisposedException.ThrowIf(disposed, this);

        // The KEK lives only on the stack for the length of this call and is zeroed in finally,
        // including when wrapping throws.
        Span<byte> kek = stackalloc byte[CryptoSpec.Sizes.DataKeyLength];
        try
        {
            // Both wrap and open derive the key under the same label; changing the label makes
            // every stored bundle unopenable.
            DeriveSubkey(CryptoSpec.DerivationLabels.PassphraseKek, kek);
            return bundle.WrapUnder(kek, descriptor);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>Opens a bundle previously produced by <see cref="WrapBundle"/> for the same user.</summary>
    public UserSecretBundle TryOpenBundle(ReadOnlySpan<byte> envelope, in AadDescriptor descriptor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        Span<byte> kek = stackalloc byte[CryptoSpec.Sizes.DataKeyLength];
        try
        {
            DeriveSubkey(CryptoSpec.DerivationLabels.PassphraseKek, kek);
            // The descriptor must match the one used when wrapping, or the bundle will not open.
            return UserSecretBundle.TryOpenUnder(kek, envelope, descriptor);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>
    /// HKDF-Expand of the master key under a derivation label.
    ///
    /// This is *expand* only, not extract-and-expand: the master key is already uniform 512-bit
    /// output from the KDF.
    /// </summary>
    private void DeriveSubkey(ReadOnlySpan<byte> info, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // The subkey must be DataKeyLength bytes, because that is the key size the bundle's AEAD
        // expects.
        if (destination.Length != CryptoSpec.Sizes.DataKeyLength)
        {
            throw new ArgumentException(
                $"Subkeys are {CryptoSpec.Sizes.DataKeyLength} bytes, got {destination.Length}.",
                nameof(destination));
        }

        // SHA-512 with the master key as the pseudorandom key; a different info label yields an
        // independent subkey.
        HKDF.Expand(HashAlgorithmName.SHA512, material, destination, info);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; after the first call every operation throws
        // ObjectDisposedException.
        if (disposed)
        {
            return;
        }

        disposed = true;
        CryptographicOperations.ZeroMemory(material);
    }
}
