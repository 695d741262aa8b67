/*
 * Builds OpenSSH key text: an unencrypted "openssh-key-v1" private key for Ed25519, and one-line
 * public keys for Ed25519 and RSA. Every binary field uses SSH wire encoding: a big-endian 32-bit
 * length before each string, and an extra zero byte in front of any mpint whose high bit is set.
 * The private key is built in two layers. An inner block holds the check bytes, the key, the
 * comment and the padding. An outer container adds the magic, cipher and KDF names of "none", and
 * one public blob. The whole container is then base64-armoured at 70 columns.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Serialises the keys Dodo creates in the OpenSSH formats.
/// </summary>
internal static class OpenSshKeyWriter
{
    private const string Magic = "openssh-key-v1\0";
    private const string Ed25519Algorithm = "ssh-ed25519";
    private const string RsaAlgorithm = "ssh-rsa";
    private const int WrapAt = 70;

    internal static string WriteEd25519PrivateKey(
        ReadOnlySpan<byte> seed,
        ReadOnlySpan<byte> publicKey,
        string comment)
    {
        byte[] publicBlob = Ed25519PublicBlob(publicKey);

        using MemoryStream unencrypted = new();
        // The same four random bytes are written twice. A reader compares the pair to tell whether
        // the block decrypted correctly.
        byte[] check = RandomNumberGenerator.GetBytes(4);
        unencrypted.Write(check);
        unencrypted.Write(check);
        WriteString(unencrypted, Ed25519Algorithm);
        WriteString(unencrypted, publicKey);
        // The secret field is the 32-byte seed followed by the 32-byte public key. Inputs of other
        // lengths either throw on copy or leave zero bytes in the field.
        Span<byte> secret = stackalloc byte[64];
        seed.CopyTo(secret);
        publicKey.CopyTo(secret[32..]);
        WriteString(unencrypted, secret);
        WriteString(unencrypted, comment);
        // The block stream starts empty, so its length is the length of the block being padded.
        Pad(unencrypted);

        using MemoryStream container = new();
        container.Write(Encoding.ASCII.GetBytes(Magic));
        WriteString(container, "none"); // ciphername
        WriteString(container, "none"); // kdfname
        WriteString(container, []);     // kdf options
        // Number of keys in the container; exactly one public blob and one private block follow.
        WriteUInt32(container, 1);
        WriteString(container, publicBlob);
        WriteString(container, unencrypted.ToArray());
        return Armour("OPENSSH PRIVATE KEY", container.ToArray());
    }

    internal static string WriteEd25519PublicKey(
        ReadOnlySpan<byte> publicKey,
        string comment) =>
        PublicLine(Ed25519Algorithm, Ed25519PublicBlob(publicKey), comment);

    internal static string WriteRsaPublicKey(RSA rsa, string comment) =>
        PublicLine(RsaAlgorithm, RsaPublicBlob(rsa), comment);

    internal static byte[] Ed25519PublicBlob(ReadOnlySpan<byte> publicKey)
    {
        using MemoryStream blob = new();
        WriteString(blob, Ed25519Algorithm);
        WriteString(blob, publicKey);
        return blob.ToArray();
    }

    internal static byte[] RsaPublicBlob(RSA rsa)
    {
        RSAParameters parameters = rsa.ExportParameters(includePrivateParameters: false);
        using MemoryStream blob = new();
        WriteString(blob, RsaAlgorithm);
        // An ssh-rsa blob holds the exponent first and the modulus second. Each is written as an
        // mpint.
        WriteMpint(blob, parameters.Exponent!);
        WriteMpint(blob, parameters.Modulus!);
        return blob.ToArray();
    }

    private static string PublicLine(string algorithm, byte[] blob, string comment)
    {
        string line = algorithm + " " + Convert.ToBase64String(blob);
        // A blank or whitespace-only comment is left off; any other comment is trimmed and joined
        // with a single space.
        return string.IsNullOrWhiteSpace(comment) ? line : line + " " + comment.Trim();
    }

    /// <summary>
    /// Pads the private block so its length is a multiple of eight, filling the
    /// rest with the sequence 1, 2, 3 … described in PROTOCOL.key.
    /// </summary>
    private static void Pad(Stream destination)
    {
        // A block of 45 bytes leaves a remainder of 5, so the pad bytes 1, 2 and 3 are written,
        // giving 48 bytes. A block of 48 bytes gets no padding.
        int remainder = (int)(destination.Length % 8);
        if (remainder == 0) return;
        for (int pad = 1; pad <= 8 - remainder; pad++) destination.WriteByte((byte)pad);
    }

    private static string Armour(string label, byte[] body)
    {
        StringBuilder text = new();
        text.Append("-----BEGIN ").Append(label).Append("-----\n");
        string base64 = Convert.ToBase64String(body);
        // 150 base64 characters come out as lines of 70, 70 and 10, each ending in "\n".
        for (int offset = 0; offset < base64.Length; offset += WrapAt)
            text.Append(base64.AsSpan(offset, Math.Min(WrapAt, base64.Length - offset))).Append('\n');
        return text.Append("-----END ").Append(label).Append("-----\n").ToString();
    }

    private static void WriteString(Stream destination, string value) =>
        WriteString(destination, Encoding.UTF8.GetBytes(value));

    private static void WriteString(Stream destination, ReadOnlySpan<byte> value)
    {
        // "none" is written as 00 00 00 04 followed by its four bytes. An empty value is written
        // as the four zero length bytes alone.
        WriteUInt32(destination, (uint)value.Length);
        destination.Write(value);
    }

    private static void WriteUInt32(Stream destination, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        destination.Write(bytes);
    }

    private static void WriteMpint(Stream destination, byte[] value)
    {
        // The bytes 80 01 would read as negative, so 00 80 01 is written with length 3. An
        // exponent of 01 00 01 is written unchanged.
        if (value.Length > 0 && (value[0] & 0x80) != 0)
        {
            byte[] positive = new byte[value.Length + 1];
            value.CopyTo(positive, 1);
            WriteString(destination, positive);
            return;
        }
        WriteString(destination, value);
    }
}
