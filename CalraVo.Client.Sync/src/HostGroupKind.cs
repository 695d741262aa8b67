/*
 * Host groups are adapted to the generic sync item contract: the host group cipher opens and seals
 * payloads, the host group merge does three-way merges, and both results are rewrapped as
 * OpenedItem and MergedItem. Beyond that delegation, the kind lists which group settings differ
 * between two versions and renames a group by copying it with a new label. It holds no state, so
 * the single Instance can be reused by any caller.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class HostGroupKind : IItemKind<HostGroupSecret>
{
    internal static HostGroupKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.HostGroup;

    public string Noun => "group";

    public OpenedItem<HostGroupSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        HostGroupSecretDocument? opened = HostGroupCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // The read-only flag is carried with the opened group, and a null from the cipher comes
        // back as null.
        return opened is null ? null : new OpenedItem<HostGroupSecret>(opened.Group, opened.IsReadOnly);
    }

    public EncryptedPayload Seal(HostGroupSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        HostGroupCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(HostGroupSecret secret) => null;

    public MergedItem<HostGroupSecret> Merge(HostGroupSecret ancestor, HostGroupSecret local, HostGroupSecret remote)
    {
        HostGroupMergeResult merged = HostGroupSecretMerge.Merge(ancestor, local, remote);
        // The merge conflicts are handed on as they are, next to the merged group.
        return new MergedItem<HostGroupSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(HostGroupSecret before, HostGroupSecret after)
    {
        // Both versions are checked before any comparison, so a null argument throws before any
        // change is noted.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<string>();
        // Each tracked setting goes to FieldChange.Note with its display name, so the list follows
        // the order of these calls: Name first, then Parent and the four defaults.
        FieldChange.Note(changes, "Name", before.Label, after.Label);
        FieldChange.Note(changes, "Parent", before.ParentId, after.ParentId);
        FieldChange.Note(changes, "Default port", before.DefaultPort, after.DefaultPort);
        FieldChange.Note(changes, "Default username", before.DefaultUsername, after.DefaultUsername);
        FieldChange.Note(changes, "Default SSH key", before.DefaultSshKeyId, after.DefaultSshKeyId);
        FieldChange.Note(changes, "Default credential", before.DefaultCredentialId, after.DefaultCredentialId);
        return changes;
    }

    public HostGroupSecret Relabel(HostGroupSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The with expression makes a copy with only Label replaced, leaving the caller's group
        // unchanged.
        return secret with { Label = label };
    }
}
