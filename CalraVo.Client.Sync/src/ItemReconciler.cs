using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
///     Reconciles one item type's remote change against this machine's pending change for the
///     same item, without naming the item type. Everything item-specific lives in the
///     <see cref="IItemKind{TSecret}" /> it is handed, so one implementation serves every item type.
/// </summary>
internal sealed class ItemReconciler<TSecret> : IItemReconciler where TSecret : class, IVaultSecret
{
    private readonly IItemKind<TSecret> kind;
    private readonly OutboxStore outbox;
    private readonly ConflictStore conflicts;
    private readonly VaultKeyring keyring;

    /// <param name="outbox">The vault's own store, so a merge never writes another vault's outbox.</param>
    public ItemReconciler(
        IItemKind<TSecret> kind,
        OutboxStore outbox,
        ConflictStore conflicts,
        VaultKeyring keyring)
    {
        this.kind = kind;
        this.outbox = outbox;
        this.conflicts = conflicts;
        this.keyring = keyring;
    }

    /// <inheritdoc />
    public Task ReconcileAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(pending);

        // Both sides deleting needs no merge: the queued delete is simply completed. A remote
        // delete against a local edit keeps the edit as a restored copy rather than losing it.
        if (remote.Operation == SyncOperation.Delete)
        {
            return pending.Operation != SyncOperation.Delete
                ? ResurrectAsync(vaultId, remote, pending, report, cancellationToken)
                : outbox.CompleteAsync(pending, cancellationToken);
        }

        // A remote edit against a local edit is merged; a remote edit against a local delete lets
        // the edit win.
        return pending.Operation != SyncOperation.Delete
            ? MergeAsync(vaultId, remote, pending, report, cancellationToken)
            : AbandonLocalDeleteAsync(vaultId, remote, pending, report, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string?> ReofferAsCreateAsync(
        Guid vaultId,
        PendingOperation pending,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // The payload is opened under the generation it was sealed with, but resealed under the
        // active generation, so a queued change made before a key rotation still re-offers under
        // the current key.
        if (!keyring.TryGet(vaultId, out var vaultKey, out var keyGeneration)
            || pending.Payload is null
            || !keyring.TryGetAt(vaultId, pending.Payload.KeyGeneration, out var payloadKey))
        {
            return "This item has no usable vault key.";
        }

        // The queued payload was sealed for the version after its expected one, so it has to be
        // opened with that same version or the unwrap fails.
        var document = kind.TryOpen(pending.Payload, payloadKey.Span, pending.EntityId,
            SyncVersions.NextVersion(pending.ExpectedVersion));
        if (document is null)
        {
            return "The queued change could not be decrypted, so it could not be re-offered.";
        }

        // A read-only document was written by a newer version; resealing it would discard unknown
        // fields.
        if (document.IsReadOnly)
        {
            return $"This {kind.Noun} was written by a newer version of CalraVo, so it could not be re-offered.";
        }

        // Version 1 and no expected version or ancestor turn the queued row into a plain creation,
        // since the item it targeted is no longer assumed to exist on the server.
        await outbox.ReviseAsync(
                pending,
                SyncOperation.Upsert,
                null,
                kind.Seal(document.Secret, vaultKey.Span, pending.EntityId, keyGeneration, itemVersion: 1),
                kind.Fields(document.Secret),
                null,
                cancellationToken)
            .ConfigureAwait(false);
        // Null means success; any string is the reason the change could not be re-offered.
        return null;
    }

    /// <summary>
    ///     Re-bases a queued change onto the item with the same id already sitting on the
    ///     server, keeping this machine's version on it.
    /// </summary>
    /// <remarks>
    ///     The queued change is rewritten in place to an update against the remote's version, with
    ///     the remote row as its stored ancestor. A conflict entry is recorded whenever the two
    ///     sides differ.
    /// </remarks>
    internal async Task AdoptRemoteAsBaseAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        (TSecret remote, TSecret local, ReadOnlyMemory<byte> vaultKey, uint keyGeneration)? pair =
            await OpenPairAsync(vaultId, remote, pending, report, cancellationToken).ConfigureAwait(false);
        // A null pair means OpenPairAsync has already parked the change and logged the conflict,
        // so nothing more is done here.
        if (pair is not var (remoteSecret, localSecret, vaultKey, keyGeneration))
        {
            return;
        }

        // Equal values need no upload, so the queued row is completed instead of being sent as a
        // no-op update.
        if (EqualityComparer<TSecret>.Default.Equals(remoteSecret, localSecret))
        {
            // Both sides already hold the same values.
            await outbox.CompleteAsync(pending, cancellationToken).ConfigureAwait(false);
            return;
        }

        await ReviseAsUpdateAsync(vaultId, remote, pending, localSecret, vaultKey, keyGeneration,
                cancellationToken)
            .ConfigureAwait(false);

        await conflicts.RecordAsync(
                vaultId,
                kind.EntityType,
                remote.EntityId,
                ConflictKind.FieldOverridden,
                ConflictDetails.Encode(
                    $"An item with this id already existed on the server at version {remote.Version}. " +
                    "The version from this machine was kept over the server's, which differed in: " +
                    string.Join(", ", kind.Changes(remoteSecret, localSecret)) + "."),
                cancellationToken)
            .ConfigureAwait(false);
        // Counted as a merge even though the local side simply won.
        report.Merged++;
    }

    /// <summary>
    ///     Carries a local value edit forward: three-way merge of the stored ancestor, this
    ///     machine's side and the remote side, rebased to a child of the remote version.
    /// </summary>
    /// <remarks>
    ///     Without a stored ancestor, or when the ancestor cannot be opened, the change is handed
    ///     to <see cref="AdoptRemoteAsBaseAsync" /> instead.
    /// </remarks>
    private async Task MergeAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        // The ancestor is checked first so the pair is opened only once; AdoptRemoteAsBaseAsync
        // opens it itself.
        if (pending.Ancestor is null)
        {
            // There is no comparison point on this side for deciding which fields the remote
            // change touched, so this machine's values are kept over the server's version and the
            // difference is recorded as a visible conflict.
            await AdoptRemoteAsBaseAsync(vaultId, remote, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        (TSecret remote, TSecret local, ReadOnlyMemory<byte> vaultKey, uint keyGeneration)? pair =
            await OpenPairAsync(vaultId, remote, pending, report, cancellationToken).ConfigureAwait(false);
        if (pair is not var (remoteSecret, localSecret, vaultKey, keyGeneration))
        {
            return;
        }

        // The ancestor may carry an older key generation than either side, so its own generation
        // is looked up; a missing key falls back the same way as a missing ancestor.
        OpenedItem<TSecret>? ancestorDocument =
            keyring.TryGetAt(vaultId, pending.Ancestor.Payload.KeyGeneration, out var ancestorKey)
                ? kind.TryOpen(pending.Ancestor.Payload, ancestorKey.Span, remote.EntityId,
                    pending.Ancestor.Version)
                : null;
        if (ancestorDocument is null)
        {
            await AdoptRemoteAsBaseAsync(vaultId, remote, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        MergedItem<TSecret> merged = kind.Merge(ancestorDocument.Secret, localSecret, remoteSecret);

        // The merged result is queued even when some fields conflicted, so the conflict entry
        // describes values that have already been chosen.
        await ReviseAsUpdateAsync(vaultId, remote, pending, merged.Merged, vaultKey, keyGeneration,
                cancellationToken)
            .ConfigureAwait(false);

        // A clean merge records no conflict but still counts as merged.
        if (merged.Conflicts.Count > 0)
        {
            await conflicts.RecordAsync(
                    vaultId,
                    kind.EntityType,
                    remote.EntityId,
                    ConflictKind.FieldOverridden,
                    ConflictDetails.Encode(
                        $"'{merged.Merged.Label}' was edited in two places at once. " +
                        $"{merged.Conflicts.Count} field(s) could not be reconciled automatically.",
                        merged.Conflicts),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        report.Merged++;
    }

    /// <summary>
    ///     A queued edit's target was deleted elsewhere: the deletion stands and the local edit is
    ///     kept as a <b>creation on a deterministic new identifier</b>.
    /// </summary>
    /// <remarks>
    ///     The identifier is derived from the deleting change's own entity and version, so two
    ///     devices handed the same deletion compute the same replacement. The queued edit is
    ///     completed and a conflict entry names the replacement.
    /// </remarks>
    private async Task ResurrectAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        if (!keyring.TryGet(vaultId, out var vaultKey, out var keyGeneration))
        {
            // Without the active key the restored copy cannot be sealed, so the change is parked
            // rather than dropped.
            await ParkAsync(vaultId, remote.EntityId, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        OpenedItem<TSecret>? local = pending.Payload is not null
                                     && keyring.TryGetAt(vaultId, pending.Payload.KeyGeneration,
                                         out var payloadKey)
            ? kind.TryOpen(pending.Payload, payloadKey.Span, remote.EntityId,
                SyncVersions.NextVersion(pending.ExpectedVersion))
            : null;
        // A read-only document was written by a newer version; resealing it would discard unknown
        // fields, so it is parked.
        if (local is null || local.IsReadOnly)
        {
            await ParkAsync(vaultId, remote.EntityId, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Same deleting entity and version always give the same id, so two devices restoring one
        // deletion queue the same new item rather than two copies.
        Guid replacementId = ResurrectionId.For(remote.EntityId, remote.Version);

        // Marked, so the restored copy can be told apart from the item that was deleted.
        TSecret restored = kind.Relabel(local.Secret, local.Secret.Label + " (restored)");

        // The copy is queued before the edit is completed, so a failure in between leaves the edit
        // queued instead of losing both.
        await outbox.QueueAsync(new QueuedChange(
                vaultId,
                kind.EntityType,
                replacementId,
                SyncOperation.Upsert,
                null,
                kind.Seal(restored, vaultKey.Span, replacementId, keyGeneration, itemVersion: 1),
                kind.Fields(restored),
                null),
            cancellationToken).ConfigureAwait(false);

        // The original edit can no longer apply because its target is deleted.
        await outbox.CompleteAsync(pending, cancellationToken).ConfigureAwait(false);

        await conflicts.RecordAsync(
                vaultId,
                kind.EntityType,
                remote.EntityId,
                ConflictKind.RemoteDeleteResurrected,
                ConflictDetails.Encode(
                    $"'{local.Secret.Label}' was deleted elsewhere while this machine had unsaved changes. " +
                    $"The deletion stands and the local version was kept as '{restored.Label}'."),
                cancellationToken)
            .ConfigureAwait(false);
        report.Resurrected++;
    }

    /// <summary>
    ///     This machine's deletion met an edit made elsewhere. The edit wins: the queued deletion
    ///     is completed without being applied and a conflict entry is recorded.
    /// </summary>
    private async Task AbandonLocalDeleteAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        // Completing the queued delete discards it; the remote edit stays as the server holds it.
        await outbox.CompleteAsync(pending, cancellationToken).ConfigureAwait(false);

        await conflicts.RecordAsync(
                vaultId,
                kind.EntityType,
                remote.EntityId,
                ConflictKind.LocalDeleteOverridden,
                ConflictDetails.Encode(
                    $"This {kind.Noun} was edited elsewhere after it was deleted here, so the deletion was " +
                    "not applied. Delete it again if that is still what you want."),
                cancellationToken)
            .ConfigureAwait(false);
        report.DeletesAbandoned++;
    }

    /// <summary>
    ///     Rebases a queued change to a child of the remote version, as a revision of the row
    ///     already queued.
    /// </summary>
    private async Task ReviseAsUpdateAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        TSecret secret,
        ReadOnlyMemory<byte> vaultKey,
        uint generation,
        CancellationToken cancellationToken)
    {
        // The update lands one version past the remote, and the seal binds that version, so the
        // two must agree.
        int version = SyncVersions.NextVersion(remote.Version);

        await outbox.ReviseAsync(
                pending,
                SyncOperation.Upsert,
                remote.Version,
                kind.Seal(secret, vaultKey.Span, remote.EntityId, generation, version),
                kind.Fields(secret),
                new StoredAncestor(remote.Version, remote.Payload, remote.PlaintextFields),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Decrypts both sides under the key generation each was sealed with.
    /// </summary>
    /// <returns>
    ///     Both documents together with the active vault key and its generation, or <c>null</c>
    ///     once whatever could not be opened has been parked.
    /// </returns>
    private async Task<(TSecret Remote, TSecret Local, ReadOnlyMemory<byte> VaultKey, uint KeyGeneration)?>
        OpenPairAsync(Guid vaultId, SyncChange remote, PendingOperation pending, SyncReportBuilder report,
            CancellationToken cancellationToken)
    {
        // Each side may have been sealed under a different key generation, so both are looked up
        // besides the active key used to reseal.
        if (!keyring.TryGet(vaultId, out var vaultKey, out var keyGeneration)
            || pending.Payload is null
            || remote.Payload is null
            || !keyring.TryGetAt(vaultId, pending.Payload.KeyGeneration, out var localKey)
            || !keyring.TryGetAt(vaultId, remote.Payload.KeyGeneration, out var remoteKey))
        {
            await ParkAsync(vaultId, remote.EntityId, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // The local payload was sealed for the version after its expected one, matching what
        // TryOpen checks.
        OpenedItem<TSecret>? local = kind.TryOpen(pending.Payload, localKey.Span, remote.EntityId,
            SyncVersions.NextVersion(pending.ExpectedVersion));
        OpenedItem<TSecret>? other = kind.TryOpen(remote.Payload, remoteKey.Span, remote.EntityId,
            remote.Version);
        if (local is null || other is null)
        {
            await ParkAsync(vaultId, remote.EntityId, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // A document written by a newer version has fields this code neither shows nor re-emits,
        // so merging it would silently discard them.
        if (local.IsReadOnly || other.IsReadOnly)
        {
            await ParkAsTooNewAsync(vaultId, remote.EntityId, pending, report, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // The tuple order is remote then local, the reverse of the variable order here.
        return (other.Secret, local.Secret, vaultKey, keyGeneration);
    }

    /// <summary>
    /// Parks the change and records a TooNewToEdit conflict; counted as parked but not as unreadable.
    /// </summary>
    private async Task ParkAsTooNewAsync(
        Guid vaultId,
        Guid entityId,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        await outbox.ParkAsync(pending,
                $"Written by a newer version of CalraVo; update before editing this {kind.Noun}.",
                cancellationToken)
            .ConfigureAwait(false);

        await conflicts.RecordAsync(
                vaultId,
                kind.EntityType,
                entityId,
                ConflictKind.TooNewToEdit,
                ConflictDetails.Encode(
                    $"This {kind.Noun} was written by a newer version of CalraVo. It can be read but not " +
                    "merged here, because saving it would discard fields this version does not know about."),
                cancellationToken)
            .ConfigureAwait(false);
        report.Parked++;
    }

    /// <summary>
    /// Used for any missing key or failed decryption; counted both as unreadable and as parked.
    /// </summary>
    private async Task ParkAsync(
        Guid vaultId,
        Guid entityId,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        await outbox.ParkAsync(pending,
                $"The local or the server copy of this {kind.Noun} could not be decrypted.",
                cancellationToken)
            .ConfigureAwait(false);

        await conflicts.RecordAsync(
                vaultId,
                kind.EntityType,
                entityId,
                ConflictKind.Undecryptable,
                ConflictDetails.Encode(
                    $"This {kind.Noun} could not be decrypted, so the change made here could not be merged. " +
                    "The vault key may have been rotated, or the stored payload may not belong to this item."),
                cancellationToken)
            .ConfigureAwait(false);
        report.Unreadable++;
        report.Parked++;
    }
}
