using System.Security.Cryptography;

namespace CalraVo.Client.Sync;

/// <summary>
/// The id a locally edited item is restored under after it was deleted elsewhere. It is derived
/// from the deleted item's id and the deletion's version, so every device that restores the same
/// deletion queues the same new item.
/// </summary>
internal static class ResurrectionId
{
    internal static Guid For(Guid entityId, int version)
    {
        byte[] name = [.. "calravo/resurrect/v1"u8, .. entityId.ToByteArray(bigEndian: true), .. BitConverter.GetBytes(version)];
        byte[] hash = SHA256.HashData(name);
        // A name-based UUID: version 8 (custom) and the RFC 9562 variant.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
