/*
 * Object store buckets are fitted to the generic sync item contract. The object store cipher opens
 * and seals payloads with the vault key, the object store merge reconciles ancestor, local and
 * remote copies, and their results are repackaged as OpenedItem and MergedItem. Two versions of a
 * bucket can also be compared field by field for a change list, and a bucket can be renamed by
 * copying it with a new label.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class ObjectStoreKind : IItemKind<ObjectStoreSecret>
{
    internal static ObjectStoreKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.ObjectStore;

    public string Noun => "bucket";

    public OpenedItem<ObjectStoreSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ObjectStoreSecretDocument? opened = ObjectStoreCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // A null from the cipher returns null; otherwise the store is wrapped with its read-only
        // flag.
        return opened is null ? null : new OpenedItem<ObjectStoreSecret>(opened.Store, opened.IsReadOnly);
    }

    public EncryptedPayload Seal(ObjectStoreSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        ObjectStoreCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(ObjectStoreSecret secret) => null;

    public MergedItem<ObjectStoreSecret> Merge(ObjectStoreSecret ancestor, ObjectStoreSecret local, ObjectStoreSecret remote)
    {
        ObjectStoreMergeResult merged = ObjectStoreSecretMerge.Merge(ancestor, local, remote);
        // The conflicts reported by the bucket merge are kept alongside the merged store.
        return new MergedItem<ObjectStoreSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(ObjectStoreSecret before, ObjectStoreSecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        // Both arguments are checked before any field is compared, so a null throws before
        // anything is added to the list.
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<string>();
        // Settings are passed to FieldChange.Note in display order: name, bucket, the access key
        // pair, region, endpoint, addressing style and notes.
        FieldChange.Note(changes, "Name", before.Label, after.Label);
        FieldChange.Note(changes, "Bucket", before.Bucket, after.Bucket);
        FieldChange.Note(changes, "Access key id", before.AccessKeyId, after.AccessKeyId);
        // The secret access key goes through the same Note call as plain settings, so credential
        // edits are compared together with the connection details.
        FieldChange.Note(changes, "Secret access key", before.SecretAccessKey, after.SecretAccessKey);
        FieldChange.Note(changes, "Region", before.Region, after.Region);
        FieldChange.Note(changes, "Endpoint", before.Endpoint, after.Endpoint);
        FieldChange.Note(changes, "Path-style addressing", before.UsePathStyle, after.UsePathStyle);
        FieldChange.Note(changes, "Notes", before.Notes, after.Notes);
        return changes;
    }

    public ObjectStoreSecret Relabel(ObjectStoreSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The with expression makes a copy with a new Label; every other bucket setting is carried
        // over as it was.
        return secret with { Label = label };
    }
}
