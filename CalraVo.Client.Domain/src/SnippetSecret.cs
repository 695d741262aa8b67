using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Domain;

/// <summary>
/// A snippet's secret content: its name, the inserted command and its notes.
/// </summary>
public sealed record SnippetSecret : IVaultSecret
{
    /// <summary>A display name for the snippet.</summary>
    public required string Label { get; init; }
    /// <summary>The inserted command and everything in it, exactly as written. No whitespace is trimmed or normalised: commands depend on their own whitespace.</summary>
    public required string Command { get; init; }
    /// <summary>Free-form notes about the snippet.</summary>
    public string? Notes { get; init; }

    /// <summary>Whether the command is executed as soon as it is written.</summary>
    public bool RunsOnInsert { get; init; }

    /// <summary>Whether the name and the command are usable.</summary>
    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        // Whitespace-only names are refused, but the command is only checked for empty, since
        // whitespace may be all it holds.
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "A snippet needs a name.";
            return false;
        }

        if (string.IsNullOrEmpty(Command))
        {
            reason = "A snippet needs something to insert.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>A snippet payload paired with its on-the-wire schema version.</summary>
/// <param name="Snippet">The decoded snippet.</param>
/// <param name="SchemaVersion">The schema version the payload carried.</param>
public sealed record SnippetSecretDocument(SnippetSecret Snippet, int SchemaVersion)
{
    /// <summary>Whether the payload came from a newer writer than this one.</summary>
    public bool IsReadOnly => SchemaVersion > SnippetSecretCodec.CurrentSchemaVersion;
}

/// <summary>The versioned wire format of a snippet's sealed payload.</summary>
/// <remarks>
/// Versioned because it has to outlive the one client that wrote it. A payload from a newer
/// client is surfaced as read-only, rather than as corrupt.
/// </remarks>
public static class SnippetSecretCodec
{
    /// <summary>The payload version this client writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Encodes a snippet to its sealed-payload JSON.</summary>
    public static byte[] Encode(SnippetSecret snippet)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        // Validates before writing, so Encode never produces a payload that TryDecode would
        // reject.
        if (!snippet.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(snippet));
        }

        // Written through the source-generated context, so the stored fields are fixed by
        // SnippetPayloadDocument rather than by the domain record.
        return JsonSerializer.SerializeToUtf8Bytes(
            new SnippetPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                Label = snippet.Label,
                Command = snippet.Command,
                Notes = snippet.Notes,
                RunsOnInsert = snippet.RunsOnInsert,
            },
            SnippetPayloadJsonContext.Default.SnippetPayloadDocument);
    }

    /// <summary>
    /// Decodes a snippet's sealed-payload JSON. Returns <see langword="false"/> for data that is not a
    /// snippet at all, so a caller can say so here rather than downstream.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out SnippetSecretDocument? document)
    {
        // Assigned first so every false return leaves document null.
        document = null;
        SnippetPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, SnippetPayloadJsonContext.Default.SnippetPayloadDocument);
        }
        catch (JsonException)
        {
            // Malformed JSON or a wrong shape is reported as not a snippet instead of throwing.
            return false;
        }

        // A missing version deserialises as 0, so a payload without one is refused; a version
        // above the current one is still accepted and flagged through IsReadOnly.
        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        // An absent name or command becomes empty, so that TryValidate below refuses it rather
        // than the record holding a null.
        var snippet = new SnippetSecret
        {
            Label = wire.Label ?? string.Empty,
            Command = wire.Command ?? string.Empty,
            Notes = wire.Notes,
            RunsOnInsert = wire.RunsOnInsert,
        };
        if (!snippet.TryValidate(out _))
        {
            return false;
        }

        document = new(snippet, wire.SchemaVersion);
        return true;
    }
}

/// <summary>The wire shape of a snippet's secret payload. Distinct from the domain type.</summary>
internal sealed class SnippetPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? Label { get; set; }
    public string? Command { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Absent from the JSON, it reads as false.
    /// </summary>
    public bool RunsOnInsert { get; set; }
}
