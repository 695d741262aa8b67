/*
 * Tags are fitted to the generic sync item contract. The tag cipher opens and seals payloads with
 * the vault key, the tag merge reconciles ancestor, local and remote copies, and the kind rewraps
 * both results as OpenedItem and MergedItem. Only the tag name is compared for a change list, and
 * renaming copies the tag with a new label.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class TagKind : IItemKind<TagSecret>
{
    internal static TagKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.Tag;

    public string Noun => "tag";

    public OpenedItem<TagSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        TagSecretDocument? opened = TagCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // A null from the cipher returns null; otherwise the tag is wrapped with its read-only
        // flag.
        return opened is null ? null : new OpenedItem<TagSecret>(opened.Tag, opened.IsReadOnly);
    }

    public EncryptedPayload Seal(TagSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        TagCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(TagSecret secret) => null;

    public MergedItem<TagSecret> Merge(TagSecret ancestor, TagSecret local, TagSecret remote)
    {
        TagMergeResult merged = TagSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<TagSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(TagSecret before, TagSecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<string>();
        // The name is the only field handed to FieldChange.Note for tags.
        FieldChange.Note(changes, "Name", before.Label, after.Label);

        return changes;
    }

    public TagSecret Relabel(TagSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The with expression makes a copy with a new Label and leaves the original tag unchanged.
        return secret with { Label = label };
    }
}
