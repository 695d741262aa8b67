using System.Security.Cryptography;
using System.Buffers.Binary;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// One user's identity, everything one brings to the protocol.
///
/// Two keys, two roles, and the split is the point. The agreement key (X25519) is how a vault key
/// crosses: everyone holds one, and any two can agree. The signing key (Ed25519) is how a change
/// proves who made it, and its public half is the identity that appears in a path, an attribution
/// and a removal — never a username, so renaming someone does not break a record. The two keys are
/// created independently: leaking the ability to sign says nothing about the ability to read,
/// which is one of the properties the design keeps.
/// </summary>
public sealed class UserSecretBundle : IDisposable
{
    /// <summary>
    /// Bumped only when the encoded layout changes; a bundle carrying any other version decodes to
    /// null rather than being read under the wrong layout.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// 14-byte label, 2-byte version, 4-byte generation, 8-byte timestamp, then two 32-byte private
    /// keys: 14 + 2 + 4 + 8 + 32 + 32 = 92.
    /// </summary>
    public const int EncodedLength = 92;

    public static ReadOnlySpan<byte> Label => "dsh1/bundle/v1"u8;

    /// <summary>
    /// The offsets follow one another in order, each field starting where the previous one ends;
    /// changing one field's width moves every offset after it and breaks every stored bundle.
    /// </summary>
    const int OffsetVersion = 14;
    const int OffsetKeyGeneration = 16;
    const int OffsetCreatedAt = 20;
    const int OffsetEncryptionKey = 28;
    const int OffsetSigningKey = 60;
    const int KeyLength = 32;

    readonly Key encryptionKey;
    readonly Key signingKey;
    bool disposed;

    UserSecretBundle(Key encryptionKey, Key signingKey, uint keyGeneration, DateTimeOffset createdAt)
    {
        this.encryptionKey = encryptionKey;
        this.signingKey = signingKey;
        KeyGeneration = keyGeneration;
        CreatedAt = createdAt;
        EncryptionPublicKey = encryptionKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        SigningPublicKey = signingKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    /// <summary>
    /// Which generation of this user's account keys it is. Bumped by rotation, never reused, and
    /// stamped into every wrapped envelope's header so a grant left behind by an old generation is
    /// refused rather than accepted under a name it no longer means.
    /// </summary>
    public uint KeyGeneration { get; }

    public DateTimeOffset CreatedAt { get; }

    /// <summary>The raw agreement public key — what a vault key is sealed to.</summary>
    public byte[] EncryptionPublicKey { get; }

    /// <summary>
    /// The raw signing public key, which <i>is</i> the account identity that appears in vault paths.
    /// The account layer turns it into the name it presents; this layer hashes no one's name.
    /// </summary>
    public byte[] SigningPublicKey { get; }

    public Key EncryptionKey => Alive().encryptionKey;

    public Key SigningKey => Alive().signingKey;

    /// <summary>Create a bundle's worth of fresh keys. The only way to start one.</summary>
    public static UserSecretBundle Create(DateTimeOffset createdAt, uint keyGeneration = 1)
    {
        // Zero is never a valid generation; the decoder refuses a bundle whose generation is zero,
        // so creating one would write a bundle that could never be opened.
        ArgumentOutOfRangeException.ThrowIfLessThan(keyGeneration, 1u);

        // Plaintext export is required because encoding the bundle exports both private keys;
        // without it, sealing, wrapping and deriving the cache key would all throw.
        var parameters = new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        };

        var agreement = Key.Create(KeyAgreementAlgorithm.X25519, in parameters);

        Key signing;
        try
        {
            signing = Key.Create(SignatureAlgorithm.Ed25519, in parameters);
        }
        catch
        {
            // Nothing else owns the agreement key yet, so if the signing key fails, disposing it
            // here is the only thing that frees it.
            agreement.Dispose();
            throw;
        }

        // The timestamp is truncated before it is stored, so a freshly created bundle and the same
        // bundle after an encode/decode round trip report the same CreatedAt.
        return new UserSecretBundle(agreement, signing, keyGeneration, KeyLogChain.TruncateTimestamp(createdAt));
    }

    /// <summary>
    /// Derive the per-user key that encrypts this user's own cache — log, claims, heads.
    ///
    /// The cache stores verified bytes, so the stakes are those of the data; but it is one user's
    /// nothing to lose, and deriving here means an old wrap is unreadable the moment the bundle
    /// rotates, with no separate key to chase down and destroy.
    /// </summary>
    public void DeriveLocalCacheKey(Span<byte> destination)
    {
        Alive();

        if (destination.Length != KeyLength)
        {
            throw new ArgumentException(
                $"The cache key is {KeyLength} bytes, got {destination.Length}.",
                nameof(destination));
        }

        // The whole encoded bundle, private keys included, is the HKDF input, so a new generation
        // or a new key always yields a different cache key.
        Span<byte> ikm = stackalloc byte[EncodedLength];

        try
        {
            Encode(ikm);
            HKDF.DeriveKey(HashAlgorithmName.SHA512, ikm, destination, [], CryptoSpec.DerivationLabels.LocalCache);
        }
        finally
        {
            // The buffer holds both private keys in plain form, so it is zeroed on every path,
            // including when HKDF throws.
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    /// <summary>
    /// Encrypt this bundle under a rung's key-encryption key, which is how it lands in the server
    /// record: an envelope the server stores and has the key for none of, openable only by someone
    /// holding the rung — the passphrase, or the recovery key.
    /// </summary>
    public byte[] WrapUnder(ReadOnlySpan<byte> keyEncryptionKey, in AadDescriptor descriptor)
    {
        Alive();

        Span<byte> encoded = stackalloc byte[EncodedLength];

        try
        {
            Encode(encoded);
            return DshCrypto.Seal(keyEncryptionKey, encoded, descriptor);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Encrypt this bundle to another user's agreement key. This is how sign-in on a new device
    /// works: the device cannot read the account record, but it reaches into the pending request
    /// and seals its bundle to the key the request carries, so only the holder of that device's
    /// secret — which never left it — can open the result.
    /// </summary>
    public byte[] SealTo(ReadOnlySpan<byte> recipientPublicKey, in AadDescriptor descriptor)
    {
        Alive();

        Span<byte> encoded = stackalloc byte[EncodedLength];

        try
        {
            Encode(encoded);
            return DshCrypto.SealTo(recipientPublicKey, encoded, descriptor);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Open a bundle sealed to a rung's key-encryption key. Returns null when the key is wrong, the
    /// envelope was altered, or the result is not a well-formed bundle — undecryptable and incoherent
    /// are the same thing here, because a bundle of the wrong length gave us nothing to work with.
    /// </summary>
    public static UserSecretBundle? TryOpenUnder(
        ReadOnlySpan<byte> keyEncryptionKey,
        ReadOnlySpan<byte> envelope,
        in AadDescriptor descriptor
    )
    {
        return FromPlaintext(DshCrypto.Open(keyEncryptionKey, envelope, descriptor));
    }

    /// <summary>
    /// Open a bundle handed over for a new device, with the device's agreement key. This is the only
    /// way to take over an account by signing in: the request carries where to send it and contributes
    /// nothing to the key that opens it.
    /// </summary>
    public static UserSecretBundle? TryOpenSealed(
        Key recipientKey,
        ReadOnlySpan<byte> envelope,
        in AadDescriptor descriptor
    )
    {
        return FromPlaintext(DshCrypto.OpenSealed(recipientKey, envelope, descriptor));
    }

    /// <summary>
    /// The decrypted plaintext is zeroed whether or not it decodes, since it holds private keys and
    /// the caller never sees the array.
    /// </summary>
    static UserSecretBundle? FromPlaintext(byte[]? plaintext)
    {
        if (plaintext is null)
        {
            return null;
        }

        try
        {
            return TryDecode(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before the keys are disposed, so a second Dispose returns at once; every
        // later key access throws ObjectDisposedException.
        disposed = true;
        encryptionKey.Dispose();
        signingKey.Dispose();
    }

    void Encode(Span<byte> destination)
    {
        Label.CopyTo(destination);

        BinaryPrimitives.WriteUInt16BigEndian(destination[OffsetVersion..], CurrentVersion);
        BinaryPrimitives.WriteUInt32BigEndian(destination[OffsetKeyGeneration..], KeyGeneration);
        // Stored in milliseconds, so any precision finer than that is lost on a round trip.
        BinaryPrimitives.WriteInt64BigEndian(destination[OffsetCreatedAt..], CreatedAt.ToUnixTimeMilliseconds());

        ExportInto(encryptionKey, destination[OffsetEncryptionKey..][..KeyLength]);
        ExportInto(signingKey, destination[OffsetSigningKey..][..KeyLength]);
    }

    static void ExportInto(Key key, Span<byte> destination)
    {
        var raw = key.Export(KeyBlobFormat.RawPrivateKey);

        try
        {
            // A length mismatch would leave part of the slot unwritten, or would overrun into the
            // next field.
            if (raw.Length != destination.Length)
            {
                throw new CryptographicException(
                    $"Expected a {destination.Length}-byte raw private key, got {raw.Length}.");
            }

            raw.CopyTo(destination);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    static bool IsWellFormed(ReadOnlySpan<byte> encoded)
    {
        return encoded.Length == EncodedLength
            && encoded[..Label.Length].SequenceEqual(Label)
            && BinaryPrimitives.ReadUInt16BigEndian(encoded[OffsetVersion..]) == CurrentVersion
            && BinaryPrimitives.ReadUInt32BigEndian(encoded[OffsetKeyGeneration..]) >= 1;
    }

    internal static UserSecretBundle? TryDecode(ReadOnlySpan<byte> encoded)
    {
        if (!IsWellFormed(encoded))
        {
            return null;
        }

        var keyGeneration = BinaryPrimitives.ReadUInt32BigEndian(encoded[OffsetKeyGeneration..]);
        var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(
            BinaryPrimitives.ReadInt64BigEndian(encoded[OffsetCreatedAt..]));

        var parameters = new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        };

        Key? agreement = null;
        Key? signing = null;

        try
        {
            agreement = Key.Import(
                KeyAgreementAlgorithm.X25519,
                encoded[OffsetEncryptionKey..][..KeyLength],
                KeyBlobFormat.RawPrivateKey,
                in parameters);

            signing = Key.Import(
                SignatureAlgorithm.Ed25519,
                encoded[OffsetSigningKey..][..KeyLength],
                KeyBlobFormat.RawPrivateKey,
                in parameters);

            var bundle = new UserSecretBundle(agreement, signing, keyGeneration, createdAt);
            // Clearing the locals hands ownership to the bundle, so the finally block disposes
            // keys only when construction did not finish.
            agreement = null;
            signing = null;
            return bundle;
        }
        // NSec refuses a key of the right length that is not a valid key, and "this secret bundle
        // is incoherent" is a decode failure, not a crash.
        catch (FormatException)
        {
            return null;
        }
        finally
        {
            // Reached on a partial import: if the agreement key was imported and the signing key
            // was not, the agreement key is freed here.
            agreement?.Dispose();
            signing?.Dispose();
        }
    }

    UserSecretBundle Alive()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return this;
    }
}
