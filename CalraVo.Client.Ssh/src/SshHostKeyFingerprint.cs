using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Formats host key blobs the way OpenSSH does ("SHA256:" + rfc4648
/// base64 of the SHA-256 of the blob, padding stripped), so a fingerprint
/// displayed to users matches what they would see from `ssh-keygen -lf`.
/// </summary>
public static class SshHostKeyFingerprint
{
    /// <summary>The algorithm prefix OpenSSH writes in front of the digest.</summary>
    public const string Prefix = "SHA256:";

    /// <summary>Formats the wire-format host key blob as an OpenSSH fingerprint.</summary>
    public static string Format(ReadOnlySpan<byte> hostKeyBlob)
    {
        if (hostKeyBlob.IsEmpty)
        {
            throw new ArgumentException("A host key blob is required.", nameof(hostKeyBlob));
        }

        // SHA-256 gives 32 bytes, whose base64 is 44 characters ending in one '='. Trimming leaves
        // 43, so a fingerprint is "SHA256:" plus 43 characters.
        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(hostKeyBlob, digest);
        return Prefix + Convert.ToBase64String(digest).TrimEnd('=');
    }

    /// <summary>Returns whether two fingerprints are equal, in constant time.</summary>
    public static bool Equal(string? left, string? right)
    {
        // A null on either side never matches. Unequal lengths return early, so only same-length
        // strings are compared in constant time.
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(left),
            Encoding.UTF8.GetBytes(right));
    }
}
