using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Domain;

/// <summary>
/// One recorded attempt (or completed session) to open a connection to one <i>address</i>: a
/// host, or a manually-entered destination.
///
/// <para>A connection log line is something that <i>happened</i>, so the model records the fact:
/// what was dialled, how it was dialled and what came of it, when and for how long, from which
/// machine, and by which account.</para>
///
/// <para><see cref="HostLabel" /> is a snapshot, not a reference, so the line still reads after the
/// host has been forgotten. Only <see cref="HostId" /> is a reference. The codec holds the duration
/// as whole milliseconds.</para>
/// </summary>
public sealed record ConnectionLogSecret : IVaultSecret
{
    /// <summary>
    /// Text for what was dialled: the host's label as it stood at the time. Never empty.
    /// </summary>
    public required string HostLabel { get; init; }

    /// <summary>
    /// What was dialled: the address, a username included where there is one
    /// (<c>core@203.0.113.5</c>). Never empty; the domain validates nothing but that it is there.
    /// </summary>
    public required string Address { get; init; }

    /// <summary>
    /// The host the address was dialled from, when there is one; <c>null</c> for a manual entry.
    /// An empty id is not a valid host reference.
    /// </summary>
    public Guid? HostId { get; init; }

    /// <summary>
    /// How the connection was made. The enum's zero value is the default, and an
    /// unrecognised stored value reads back as that value too.
    /// </summary>
    public ConnectionKind Kind { get; init; } = default;

    /// <summary>
    /// The moment the connection was started.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// How long the connection ran. Never negative.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// What came of the attempt.
    /// </summary>
    public ConnectionOutcome Outcome { get; init; }

    /// <summary>
    /// The machine the connection was made from. Required.
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// The account that made the connection.
    /// </summary>
    public Guid ActorUserId { get; init; }

    /// <summary>
    /// The one-line summary: the label, then the address, <c>Core (core@203.0.113.5)</c>. Computed,
    /// never stored or validated.
    /// </summary>
    public string Label => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{HostLabel} ({Address})");

    /// <summary>
    /// The checks run in order and report only the first failure. Whitespace-only text counts as
    /// missing.
    /// </summary>
    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(HostLabel))
        {
            reason = "A connection log entry needs the host it was about.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(Address))
        {
            reason = "A connection log entry needs the address that was dialled.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            reason = "A connection log entry needs the machine it was made from.";
            return false;
        }

        // A zero duration is allowed. Only a value below zero fails.
        if (Duration < TimeSpan.Zero)
        {
            reason = "A connection cannot have lasted a negative amount of time.";
            return false;
        }

        // A null HostId marks a manual entry and passes. Only a present but empty Guid is refused.
        if (HostId is Guid id && id == Guid.Empty)
        {
            reason = "A host reference cannot be an empty id; use no host instead.";
            return false;
        }

        reason = null;

        return true;
    }
}

/// <summary>
/// One decoded connection log record: the entry and the <c>SchemaVersion</c> it carried.
/// <para>A <c>SchemaVersion</c> above the current one means the record was written by a newer
/// client; <see cref="IsReadOnly" /> tells a caller to preserve such a row rather than edit it.</para>
/// </summary>
public sealed record ConnectionLogSecretDocument(ConnectionLogSecret Entry, int SchemaVersion)
{
    /// <summary>True for a record written by a newer client. A caller should preserve, not edit.</summary>
    public bool IsReadOnly => SchemaVersion > ConnectionLogSecretCodec.CurrentSchemaVersion;
}

/// <summary>
/// The codec for <see cref="ConnectionLogSecret" />: <see cref="Encode" /> and
/// <see cref="TryDecode" />, one record per payload.
/// </summary>
public static class ConnectionLogSecretCodec
{
    /// <summary>
    /// The schema version this assembly writes, carried inside the payload JSON itself.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Encodes an entry into its payload JSON, validated first, so a record the domain would
    /// not accept is never written. Throws rather than returning null.
    /// </summary>
    public static byte[] Encode(ConnectionLogSecret entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Validation runs before serialising, so an invalid entry throws here and no bytes are
        // produced.
        if (!entry.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(entry));
        }

        // The duration is cut to whole milliseconds, truncating toward zero, so 1.9 ms is stored
        // as 1 ms and the sub-millisecond part never comes back on decode.
        return JsonSerializer.SerializeToUtf8Bytes(
            new ConnectionLogPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                HostLabel = entry.HostLabel,
                Address = entry.Address,
                HostId = entry.HostId,
                Kind = (int)entry.Kind,
                StartedAt = entry.StartedAt,
                DurationMs = (long)entry.Duration.TotalMilliseconds,
                Outcome = (int)entry.Outcome,
                DeviceName = entry.DeviceName,
                ActorUserId = entry.ActorUserId,
            },
            ConnectionLogPayloadJsonContext.Default.ConnectionLogPayloadDocument);
    }

    /// <summary>
    /// Decodes a payload back into an entry plus its recorded schema version. False on
    /// malformed JSON, a missing or pre-baseline schema version, or a record that fails validation.
    /// An unrecognised kind or outcome reads as the enum's default value.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> payload,
        [NotNullWhen(true)] out ConnectionLogSecretDocument? document)
    {
        // Cleared first so every false return leaves the out value null, as NotNullWhen(true)
        // promises.
        document = null;

        ConnectionLogPayloadDocument? wire;

        try
        {
            wire = JsonSerializer.Deserialize(
                payload,
                ConnectionLogPayloadJsonContext.Default.ConnectionLogPayloadDocument);
        }
        catch (JsonException)
        {
            // A malformed document or a value of the wrong JSON type surfaces as JsonException and
            // is reported as false rather than thrown.
            return false;
        }

        // A payload without SchemaVersion reads it as 0, which falls below the baseline of 1 and
        // is rejected. A higher version is accepted and surfaces as a read-only document.
        if (wire is null || wire.SchemaVersion < CurrentSchemaVersion)
        {
            return false;
        }

        // Missing strings become empty rather than null, so the validation below rejects them and
        // does not meet a null. Unknown Kind and Outcome numbers fall back to each enum's zero
        // value.
        var entry = new ConnectionLogSecret
        {
            HostLabel = wire.HostLabel ?? string.Empty,
            Address = wire.Address ?? string.Empty,
            HostId = wire.HostId,
            Kind = Enum.IsDefined((ConnectionKind)wire.Kind)
                ? (ConnectionKind)wire.Kind
                : default,
            StartedAt = wire.StartedAt,
            Duration = TimeSpan.FromMilliseconds(wire.DurationMs),
            Outcome = Enum.IsDefined((ConnectionOutcome)wire.Outcome)
                ? (ConnectionOutcome)wire.Outcome
                : default,
            DeviceName = wire.DeviceName ?? string.Empty,
            ActorUserId = wire.ActorUserId,
        };

        // A record that fails validation is not handed onward either.
        return entry.TryValidate(out _)
            && (document = new ConnectionLogSecretDocument(entry, wire.SchemaVersion)) is not null;
    }
}

/// <summary>
/// The JSON shape of a connection-log payload, held separately from the domain record.
/// </summary>
internal sealed class ConnectionLogPayloadDocument
{
    public int SchemaVersion { get; set; }

    public string? HostLabel { get; set; }

    public string? Address { get; set; }

    public Guid? HostId { get; set; }

    /// <summary>
    /// Kind and Outcome travel as plain integers, so the enum's numeric values are the stored
    /// format. Renumbering a member changes how existing records read back.
    /// </summary>
    public int Kind { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public long DurationMs { get; set; }

    public int Outcome { get; set; }

    public string? DeviceName { get; set; }

    public Guid ActorUserId { get; set; }
}
