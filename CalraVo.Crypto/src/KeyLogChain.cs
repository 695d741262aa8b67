using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using CalraVo.Core.Protocol;

namespace CalraVo.Crypto;

/// <summary>
/// Hashing for the per-user device chain.
///
/// Only the hash is implemented here; assembling the entry payload happens elsewhere.
/// </summary>
public static class KeyLogChain
{
    /// <summary>
    /// Totals 202 bytes (14+32+16+4+32+32+64+8); the hash below covers exactly this buffer.
    /// </summary>
    private const int InputLength =
        14      // "dsh1/keylog/v1"
        + 32    // previous hash
        + 16    // user id
        + 4     // generation
        + 32    // encryption public key
        + 32    // signing public key
        + 64    // statement signature
        + 8;    // created at

    public static ReadOnlySpan<byte> Label => "dsh1/keylog/v1"u8;

    /// <summary>The first entry's previous hash — every entry must chain somewhere.</summary>
    public static byte[] CreateGenesisPreviousHash()
    {
        // All zeros with the hash length, so the first entry links to a fixed value.
        return new byte[CryptoSpec.Sizes.KeyLogHashLength];
    }

    /// <param name="createdAt">
    /// Truncated to whole milliseconds before hashing. The on-wire field is epoch-milliseconds;
    /// hashing a <see cref="DateTimeOffset"/>'s finer ticks would let two peers that have
    /// round-tripped the value compute different hashes for an entry they both hold.
    /// </param>
    public static byte[] ComputeEntryHash(
        ReadOnlySpan<byte> previousHash,
        Guid userId,
        int generation,
        ReadOnlySpan<byte> encryptionPublicKey,
        ReadOnlySpan<byte> signingPublicKey,
        ReadOnlySpan<byte> statementSignature,
        DateTimeOffset createdAt)
    {
        RequireLength(previousHash, CryptoSpec.Sizes.KeyLogHashLength, nameof(previousHash));
        RequireLength(encryptionPublicKey, CryptoSpec.Sizes.PublicKeyLength, nameof(encryptionPublicKey));
        RequireLength(signingPublicKey, CryptoSpec.Sizes.PublicKeyLength, nameof(signingPublicKey));
        RequireLength(statementSignature, CryptoSpec.Sizes.SignatureLength, nameof(statementSignature));
        // Generation 0 is rejected; numbering starts at 1, matching the key statement's rule.
        ArgumentOutOfRangeException.ThrowIfLessThan(generation, 1, nameof(generation));

        // The input holds only public data and is of fixed size, so a stack buffer is used and it
        // is not wiped afterwards.
        Span<byte> input = stackalloc byte[InputLength];

        // Zero it before filling.
        input.Clear();

        var offset = 0;

        Label.CopyTo(input);
        offset += Label.Length;

        previousHash.CopyTo(input[offset..]);
        offset += CryptoSpec.Sizes.KeyLogHashLength;

        if (!userId.TryWriteBytes(input[offset..], bigEndian: true, out _))
        {
            throw new InvalidOperationException("Failed to write the user id.");
        }

        offset += 16;

        // The cast is safe because generation is at least 1 by this point.
        BinaryPrimitives.WriteUInt32BigEndian(input[offset..], (uint)generation);
        offset += 4;

        encryptionPublicKey.CopyTo(input[offset..]);
        offset += CryptoSpec.Sizes.PublicKeyLength;

        signingPublicKey.CopyTo(input[offset..]);
        offset += CryptoSpec.Sizes.PublicKeyLength;

        statementSignature.CopyTo(input[offset..]);
        offset += CryptoSpec.Sizes.SignatureLength;

        BinaryPrimitives.WriteInt64BigEndian(input[offset..], createdAt.ToUnixTimeMilliseconds());
        offset += 8;

        // Guards against InputLength falling out of step with the fields written above.
        if (offset != InputLength)
        {
            throw new InvalidOperationException(
                $"Key log hash input wrote {offset} bytes but reserved {InputLength}.");
        }

        return SHA256.HashData(input);
    }

    /// <returns>
    /// The value <see cref="ComputeEntryHash"/> effectively hashes once it is on the wire: the
    /// same instant, but exactly representable as epoch-milliseconds.
    /// </returns>
    public static DateTimeOffset TruncateTimestamp(DateTimeOffset value)
    {
        // Normalised to offset zero, so values that are the same instant also compare equal field
        // by field.
        return DateTimeOffset.FromUnixTimeMilliseconds(value.ToUnixTimeMilliseconds()).ToOffset(TimeSpan.Zero);
    }

    private static void RequireLength(ReadOnlySpan<byte> value, int expected, string parameterName)
    {
        if (value.Length != expected)
        {
            throw new ArgumentException($"Expected {expected} bytes, got {value.Length}.", parameterName);
        }
    }
}
