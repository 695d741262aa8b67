/*
 * Snippets are adapted to the generic sync item contract: the snippet cipher opens and seals
 * payloads under the vault key, the snippet merge reconciles three versions, and both results are
 * rewrapped as OpenedItem and MergedItem. The kind also lists which snippet fields differ between
 * two versions and renames a snippet by copying it with a new label. Because it keeps no state,
 * one shared Instance is enough.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class SnippetKind : IItemKind<SnippetSecret>
{
    internal static SnippetKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.Snippet;

    public string Noun => "snippet";

    public OpenedItem<SnippetSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        SnippetSecretDocument? opened = SnippetCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // A null from the cipher becomes a null result; otherwise the snippet and its read-only
        // flag are wrapped together.
        return opened is null ? null : new OpenedItem<SnippetSecret>(opened.Snippet, opened.IsReadOnly);
    }

    /// <summary>
    /// The entity id, key generation and item version are forwarded exactly as given; the kind
    /// picks none of them itself.
    /// </summary>
    public EncryptedPayload Seal(SnippetSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        SnippetCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(SnippetSecret secret) => null;

    public MergedItem<SnippetSecret> Merge(SnippetSecret ancestor, SnippetSecret local, SnippetSecret remote)
    {
        SnippetMergeResult merged = SnippetSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<SnippetSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(SnippetSecret before, SnippetSecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        // The null checks come first, so no partial list is built when either version is missing.
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<string>();
        // The order of these calls sets the order of the list: Name, Command, Notes, then Runs on
        // insert.
        FieldChange.Note(changes, "Name", before.Label, after.Label);
        FieldChange.Note(changes, "Command", before.Command, after.Command);
        FieldChange.Note(changes, "Notes", before.Notes, after.Notes);
        FieldChange.Note(changes, "Runs on insert", before.RunsOnInsert, after.RunsOnInsert);

        return changes;
    }

    public SnippetSecret Relabel(SnippetSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The with expression copies the snippet with a new Label; command, notes and the insert
        // flag stay as they were.
        return secret with { Label = label };
    }
}
