using System.Text.Json;
using CalraVo.Contracts;

namespace CalraVo.Client.Storage;

// Framing for the routing columns stored beside the ciphertext.
internal static class PlaintextFieldsCodec
{
    /// <summary>
    /// Encode and TryDecode share one generated JSON contract, so columns written here read back
    /// with the same shape.
    /// </summary>
    internal static byte[] Encode(SyncPlaintextFields fields) =>
        JsonSerializer.SerializeToUtf8Bytes(fields, CalraVoJsonContext.Default.SyncPlaintextFields);

    // Drops torn or mismatched columns by returning null.
    internal static SyncPlaintextFields? TryDecode(ReadOnlySpan<byte> utf8)
    {
        // Only JsonException is absorbed; any other failure still propagates to the caller.
        try
        {
            return JsonSerializer.Deserialize(
                utf8,
                CalraVoJsonContext.Default.SyncPlaintextFields);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
