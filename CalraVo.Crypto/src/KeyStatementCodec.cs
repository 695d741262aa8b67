using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using CalraVo.Core.Protocol;

namespace CalraVo.Crypto;

/// <summary>
/// Canonical serialization of a device's public keys.
///
/// <para>
/// Signers must use exactly the bytes that were displayed — never a reserialization, which would
/// let the signed bytes be an object nobody ever looked at. Every string field is UTF-8 encoded,
/// so its byte representation fixes the total length, and the buffer below is allocated whole,
/// at that size, before a byte of it is written.
/// </para>
/// </summary>
public static class KeyStatementCodec
{
    /// <summary>The only version this codec emits.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// This one length serves both as the SHA-256 binding size and as the raw public key size.
    /// </summary>
    public const int BindingLength = 32;
    /// <summary>
    /// 32 bytes in unpadded base64url is ceil(32*4/3) = 43 characters.
    /// </summary>
    public const int NonceLength = 43;

    private const int FixedBlockLength =
        2    // version
        + 4  // key generation
        + 8  // created-at
        + BindingLength
        + BindingLength;

    /// <summary>Each length-prefixed string costs this much beyond its own bytes.</summary>
    private const int StringHeaderLength =
        1    // present flag
        + 4; // length

    public static ReadOnlySpan<byte> Label => "dsh1/keystatement/v1"u8;

    /// <summary>
    /// The full canonical field block, signing context included.
    ///
    /// This is what gets signed. It is exposed separately from the hash so the exact canonical
    /// field block can be displayed for out-of-band comparison — this method's output, byte for
    /// byte, not a reconstruction of it.
    /// </summary>
    public static byte[] Encode(KeyStatementFields statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        Validate(statement);

        // Strings are turned into bytes before the length is computed, because the UTF-8 byte
        // count, not the char count, sets the size.
        var issuer = Encoding.UTF8.GetBytes(statement.Issuer);
        var subject = Encoding.UTF8.GetBytes(statement.Subject);
        // Email is the only optional string; null encodes as a single 0 byte, which differs from
        // an empty email (1 plus a zero length).
        var email = statement.Email is null ? null : Encoding.UTF8.GetBytes(statement.Email);
        var deviceName = Encoding.UTF8.GetBytes(statement.DeviceName);

        var length = Label.Length + FixedBlockLength
            + StringBlockLength(issuer)
            + StringBlockLength(subject)
            + StringBlockLength(email)
            + StringBlockLength(deviceName);

        var result = new byte[length];
        var destination = result.AsSpan();

        Label.CopyTo(destination);
        var offset = Label.Length;

        // The casts cannot truncate, because Validate has already bounded Version to the ushort
        // range and KeyGeneration to at least 1.
        BinaryPrimitives.WriteUInt16BigEndian(destination[offset..], (ushort)statement.Version);
        offset += 2;

        BinaryPrimitives.WriteUInt32BigEndian(destination[offset..], (uint)statement.KeyGeneration);
        offset += 4;

        // Time is reduced to epoch milliseconds here too, so sub-millisecond differences do not
        // change the signed bytes.
        BinaryPrimitives.WriteInt64BigEndian(destination[offset..], statement.CreatedAt.ToUnixTimeMilliseconds());
        offset += 8;

        // Fixed-width fields first, then the string block, so a parser cannot accidentally read
        // one as the other. Raw key material is what is signed.
        statement.EncryptionPublicKey.CopyTo(destination[offset..]);
        offset += BindingLength;

        statement.SigningPublicKey.CopyTo(destination[offset..]);
        offset += BindingLength;

        offset = WriteString(destination, offset, issuer);
        offset = WriteString(destination, offset, subject);
        offset = WriteString(destination, offset, email);
        offset = WriteString(destination, offset, deviceName);

        // Guards against StringBlockLength and WriteString disagreeing on size.
        if (offset != result.Length)
        {
            throw new InvalidOperationException(
                $"Canonical encoding wrote {offset} bytes but reserved {result.Length}.");
        }

        return result;
    }

    /// <summary>SHA-256 of the canonical encoding.</summary>
    public static byte[] ComputeBinding(KeyStatementFields statement)
    {
        // Re-encodes the fields; use the span overload when the displayed bytes themselves must be
        // bound.
        return SHA256.HashData(Encode(statement));
    }

    /// <param name="canonicalEncoding">As produced by <see cref="Encode"/>, byte for byte.</param>
    public static byte[] ComputeBinding(ReadOnlySpan<byte> canonicalEncoding)
    {
        return SHA256.HashData(canonicalEncoding);
    }

    /// <summary>The raw-URL-base64 form of <see cref="NonceLength"/> characters.</summary>
    public static string ToNonce(ReadOnlySpan<byte> binding)
    {
        if (binding.Length != BindingLength)
        {
            throw new ArgumentException($"A binding is {BindingLength} bytes, got {binding.Length}.", nameof(binding));
        }

        // Base64Url, not Convert.ToBase64String: the nonce crosses into HTML and URLs,
        // where `+` and `/` need escaping.
        return Base64Url.EncodeToString(binding);
    }

    /// <summary>Convenience: <see cref="ComputeBinding(KeyStatementFields)"/> then <see cref="ToNonce"/>.</summary>
    public static string ComputeNonce(KeyStatementFields statement)
    {
        return ToNonce(ComputeBinding(statement));
    }

    private static void Validate(KeyStatementFields statement)
    {
        if (statement.Version is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(statement), statement.Version, $"Statement version must be between 1 and {ushort.MaxValue}.");
        }

        if (statement.KeyGeneration < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(statement), statement.KeyGeneration, "Key generation must be at least 1.");
        }

        if (statement.Issuer is null || statement.Subject is null || statement.DeviceName is null)
        {
            throw new ArgumentException("Issuer, subject and device name are all required.", nameof(statement));
        }

        RequirePublicKey(statement.EncryptionPublicKey, nameof(statement));
        RequirePublicKey(statement.SigningPublicKey, nameof(statement));
    }

    private static int StringBlockLength(byte[]? value)
    {
        // An absent string costs 1 byte, a present one 5 plus its length; e.g. "ab" takes 7.
        return value is null ? 1 : StringHeaderLength + value.Length;
    }

    private static int WriteString(Span<byte> destination, int offset, byte[]? value)
    {
        if (value is null)
        {
            destination[offset] = 0;
            return offset + 1;
        }

        destination[offset] = 1;
        // The length prefix keeps adjacent strings from shifting bytes into one another and still
        // encoding to the same result.
        BinaryPrimitives.WriteUInt32BigEndian(destination[(offset + 1)..], (uint)value.Length);
        value.CopyTo(destination[(offset + StringHeaderLength)..]);
        return offset + StringHeaderLength + value.Length;
    }

    private static void RequirePublicKey(byte[] publicKey, string parameterName)
    {
        // A null key is reported with length 0.
        if (publicKey is null || publicKey.Length != BindingLength)
        {
            throw new ArgumentOutOfRangeException(
                parameterName, publicKey?.Length ?? 0, $"Public keys must be {BindingLength} bytes.");
        }
    }
}
