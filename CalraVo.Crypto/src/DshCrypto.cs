using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// The normative CalraVo primitives. Every byte-level decision lives here —
/// envelope layout, AAD construction, KDF labels — so nothing else in the
/// solution can diverge on a wire format. One method, one concern: callers
/// pass the <see cref="AadDescriptor"/> explicitly, there is deliberately no
/// AAD-defaulted convenience overload.
/// </summary>
public static class DshCrypto
{
    private static AeadAlgorithm Aead => AeadAlgorithm.XChaCha20Poly1305;
    private static KeyAgreementAlgorithm Agreement => KeyAgreementAlgorithm.X25519;

    /// <summary>
    /// AEAD-encrypts <paramref name="plaintext"/> under a 32-byte symmetric
    /// key (vault key, item key or KEK), returning a complete envelope.
    /// </summary>
    public static byte[] Seal(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, in AadDescriptor descriptor)
    {
        RequireSymmetricKey(key);

        Span<byte> aad = stackalloc byte[CryptoSpec.DigestSize];
        // The 32-byte AAD is a digest of the descriptor rather than the descriptor itself, so any
        // change to a bound field makes the tag fail on open.
        descriptor.ComputeAad(aad);

        Span<byte> nonce = stackalloc byte[DshEnvelope.XChaChaNonceSize];
        // A fresh random 24-byte nonce per call; at this size random nonces under one key do not
        // need a counter or stored state.
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);

        // The imported key is disposed at the end of the call, so the raw key material is not held
        // beyond this method.
        using var importedKey = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey);
        var ciphertext = Aead.Encrypt(importedKey, nonce, aad, plaintext);

        return DshEnvelope.Write(CryptoSpec.AlgorithmId.XChaCha20Poly1305, nonce, ciphertext);
    }

    /// <summary>
    /// Opens a symmetric envelope. Returns null when the envelope does not
    /// parse *or* the tag does not verify — the two are deliberately
    /// indistinguishable to the caller, and the caller must never learn which
    /// one occurred beyond "unreadable".
    /// </summary>
    public static byte[]? Open(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> envelope, in AadDescriptor descriptor)
    {
        RequireSymmetricKey(key);

        if (!DshEnvelope.TryRead(envelope, out var view))
        {
            return null;
        }
        // Only XChaCha20-Poly1305 is accepted here, even though the envelope parser also admits
        // AES-GCM and SealTo.
        if (view.Algorithm is not CryptoSpec.AlgorithmId.XChaCha20Poly1305)
        {
            // A symmetric key is not bound to an algorithm on its own: downgrade
            // and cross-algorithm replay both start by presenting another one.
            return null;
        }

        Span<byte> aad = stackalloc byte[CryptoSpec.DigestSize];
        descriptor.ComputeAad(aad);

        using var importedKey = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey);
        // NSec returns null when the tag does not verify, which folds into the same null result as
        // a parse failure.
        return Aead.Decrypt(importedKey, view.Nonce, aad, view.Ciphertext);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> to an X25519 public key (SealTo v1): a fresh ephemeral
    /// key agrees with the recipient's, <see cref="DeriveSealKey"/> makes the AEAD key, and the
    /// envelope carries the ephemeral public key.
    /// </summary>
    public static byte[] SealTo(
        ReadOnlySpan<byte> recipientPublicKey, ReadOnlySpan<byte> plaintext, in AadDescriptor descriptor)
    {
        RequirePublicKey(recipientPublicKey);

        Span<byte> aad = stackalloc byte[CryptoSpec.DigestSize];
        descriptor.ComputeAad(aad);

        var recipient = PublicKey.Import(Agreement, recipientPublicKey, KeyBlobFormat.RawPublicKey);
        using var ephemeral = Key.Create(Agreement);
        var ephemeralPublicKey = ephemeral.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        using var shared = Agreement.Agree(ephemeral, recipient)
            ?? throw new ArgumentException("The recipient public key is not usable.", nameof(recipientPublicKey));

        Span<byte> sealKey = stackalloc byte[CryptoSpec.SymmetricKeySize];
        Span<byte> nonce = stackalloc byte[DshEnvelope.XChaChaNonceSize];
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
        try
        {
            DeriveSealKey(shared, ephemeralPublicKey, recipientPublicKey, aad, sealKey);
            using var importedKey = Key.Import(Aead, sealKey, KeyBlobFormat.RawSymmetricKey);
            var ciphertext = Aead.Encrypt(importedKey, nonce, aad, plaintext);
            return DshEnvelope.Write(CryptoSpec.AlgorithmId.SealToX25519, nonce, ciphertext, ephemeralPublicKey);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealKey);
        }
    }

    /// <summary>
    /// Opens a SealTo envelope with the recipient's X25519 key. Returns null when the envelope does
    /// not parse, is not SealTo, or does not verify.
    /// </summary>
    public static byte[]? OpenSealed(
        Key recipientKey, ReadOnlySpan<byte> envelope, in AadDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(recipientKey);

        if (!DshEnvelope.TryRead(envelope, out var view)
            || view.Algorithm is not CryptoSpec.AlgorithmId.SealToX25519
            || !PublicKey.TryImport(Agreement, view.EphemeralPublicKey, KeyBlobFormat.RawPublicKey, out var ephemeral))
        {
            return null;
        }

        using var shared = Agreement.Agree(recipientKey, ephemeral!);
        if (shared is null)
        {
            return null;
        }

        Span<byte> aad = stackalloc byte[CryptoSpec.DigestSize];
        descriptor.ComputeAad(aad);

        var recipientPublicKey = recipientKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        Span<byte> sealKey = stackalloc byte[CryptoSpec.SymmetricKeySize];
        try
        {
            DeriveSealKey(shared, view.EphemeralPublicKey, recipientPublicKey, aad, sealKey);
            using var importedKey = Key.Import(Aead, sealKey, KeyBlobFormat.RawSymmetricKey);
            return Aead.Decrypt(importedKey, view.Nonce, aad, view.Ciphertext);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealKey);
        }
    }

    /// <summary>SHA-256(“dsh1/fp/v1” ‖ pubKey_X25519 ‖ pubKey_Ed25519). Both
    /// keys are always input so one fingerprint identifies a whole identity.</summary>
    public static byte[] ComputeFingerprint(
        ReadOnlySpan<byte> x25519PublicKey, ReadOnlySpan<byte> ed25519PublicKey)
    {
        // Both keys must be exactly 32 bytes, otherwise the fixed offsets below would misplace the
        // second key.
        RequirePublicKey(x25519PublicKey);
        RequirePublicKey(ed25519PublicKey);

        var label = CryptoSpec.DerivationLabels.Fingerprint;
        // Fixed layout of label, then X25519 key, then Ed25519 key: 10 + 32 + 32 = 74 bytes;
        // swapping the two keys gives a different fingerprint.
        Span<byte> input = stackalloc byte[label.Length + CryptoSpec.PublicKeySize * 2];
        label.CopyTo(input);
        x25519PublicKey.CopyTo(input[label.Length..]);
        ed25519PublicKey.CopyTo(input[(label.Length + CryptoSpec.PublicKeySize)..]);

        var digest = new byte[CryptoSpec.DigestSize];
        System.Security.Cryptography.SHA256.HashData(input, digest);
        return digest;
    }

    // ---- Internals ---------------------------------------------------------

    /// <summary>
    /// The SealTo v1 key derivation: HKDF-SHA256 over the shared secret,
    /// salted with both public keys and bound to the AAD.
    /// </summary>
    private static void DeriveSealKey(
        SharedSecret shared,
        ReadOnlySpan<byte> ephemeralPublicKey,
        ReadOnlySpan<byte> recipientPublicKey,
        ReadOnlySpan<byte> aad,
        Span<byte> destination)
    {
        // Salt is the ephemeral key followed by the recipient key, 64 bytes; the order is part of
        // the format and both sides must use it.
        Span<byte> salt = stackalloc byte[CryptoSpec.PublicKeySize * 2];
        ephemeralPublicKey.CopyTo(salt);
        recipientPublicKey.CopyTo(salt[CryptoSpec.PublicKeySize..]);

        var label = CryptoSpec.DerivationLabels.SealTo;
        // The info is the SealTo label, which ends in '|', followed by the AAD digest, so a
        // derived key is tied to one descriptor.
        Span<byte> info = stackalloc byte[label.Length + aad.Length];
        label.CopyTo(info);
        aad.CopyTo(info[label.Length..]);

        KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(shared, salt, info, destination);
    }

    /// <summary>
    /// Only the length is checked; any 32-byte value is accepted as a key.
    /// </summary>
    private static void RequireSymmetricKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != CryptoSpec.SymmetricKeySize)
        {
            throw new ArgumentException(
                $"Key must be {CryptoSpec.SymmetricKeySize} bytes, got {key.Length}.", nameof(key));
        }
    }

    private static void RequirePublicKey(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.Length != CryptoSpec.PublicKeySize)
        {
            throw new ArgumentException(
                $"Public key must be {CryptoSpec.PublicKeySize} bytes, got {publicKey.Length}.",
                nameof(publicKey));
        }
    }
}
