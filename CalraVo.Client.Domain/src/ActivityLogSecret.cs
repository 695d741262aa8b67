using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalraVo.Client.Domain;

/// <summary>
/// One entry of a vault's activity feed: which item was created, changed or deleted, which of its fields changed
/// (names only, never values), when, from which machine and by which account. <see cref="ItemLabel"/> is a snapshot.
/// </summary>
public sealed record ActivityLogSecret : IVaultSecret
{
    public required string ItemKind { get; init; }
    public Guid ItemId { get; init; }
    public required string ItemLabel { get; init; }
    public ActivityOperation Operation { get; init; }
    /// <summary>The changed fields' names, comma-separated; empty when none are recorded.</summary>
    public string ChangedFields { get; init; } = string.Empty;
    public DateTimeOffset At { get; init; }
    public required string DeviceName { get; init; }
    public Guid ActorUserId { get; init; }

    /// <summary>The one-line summary, <c>web (Host)</c>. Computed, never stored.</summary>
    public string Label => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ItemLabel} ({ItemKind})");

    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(ItemKind))
        {
            reason = "An activity entry needs the kind of item it was about.";
            return false;
        }

        if (ItemLabel is null)
        {
            reason = "An activity entry needs the item's name.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            reason = "An activity entry needs the machine it was made from.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>An activity entry paired with its on-the-wire schema version.</summary>
public sealed record ActivityLogSecretDocument(ActivityLogSecret Entry, int SchemaVersion)
{
    public bool IsReadOnly => SchemaVersion > ActivityLogSecretCodec.CurrentSchemaVersion;
}

/// <summary>The versioned wire format of an activity entry's sealed payload.</summary>
public static class ActivityLogSecretCodec
{
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(ActivityLogSecret entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!entry.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(entry));
        }

        // The operation travels as its integer value, like the connection log's kind and outcome.
        return JsonSerializer.SerializeToUtf8Bytes(
            new ActivityLogPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                ItemKind = entry.ItemKind,
                ItemId = entry.ItemId,
                ItemLabel = entry.ItemLabel,
                Operation = (int)entry.Operation,
                ChangedFields = entry.ChangedFields,
                At = entry.At,
                DeviceName = entry.DeviceName,
                ActorUserId = entry.ActorUserId,
            },
            VaultPayloadJsonContext.Default.ActivityLogPayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out ActivityLogSecretDocument? document)
    {
        document = null;
        ActivityLogPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, VaultPayloadJsonContext.Default.ActivityLogPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        // An unknown operation reads as Updated, which the feed shows as "changed".
        var entry = new ActivityLogSecret
        {
            ItemKind = wire.ItemKind ?? string.Empty,
            ItemId = wire.ItemId,
            ItemLabel = wire.ItemLabel ?? string.Empty,
            Operation = Enum.IsDefined((ActivityOperation)wire.Operation) ? (ActivityOperation)wire.Operation : ActivityOperation.Updated,
            ChangedFields = wire.ChangedFields ?? string.Empty,
            At = wire.At,
            DeviceName = wire.DeviceName ?? string.Empty,
            ActorUserId = wire.ActorUserId,
        };
        if (!entry.TryValidate(out _))
        {
            return false;
        }

        document = new(entry, wire.SchemaVersion);
        return true;
    }
}

internal sealed class ActivityLogPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? ItemKind { get; set; }
    public Guid ItemId { get; set; }
    public string? ItemLabel { get; set; }
    public int Operation { get; set; }
    public string? ChangedFields { get; set; }
    public DateTimeOffset At { get; set; }
    public string? DeviceName { get; set; }
    public Guid ActorUserId { get; set; }
}
