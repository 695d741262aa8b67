using System.Text.Json;
using System.Text.Json.Serialization;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Sync;

/// <summary>
/// One row of the conflict-detail decomposition: which host field disagreed between the two devices, the
/// value that was <b>kept</b> and the value that was <b>discarded</b>. <see cref="Kept"/>/<see cref="Discarded"/>
/// are short display strings. <see cref="DiscardedSide"/> names the side whose write lost.
/// </summary>
public sealed record ConflictDetailEntry(string Field, string DiscardedSide, string Kept, string Discarded, bool DiscardedWasRemoval);

/// <summary>
/// The decoded conflict-detail payload — a one-line summary plus the structured field decomposition.
/// Round-trips through <see cref="ConflictDetails"/>.
/// </summary>
public sealed record ConflictDetail(string? Summary, IReadOnlyList<ConflictDetailEntry>? Fields);

/// <summary>
/// The single producer/consumer of the conflict-detail payload encoding, so the bytes that are written always
/// decode with the exact same shapes that are read back. Encode takes the conflict inputs and display strings;
/// only the resulting UTF-8 bytes leave this class.
/// </summary>
public static class ConflictDetails
{
    /// <summary>Encodes a conflict that has no per-field decomposition — the summary alone.</summary>
    internal static byte[] Encode(string summary) => Encode(summary, []);

    /// <summary>
    /// Encodes a conflict decomposition with the source-generated <see cref="ConflictJsonContext"/>.
    /// </summary>
    internal static byte[] Encode(string summary, IReadOnlyList<HostFieldConflict> conflicts)
    {
        // DiscardedSide is written as its enum name string, so readers get text back, never the
        // enum.
        var entries = new List<ConflictDetailEntry>();
        entries.AddRange(conflicts.Select(c =>
            new ConflictDetailEntry(c.Field, c.DiscardedSide.ToString(), c.Kept, c.Discarded, c.DiscardedWasRemoval)));
        // The summary-only overload passes no conflicts, so Fields is written as an empty array,
        // not null.
        return JsonSerializer.SerializeToUtf8Bytes(new ConflictDetail(summary, [.. entries]), ConflictJsonContext.Default.ConflictDetail);
    }

    /// <summary>
    /// Returns null when the bytes are not a decodable payload, so the caller can fall back to its raw record.
    /// </summary>
    public static ConflictDetail? TryRead(ReadOnlySpan<byte> utf8)
    {
        // Only JsonException is caught, so malformed or empty input yields null and any other
        // exception propagates. A payload that is the JSON literal null also returns null. A
        // decoded record can still carry null Summary or Fields when the payload omits them.
        try { return JsonSerializer.Deserialize(utf8, ConflictJsonContext.Default.ConflictDetail); }
        catch (JsonException) { return null; }
    }
}

/// <summary>The source-generated contract both halves of <see cref="ConflictDetails"/> use.</summary>
[JsonSerializable(typeof(ConflictDetail))]
internal sealed partial class ConflictJsonContext : JsonSerializerContext;
