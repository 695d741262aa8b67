/*
 * Builds the fixed-layout byte form of a grant and signs or verifies it with Ed25519 under the
 * grant signing context. Encode validates the inputs, sizes the buffer exactly, and writes the
 * fields in a set order with big-endian integers and GUIDs. It stores only a SHA-256 of the
 * wrapped key, not the key itself. Callers pass Encode's output unchanged to Sign and Verify,
 * because any change to field order or widths changes the signed bytes.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using CalraVo.Core.Protocol;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// Canonical serialization of a signed grant: who receives which generation, to whom.
///
/// The signature is what makes governance real. Without it, a grant row would be a claim that
/// any database writer could forge, which is the same as no access control at all.
/// </summary>
public static class GrantStatementCodec
{
    private const int LabelLength = 13;

    /// <summary>
    /// Covers every field except the optional key log head, 171 bytes in all. A grant without a
    /// head encodes to 171 bytes, and one with a head to 171 plus the head's length.
    /// </summary>
    private const int BaseLength =
        LabelLength          // label
        + 4                  // key generation
        + 1                  // kind
        + 16                 // vault id
        + 16                 // grantee user id
        + 32                 // grantee key fingerprint
        + 32                 // SHA-256 of the wrapped key
        + 16                 // granter user id
        + 32                 // granter key fingerprint
        + 1                  // key log head present
        + 8;                 // granted-at

    public static ReadOnlySpan<byte> Label => "dsh1/grant/v1"u8;

    public static byte[] Encode(
        Guid vaultId,
        uint keyGeneration,
        GrantPurpose kind,
        Guid granteeUserId,
        ReadOnlySpan<byte> granteeKeyFingerprint,
        ReadOnlySpan<byte> wrappedKey,
        Guid granterUserId,
        ReadOnlySpan<byte> granterKeyFingerprint,
        ReadOnlySpan<byte> keyLogHead,
        DateTimeOffset grantedAt)
    {
        Validate(kind, granteeKeyFingerprint, wrappedKey, granterKeyFingerprint, keyLogHead);

        // The size is fixed before any write, and the check at the end throws if the writes did
        // not finish exactly at this length.
        var result = new byte[BaseLength + keyLogHead.Length];
        var destination = result.AsSpan();

        Label.CopyTo(destination);
        var offset = LabelLength;

        BinaryPrimitives.WriteUInt32BigEndian(destination[offset..], keyGeneration);
        offset += 4;

        // The kind is stored in a single byte, so only its low eight bits reach the signed form.
        destination[offset++] = (byte)kind;

        offset = WriteGuid(destination, offset, vaultId);
        offset = WriteGuid(destination, offset, granteeUserId);

        granteeKeyFingerprint.CopyTo(destination[offset..]);
        offset += 32;

        // Hashing into the buffer commits the signature to the exact wrapped key while keeping
        // this field 32 bytes, whatever the wrap's length.
        SHA256.HashData(wrappedKey, destination.Slice(offset, 32));
        offset += 32;

        offset = WriteGuid(destination, offset, granterUserId);

        granterKeyFingerprint.CopyTo(destination[offset..]);
        offset += 32;

        // The presence byte keeps an absent head distinct from a present one, so the two forms
        // never encode alike.
        if (keyLogHead.IsEmpty)
        {
            destination[offset++] = 0;
        }
        else
        {
            destination[offset++] = 1;
            keyLogHead.CopyTo(destination[offset..]);
            offset += 32;
        }

        // Sub-millisecond precision is dropped, so two instants within the same millisecond sign
        // identically.
        BinaryPrimitives.WriteInt64BigEndian(destination[offset..], grantedAt.ToUnixTimeMilliseconds());
        offset += 8;

        if (offset != result.Length)
        {
            throw new InvalidOperationException(
                $"Grant encoding wrote {offset} bytes but reserved {result.Length}.");
        }

        return result;
    }

    private static void Validate(
        GrantPurpose kind,
        ReadOnlySpan<byte> granteeKeyFingerprint,
        ReadOnlySpan<byte> wrappedKey,
        ReadOnlySpan<byte> granterKeyFingerprint,
        ReadOnlySpan<byte> keyLogHead)
    {
        // A signed statement always carries a real kind, never `Unspecified`.
        if (kind == GrantPurpose.Unspecified)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A grant kind is required.");
        }

        RequireDigest(granteeKeyFingerprint, nameof(granteeKeyFingerprint));
        RequireDigest(granterKeyFingerprint, nameof(granterKeyFingerprint));

        if (wrappedKey.IsEmpty)
        {
            throw new ArgumentException("A wrapped key is required.", nameof(wrappedKey));
        }

        // An empty head is allowed and means absent, but a non-empty head must be the full hash
        // length.
        if (!keyLogHead.IsEmpty && keyLogHead.Length != CryptoSpec.Sizes.KeyLogHashLength)
        {
            throw new ArgumentException(
                $"A key log head is {CryptoSpec.Sizes.KeyLogHashLength} bytes or absent.", nameof(keyLogHead));
        }
    }

    public static byte[] Sign(Key signingKey, ReadOnlySpan<byte> canonicalGrant)
    {
        ArgumentNullException.ThrowIfNull(signingKey);

        return SignatureAlgorithm.Ed25519.Sign(signingKey, BuildMessage(canonicalGrant));
    }

    /// <remarks>
    /// Callers resolve the granter's key from the signed log — the granter cannot vouch for
    /// itself, because the log is what decides whom to believe.
    /// </remarks>
    public static bool Verify(
        ReadOnlySpan<byte> granterSigningPublicKey,
        ReadOnlySpan<byte> canonicalGrant,
        ReadOnlySpan<byte> signature)
    {
        // Malformed inputs return false instead of throwing, so callers treat them like any other
        // failed signature.
        if (granterSigningPublicKey.Length != CryptoSpec.PublicKeySize || signature.Length != CryptoSpec.SignatureSize)
        {
            return false;
        }

        PublicKey publicKey;
        try
        {
            publicKey = PublicKey.Import(SignatureAlgorithm.Ed25519, granterSigningPublicKey, KeyBlobFormat.RawPublicKey);
        }
        catch (FormatException)
        {
            return false;
        }

        return SignatureAlgorithm.Ed25519.Verify(publicKey, BuildMessage(canonicalGrant), signature);
    }

    /// <summary>
    /// Prepends the grant signing context so that Sign and Verify work over identical bytes.
    /// </summary>
    private static byte[] BuildMessage(ReadOnlySpan<byte> canonicalGrant)
    {
        var context = CryptoSpec.SigningContexts.Grant;
        var result = new byte[context.Length + canonicalGrant.Length];
        context.CopyTo(result);
        canonicalGrant.CopyTo(result.AsSpan(context.Length));
        return result;
    }

    private static int WriteGuid(Span<byte> destination, int offset, Guid value)
    {
        // Writing big-endian gives the GUID's textual byte order rather than .NET's mixed-endian
        // layout.
        if (!value.TryWriteBytes(destination[offset..], bigEndian: true, out _))
        {
            throw new InvalidOperationException("Failed to write a grant identifier.");
        }

        return offset + 16;
    }

    /// <summary>
    /// A fingerprint must match the key log hash length exactly, and any other length, including
    /// empty, throws.
    /// </summary>
    private static void RequireDigest(ReadOnlySpan<byte> value, string parameterName)
    {
        if (value.Length != CryptoSpec.Sizes.KeyLogHashLength)
        {
            throw new ArgumentException(
                $"Expected a {CryptoSpec.Sizes.KeyLogHashLength}-byte fingerprint, got {value.Length}.",
                parameterName);
        }
    }
}
