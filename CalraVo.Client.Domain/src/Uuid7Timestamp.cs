/*
 * Reads the Unix millisecond timestamp held in the first 48 big-endian bits of a version 7 UUID,
 * and returns null for any other version.
 */
namespace CalraVo.Client.Domain;

public static class Uuid7Timestamp
{
    // Index of the byte whose high nibble holds the version (RFC 9562).
    private const int VersionByte = 6;

    public static DateTimeOffset? Of(Guid id)
    {
        Span<byte> buffer = stackalloc byte[16];
        if (!id.TryWriteBytes(buffer, bigEndian: true, out _))
            return null;

        if ((buffer[VersionByte] & 0xF0) != 0x70)
            return null;

        long unixMilliseconds = 0;
        // Each pass shifts in one byte; bytes 00 00 00 00 01 00 give 256.
        for (var i = 0; i < 6; i++)
            unixMilliseconds = (unixMilliseconds << 8) | buffer[i];

        return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
    }
}
