using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>One item of a vault, as the signed-in user sees it.</summary>
public sealed record VaultItem<TSecret>(
    Guid EntityId,
    TSecret Secret,
    int Version,
    bool HasUnsyncedChanges,
    bool IsBlocked,
    bool IsReadOnly) where TSecret : class, IVaultSecret;

/// <summary>Every item of a kind in one vault.</summary>
public sealed record ItemListing<TSecret>(
    IReadOnlyList<VaultItem<TSecret>> Items,
    int Unreadable) where TSecret : class, IVaultSecret;

/// <summary>
/// Reads and changes items of one kind — queues every change against the
/// mirrored item's version, so an edit made elsewhere is never overwritten. A
/// host, the certificate a whole server holds, or a tag:
/// anything whose envelope is bound to the item beside it.
/// </summary>
internal sealed class VaultItemRepository<TSecret> where TSecret : class, IVaultSecret
{
    private IItemKind<TSecret> kind;
    private ItemStore items;
    private OutboxStore outbox;
    private VaultKeyring keyring;
    private IActivityLogSink? activity;

    public VaultItemRepository(
        IItemKind<TSecret> kind,
        ItemStore items,
        OutboxStore outbox,
        VaultKeyring keyring,
        IActivityLogSink? activity = null)
    {
        this.kind = kind;
        this.items = items;
        this.outbox = outbox;
        this.keyring = keyring;
        this.activity = activity;
    }

    /// <summary>Audited is declared by the kind, not discovered at every call site.</summary>
    bool IsAudited => activity is not null && kind.IsAudited;

    /// <summary>Shows what is mirrored and what is queued, without contacting the server.</summary>
    internal async Task<ItemListing<TSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        // Only checks that the vault is readable at all. Each item is opened with the key of its
        // own generation.
        if (!keyring.TryGet(vaultId, out var vaultKey, out _))
        {
            throw new VaultUnreadableException(vaultId);
        }

        var mirrored = await items.ListAsync(vaultId, kind.EntityType, includeDeleted: true, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws on a repeated id, so the outbox must hold at most one queued
        // operation per item of this kind.
        var queued = (await outbox.ListAllAsync(vaultId, cancellationToken).ConfigureAwait(false))
            .Where(operation => operation.EntityType == kind.EntityType)
            .ToDictionary(operation => operation.EntityId);

        var listed = new List<VaultItem<TSecret>>();
        var unreadable = 0;
        foreach (var entry in mirrored)
        {
            // A queued change wins over the mirrored copy. Removing it leaves only changes for
            // items the mirror lacks.
            if (queued.Remove(entry.EntityId, out var local))
            {
                AddPending(listed, ref unreadable, vaultId, local);
            }
            else
            {
                AddMirrored(listed, ref unreadable, vaultId, entry);
            }
        }

        // Queued changes to items the mirror does not hold, such as one created
        // here and not yet sent.
        foreach (var local in queued.Values)
        {
            AddPending(listed, ref unreadable, vaultId, local);
        }

        return new ItemListing<TSecret>(listed, unreadable);
    }

    internal async Task<Guid> CreateAsync(Guid vaultId, TSecret secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secret);
        Validate(secret);
        var (vaultKey, generation) = Key(vaultId);
        var entityId = Guid.CreateVersion7();
        // A create is queued as an Upsert with no expected version, the shape
        // NeverReachedTheServer looks for. It is sealed at version 1, and it is later opened at
        // SyncVersions.NextVersion(null), so those two must agree.
        await outbox.QueueAsync(
            new QueuedChange(
                vaultId, kind.EntityType, entityId, SyncOperation.Upsert,
                ExpectedVersion: null,
                Payload: kind.Seal(secret, vaultKey.Span, entityId, generation, 1),
                Fields: kind.Fields(secret),
                Ancestor: null),
            cancellationToken).ConfigureAwait(false);

        // Audit what the user did, when it is done and not when it is signed.
        if (IsAudited)
        {
            // Runs only once the change is queued, so a failed queue is never logged.
            activity!.Record(
                vaultId, kind.EntityType, entityId, secret.Label,
                ActivityOperation.Created, []);
        }

        return entityId;
    }

    internal async Task UpdateAsync(Guid vaultId, Guid entityId, TSecret secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secret);
        Validate(secret);
        var (vaultKey, generation) = Key(vaultId);
        var pending = await outbox.FindAsync(vaultId, kind.EntityType, entityId, cancellationToken).ConfigureAwait(false);
        // A queued change keeps the version its first edit was based on. Taking the mirror's
        // version after it has moved on would let this edit overwrite one made elsewhere. With
        // neither, the version is null and the update behaves as a create.
        var expectedVersion = pending is not null
            ? pending.ExpectedVersion
            : await MirrorVersionAsync(vaultId, entityId, cancellationToken).ConfigureAwait(false);

        // The ancestor is what the three-way merge diffs against. If the item is
        // already queued, its existing ancestor is the one to keep — rewriting it
        // against a server state that never carried this change would throw away
        // the work this edit started from.
        var ancestor = pending?.Ancestor
            ?? await MirrorAncestorAsync(vaultId, entityId, cancellationToken).ConfigureAwait(false);

        // The item as it stood: what the change log shows as "before" on an edit.
        // Only an audited kind needs it, so an unaudited edit reads nothing out first.
        var before = IsAudited ? Open(vaultId, entityId, pending, ancestor) : null;

        // Sealed at the version the item will carry once accepted. Open and AddPending open it at
        // that same NextVersion.
        await outbox.QueueAsync(
            new QueuedChange(
                vaultId, kind.EntityType, entityId, SyncOperation.Upsert,
                expectedVersion,
                Payload: kind.Seal(secret, vaultKey.Span, entityId, generation, SyncVersions.NextVersion(expectedVersion)),
                Fields: kind.Fields(secret),
                Ancestor: ancestor),
            cancellationToken).ConfigureAwait(false);

        if (IsAudited)
        {
            activity!.Record(
                vaultId, kind.EntityType, entityId, secret.Label,
                ActivityOperation.Updated,
                before is null ? [] : kind.Changes(before, secret));
        }
    }

    /// <summary>
    /// Moves an item into another vault: a fresh copy under a new id, then the
    /// original taken out. Not both in one change, because a change carries one
    /// envelope for one vault — so a failed delete after a successful create
    /// leaves the item in both vaults until it is tried again, which is the
    /// harmless side of the two to be stranded on.
    /// </summary>
    internal async Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, TSecret secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secret);
        if (fromVaultId == toVaultId)
        {
            throw new ArgumentException("That item is already in that vault.", nameof(toVaultId));
        }

        // Both vaults need their key before any change is queued, so an item is
        // never taken out of one without a copy ready in the other.
        Key(fromVaultId);
        Key(toVaultId);

        // Create runs before delete, so a failure leaves an extra copy rather than no copy. When
        // audited, the log shows a creation in one vault and a deletion in the other.
        var moved = await CreateAsync(toVaultId, secret, cancellationToken).ConfigureAwait(false);
        await DeleteAsync(fromVaultId, entityId, cancellationToken).ConfigureAwait(false);
        return moved;
    }

    internal async Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
    {
        var pending = await outbox.FindAsync(vaultId, kind.EntityType, entityId, cancellationToken).ConfigureAwait(false);

        // Read now, while the envelope still can be: a delete that supersedes a
        // change that never reached the server discards that change, and with it
        // the only copy of what it held.
        var label = IsAudited ? await LabelAsync(vaultId, entityId, pending, cancellationToken).ConfigureAwait(false) : null;

        // An item only ever created here, never sent: discard it rather than
        // queueing a delete the server has nothing to delete.
        if (pending is not null && NeverReachedTheServer(pending))
        {
            await outbox.CompleteAsync(pending, cancellationToken).ConfigureAwait(false);
            // The deletion is still logged, although nothing is sent to the server.
            Audit(vaultId, entityId, label);
            return;
        }

        // A create that was attempted and is not parked may already exist on the server. It gets a
        // real delete, with a null expected version.
        var expectedVersion = pending is not null
            ? pending.ExpectedVersion
            : await MirrorVersionAsync(vaultId, entityId, cancellationToken).ConfigureAwait(false);
        var ancestor = pending?.Ancestor
            ?? await MirrorAncestorAsync(vaultId, entityId, cancellationToken).ConfigureAwait(false);
        await outbox.QueueAsync(
            new QueuedChange(
                vaultId, kind.EntityType, entityId, SyncOperation.Delete,
                expectedVersion, Payload: null, Fields: null, Ancestor: ancestor),
            cancellationToken).ConfigureAwait(false);
        Audit(vaultId, entityId, label);
    }

    private void Audit(Guid vaultId, Guid entityId, string? label)
    {
        if (IsAudited)
        {
            // An item whose label could not be read still gets an entry, under a placeholder name.
            activity!.Record(
                vaultId, kind.EntityType, entityId,
                label ?? "(an item that could not be read)",
                ActivityOperation.Deleted, []);
        }
    }

    /// <summary>
    /// Its name, for a change that cannot be read back afterwards — the one
    /// taken from the outbox, or the mirrored copy it was going to replace.
    /// </summary>
    async Task<string?> LabelAsync(
        Guid vaultId, Guid entityId, PendingOperation? pending, CancellationToken cancellationToken)
    {
        // The mirror is read even when an update is queued. Open prefers the queued update and
        // falls back to the mirror only for a queued delete or no change.
        var ancestor = await MirrorAncestorAsync(vaultId, entityId, cancellationToken).ConfigureAwait(false);
        return Open(vaultId, entityId, pending, ancestor)?.Label;
    }

    /// <summary>
    /// What this item was, read from the queued change while it is still queued
    /// and from the mirror otherwise — which is the one place both an edit and a
    /// delete can still be read from.
    /// </summary>
    TSecret? Open(Guid vaultId, Guid entityId, PendingOperation? pending, StoredAncestor? ancestor)
    {
        if (pending is { Operation: SyncOperation.Upsert, Payload: { } payload })
        {
            // The key is looked up by the payload's own generation, not the newest one, so a
            // change sealed before a key rotation still opens.
            return keyring.TryGetAt(vaultId, payload.KeyGeneration, out var currentKey)
                ? kind.TryOpen(payload, currentKey.Span, entityId, SyncVersions.NextVersion(pending.ExpectedVersion))?.Secret
                : null;
        }

        // No mirrored payload, or no key for its generation, gives null rather than an exception.
        return ancestor is null
            || !keyring.TryGetAt(vaultId, ancestor.Payload.KeyGeneration, out var mirroredKey)
                ? null
                : kind.TryOpen(ancestor.Payload, mirroredKey.Span, entityId, ancestor.Version)?.Secret;
    }

    /// <summary>
    /// True when this operation has never been taken by the server: never
    /// attempted, or given up on locally ("create then delete before sync" and
    /// "update where create is unresolved" -- both inherit the create behaviour).
    /// </summary>
    static bool NeverReachedTheServer(PendingOperation? pending) =>
        pending is { Operation: SyncOperation.Upsert, ExpectedVersion: null }
            && (pending.Attempts == 0 || pending.IsParked);

    static void Validate(TSecret secret)
    {
        if (!secret.TryValidate(out var problem))
        {
            throw new ArgumentException(problem, nameof(secret));
        }
    }

    void AddMirrored(List<VaultItem<TSecret>> listed, ref int unreadable, Guid vaultId, StoredItem item)
    {
        // A deleted or payload-less mirror entry is left out without being counted as unreadable.
        if (item.IsDeleted || item.Payload is null)
        {
            return;
        }

        // A missing key generation or a failed open is counted, not thrown, so one bad item does
        // not hide the rest.
        if (!keyring.TryGetAt(vaultId, item.Payload.KeyGeneration, out var vaultKey)
            || kind.TryOpen(item.Payload, vaultKey.Span, item.EntityId, item.Version) is not { } secret)
        {
            unreadable++;
            return;
        }

        listed.Add(new VaultItem<TSecret>(item.EntityId, secret.Secret, item.Version, HasUnsyncedChanges: false, IsBlocked: false, IsReadOnly: secret.IsReadOnly));
    }

    void AddPending(List<VaultItem<TSecret>> listed, ref int unreadable, Guid vaultId, PendingOperation local)
    {
        if (local.Operation == SyncOperation.Delete)
        {
            // Its mirrored copy was matched away in ListAsync, so a queued delete hides the item
            // at once.
            return; // a queued delete is not listed
        }

        if (local.Payload is null)
        {
            // Nothing to open, so it cannot be shown.
            unreadable++;
            return;
        }

        if (!keyring.TryGetAt(vaultId, local.Payload.KeyGeneration, out var vaultKey)
            || kind.TryOpen(local.Payload, vaultKey.Span, local.EntityId, SyncVersions.NextVersion(local.ExpectedVersion)) is not { } secret)
        {
            unreadable++;
            return;
        }

        // A create that has never synced shows version 0. A parked change shows as blocked.
        listed.Add(new VaultItem<TSecret>(
            local.EntityId, secret.Secret, local.ExpectedVersion ?? 0,
            HasUnsyncedChanges: true, IsBlocked: local.IsParked, secret.IsReadOnly));
    }

    (ReadOnlyMemory<byte> VaultKey, uint Generation) Key(Guid vaultId) =>
        keyring.TryGet(vaultId, out var vaultKey, out var generation)
            ? (vaultKey, generation)
            : throw new VaultUnreadableException(vaultId);

    async Task<int?> MirrorVersionAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken) =>
        (await items.FindAsync(vaultId, kind.EntityType, entityId, cancellationToken).ConfigureAwait(false))?.Version;

    async Task<StoredAncestor?> MirrorAncestorAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
    {
        var item = await items.FindAsync(vaultId, kind.EntityType, entityId, cancellationToken).ConfigureAwait(false);
        // A deleted mirror entry has no payload, so it gives no ancestor and the merge has no
        // base.
        return item?.Payload is null ? null : new StoredAncestor(item.Version, item.Payload, item.Fields);
    }
}
