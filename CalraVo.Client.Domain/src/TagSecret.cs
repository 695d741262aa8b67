using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalraVo.Client.Domain;

/// <summary>A tag's secret content: its name. Hosts carry only the tag's id (<see cref="HostSecret.TagIds"/>).</summary>
public sealed record TagSecret : IVaultSecret
{
    public required string Label { get; init; }

    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "A tag needs a name.";
            return false;
        }

        // A control character would make a tag chip render on two lines.
        if (Label.Any(char.IsControl))
        {
            reason = "A tag name cannot contain a control character.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>A tag payload paired with its on-the-wire schema version.</summary>
public sealed record TagSecretDocument(TagSecret Tag, int SchemaVersion)
{
    public bool IsReadOnly => SchemaVersion > TagSecretCodec.CurrentSchemaVersion;
}

/// <summary>The versioned wire format of a tag's sealed payload.</summary>
public static class TagSecretCodec
{
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(TagSecret tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        if (!tag.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(tag));
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            new TagPayloadDocument { SchemaVersion = CurrentSchemaVersion, Label = tag.Label },
            VaultPayloadJsonContext.Default.TagPayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out TagSecretDocument? document)
    {
        document = null;
        TagPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, VaultPayloadJsonContext.Default.TagPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        var tag = new TagSecret { Label = wire.Label ?? string.Empty };
        if (!tag.TryValidate(out _))
        {
            return false;
        }

        document = new(tag, wire.SchemaVersion);
        return true;
    }
}

internal sealed class TagPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? Label { get; set; }
}

public sealed record TagMergeResult(TagSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Three-way merge of a tag: its name is its only field.</summary>
public static class TagSecretMerge
{
    public static TagMergeResult Merge(TagSecret ancestor, TagSecret local, TagSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        var conflicts = new List<HostFieldConflict>();
        var merged = new TagSecret { Label = SecretFieldMerge.Text("Label", ancestor.Label, local.Label, remote.Label, conflicts)! };
        return new TagMergeResult(merged, conflicts);
    }
}
