using System.Security.Cryptography;
using System.Text.Json;
using CalraVo.Client.Api;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

// Pull, then drain the outbox in rounds, then pull again when anything was pushed.
//
// A push that found the server ahead is reconciled against the server's copy and pushed again
// in the next round (bounded). A queued payload sealed under an older key generation is re-sealed
// with the current key before it is sent.
public sealed partial class SyncEngine
{
    /// <summary>
    /// Sorted so the string does not depend on declaration order: types 3, 1 and 2 give "1,2,3". It
    /// is stored with the cursor, and any later difference restarts the pull from the beginning.
    /// </summary>
    private static readonly string PulledTypes = string.Join(',', ItemKinds.SyncedTypes.Select(type => (int)type).Order());

    private readonly ISyncApi api;
    private readonly ItemStore items;
    private readonly OutboxStore outbox;
    private readonly SyncStateStore syncState;
    private readonly ConflictStore conflicts;
    private readonly VaultKeyring keyring;
    private readonly TimeProvider clock;
    private readonly SyncOptions options;
    private readonly Dictionary<SyncEntityType, IItemReconciler> reconcilers;

    public SyncEngine(
        ISyncApi api,
        ItemStore items,
        OutboxStore outbox,
        SyncStateStore syncState,
        ConflictStore conflicts,
        VaultKeyring keyring,
        TimeProvider clock,
        SyncOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(outbox);
        ArgumentNullException.ThrowIfNull(syncState);
        ArgumentNullException.ThrowIfNull(conflicts);
        ArgumentNullException.ThrowIfNull(keyring);
        ArgumentNullException.ThrowIfNull(clock);

        this.api = api;
        this.items = items;
        this.outbox = outbox;
        this.syncState = syncState;
        this.conflicts = conflicts;
        this.keyring = keyring;
        this.clock = clock;
        this.options = options ?? SyncOptions.Default;
        // The reconciler map decides which types are applied, swept and resolved.
        reconcilers = ItemKinds.Reconcilers(outbox, conflicts, keyring);
    }

    // One pass over one vault. The caller is responsible for scheduling; this method owns
    // ordering: pull, push, then pull again for what the pushes changed. The trailing pull
    // only runs when at least one operation was sent.
    public async Task<SyncReport> SyncAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        SyncReportBuilder report = new(vaultId);

        await PullAsync(vaultId, report, cancellationToken).ConfigureAwait(false);

        bool pushedAnything = false;

        // A drain pushes at most one batch. Another round runs while a drain either produced
        // conflicts or filled its batch; `MaxPushRounds' bounds the loop.
        int round = 1;
        while (true)
        {
            DrainOutcome outcome = await DrainAsync(vaultId, report, cancellationToken).ConfigureAwait(false);
            // Nothing sent means the outbox was empty. The loop ends without marking the rounds
            // exhausted.
            if (outcome.Sent == 0)
            {
                break;
            }

            pushedAnything = true;

            if (!outcome.NeedsAnotherRound)
            {
                break;
            }

            // At most MaxPushRounds drains run (8 by default). RoundsExhausted is set only when
            // the last still wanted another round.
            if (round >= options.MaxPushRounds)
            {
                report.RoundsExhausted = true;
                break;
            }

            round++;
        }

        if (pushedAnything)
        {
            await PullAsync(vaultId, report, cancellationToken).ConfigureAwait(false);
        }

        return report.Build();
    }

    private static bool WasTheCursorRefused(CalraVoApiException exception, string? cursor)
    {
        // A refusal only counts against a cursor that was actually sent. The code is compared
        // ordinally.
        return !string.IsNullOrEmpty(cursor) && string.Equals(exception.Code, ProblemCodes.InvalidCursor, StringComparison.Ordinal);
    }

    // Carries the backfill sweep across one pulled page: every synced item the page names is
    // marked as seen, and once the backfill has caught up, whatever the cache holds that was
    // never seen is swept away.
    private async Task<StoredSyncState> CarrySweepAsync(Guid vaultId, StoredSyncState state, SyncPullResponse response, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        if (state.SweepMark is not { } mark)
        {
            return state;
        }

        // Only types with a reconciler take part in the sweep.
        List<SyncChange> synced = response.Changes.Where(change => reconcilers.ContainsKey(change.EntityType)).ToList();
        await items.MarkSeenAsync(vaultId, mark, synced.Select(change => (change.EntityType, change.EntityId)).ToList(), cancellationToken).ConfigureAwait(false);

        // The highest sequence seen so far, carried across pages. For example, a stored 40 and a
        // page with 41, 45 and 43 gives 45.
        long seenUpTo = synced.Aggregate(state.SweepSeenUpTo, (highest, change) => Math.Max(highest, change.ChangeSequence));
        // While more pages follow, the sweep cannot tell yet what was never seen, so only the
        // high-water mark is carried forward.
        if (response.HasMore)
        {
            return state with { SweepSeenUpTo = seenUpTo };
        }

        report.Pruned += await items.SweepAsync(vaultId, ItemKinds.SyncedTypes, mark, seenUpTo, cancellationToken).ConfigureAwait(false);

        // Clearing the mark ends this sweep. A later read that also finds no cursor starts a fresh
        // one.
        return state with { SweepMark = null, SweepSeenUpTo = 0 };
    }

    private StoredSyncState Record(Guid vaultId, StoredSyncState state, SyncPullResponse response, SyncReportBuilder report)
    {
        DateTimeOffset now = clock.GetUtcNow();
        // Positive when the server clock is ahead: a server time 5 s past local gives 5000. The
        // cast truncates toward zero.
        long skewMs = (long)(response.ServerTime - now).TotalMilliseconds;

        report.ServerKeyGeneration = response.CurrentKeyGeneration;
        report.ServerTimeSkewMs = skewMs;

        keyring.TryGet(vaultId, out _, out uint localGeneration);
        // Set whenever the server's key generation is ahead of this keyring's. For example, server
        // 4 against local 3.
        report.RekeyRequired = response.CurrentKeyGeneration > localGeneration;

        return state with
        {
            Cursor = response.NextCursor,
            KeyGeneration = response.CurrentKeyGeneration,
            LastPulledAt = now,
            ServerTimeSkewMs = skewMs,
            PulledTypes = PulledTypes,
        };
    }

    private async Task ApplyPageAsync(Guid vaultId, IReadOnlyList<SyncChange> changes, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        // An empty page skips reading the outbox.
        if (changes.Count == 0)
        {
            return;
        }

        // What this machine has queued is read once, not once per change.
        IReadOnlyList<PendingOperation> waiting = await outbox.ListAllAsync(vaultId, cancellationToken).ConfigureAwait(false);
        HashSet<(SyncEntityType EntityType, Guid EntityId)> pending = waiting.Select(entry => (entry.EntityType, entry.EntityId)).ToHashSet();

        // Consecutive changes with nothing queued locally are gathered so they can be written in
        // one call. Page order is kept because the gathered run is written before any change that
        // is reconciled on its own.
        List<SyncChange> run = [];
        foreach (SyncChange change in changes)
        {
            // Types without a reconciler are neither cached nor reconciled here, although
            // CountPulled still counts them.
            if (!reconcilers.ContainsKey(change.EntityType))
            {
                continue;
            }

            if (!pending.Contains((change.EntityType, change.EntityId)))
            {
                run.Add(change);
                continue;
            }

            // An item with something of this machine's waiting on it is reconciled on its own;
            // the batch gathered so far is written first.
            await ItemMirror.WriteManyAsync(items, vaultId, run, cancellationToken).ConfigureAwait(false);
            run.Clear();
            await ApplyAsync(vaultId, change, report, cancellationToken).ConfigureAwait(false);
        }

        // Writes whatever trailing run is left. This may be empty when the last change was
        // reconciled on its own.
        await ItemMirror.WriteManyAsync(items, vaultId, run, cancellationToken).ConfigureAwait(false);
    }

    private async Task ApplyAsync(Guid vaultId, SyncChange change, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        if (!reconcilers.TryGetValue(change.EntityType, out IItemReconciler? reconciler))
        {
            return;
        }

        await ItemMirror.WriteAsync(items, vaultId, change, cancellationToken).ConfigureAwait(false);

        PendingOperation? pending = await outbox.FindAsync(vaultId, change.EntityType, change.EntityId, cancellationToken).ConfigureAwait(false);
        // Parked operations are not reconciled. The server copy is still cached above.
        if (pending is null || pending.IsParked)
        {
            return;
        }

        await reconciler.ReconcileAsync(vaultId, change, pending, report, cancellationToken).ConfigureAwait(false);
    }

    private async Task<DrainOutcome> DrainAsync(Guid vaultId, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        IReadOnlyList<PendingOperation> pending = await outbox.TakeAsync(vaultId, options.MaxOperationsPerPush, cancellationToken).ConfigureAwait(false);
        if (pending.Count == 0)
        {
            // The default outcome has Sent 0, which ends the push loop in SyncAsync.
            return default;
        }

        List<SyncPushOperation> operations = new(pending.Count);
        Dictionary<Guid, PendingOperation> byOperationId = new(pending.Count);

        foreach (PendingOperation queued in pending)
        {
            PendingOperation operation = await CurrentAsync(vaultId, queued, cancellationToken).ConfigureAwait(false);
            operations.Add(new SyncPushOperation(operation.OperationId, operation.EntityType, operation.EntityId, operation.Operation, operation.ExpectedVersion, operation.Payload, operation.Fields));
            byOperationId[operation.OperationId] = operation;
            // Each row is marked dispatched before the push goes out, one by one; if SyncPushAsync
            // throws, the rows already marked stay marked.
            await outbox.MarkDispatchedAsync(operation.Sequence, cancellationToken).ConfigureAwait(false);
        }

        SyncPushResponse response = await api.SyncPushAsync(vaultId, new SyncPushRequest(operations), cancellationToken).ConfigureAwait(false);

        int conflicted = 0;
        foreach (SyncPushResult result in response.Results)
        {
            // Results for operation ids not in this batch are ignored.
            if (!byOperationId.TryGetValue(result.OperationId, out PendingOperation? operation))
            {
                continue;
            }

            // Attempts is raised on the copy handed on, so the limit check in ResolveAsync counts
            // this push too.
            if (await HandleAsync(vaultId, operation with { Attempts = operation.Attempts + 1 }, result, report, cancellationToken).ConfigureAwait(false))
            {
                conflicted++;
            }
        }

        // A batch is full when its rows ran out rather than the work: the rest of the outbox is
        // still waiting, and only another drain reaches it.
        return new DrainOutcome(pending.Count, conflicted, BatchWasFull: pending.Count == options.MaxOperationsPerPush);
    }

    // A queued change may have been sealed under a key generation this machine has since
    // replaced. It is re-sealed with the current key and the outbox row is revised, and the revised
    // row (its new operation id and payload) is what is pushed; if re-sealing is refused, the
    // operation is pushed as it was queued.
    private async Task<PendingOperation> CurrentAsync(Guid vaultId, PendingOperation operation, CancellationToken cancellationToken)
    {
        EncryptedPayload? payload = operation.Payload;

        // No payload, no local key, or a payload already at or past the current generation: the
        // payload is sent as queued.
        if (payload is null
            || !keyring.TryGet(vaultId, out _, out uint keyGeneration)
            || payload.KeyGeneration >= keyGeneration)
        {
            return operation;
        }

        // Both versions are set to the one this push will produce.
        int version = SyncVersions.NextVersion(operation.ExpectedVersion);
        EncryptedPayload? resealed = PayloadReseal.TryReseal(keyring, vaultId, operation.EntityType, operation.EntityId, payload, openAtVersion: version, sealAtVersion: version);
        if (resealed is null)
        {
            return operation;
        }

        // Revising the row means a later drain does not re-seal the same payload again.
        PendingOperation? revised = await outbox.ReviseAsync(operation, operation.Operation, operation.ExpectedVersion, resealed, operation.Fields, operation.Ancestor, cancellationToken).ConfigureAwait(false);

        return revised ?? operation;
    }

    private static bool DeletesSomethingNeverCreated(PendingOperation operation)
    {
        return operation is not null
            && operation.Operation == SyncOperation.Delete
            && operation.ExpectedVersion is null;
    }

    // Returns true when the operation ran into a conflict and must be pushed again.
    private async Task<bool> HandleAsync(Guid vaultId, PendingOperation operation, SyncPushResult result, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        switch (result.Status)
        {
            // A duplicate means the server already applied this operation id, so it completes like
            // an accepted one.
            case SyncOperationStatus.Applied:
            case SyncOperationStatus.Duplicate:
                await AcceptAsync(vaultId, operation, result, cancellationToken).ConfigureAwait(false);
                report.Pushed++;
                if (IsLog(operation.EntityType))
                {
                    report.PushedLogEntries++;
                }

                return false;

            case SyncOperationStatus.Conflict:
                return await ResolveAsync(vaultId, operation, result, report, cancellationToken).ConfigureAwait(false);

            case SyncOperationStatus.Forbidden:
                await RejectAsync(vaultId, operation, "You no longer have permission to change this item.", report, cancellationToken).ConfigureAwait(false);
                return false;

            case SyncOperationStatus.Invalid:
            {
                // A *delete* that the server refuses because it never knew the item is not a conflict to
                // surface: there is nothing to delete, which is exactly the outcome the user asked for.
                // Complete it rather than parking it — without this the item would be pushed (and refused,
                // and recorded) on every sync forever.
                if (DeletesSomethingNeverCreated(operation))
                {
                    await outbox.CompleteAsync(operation, cancellationToken).ConfigureAwait(false);
                    return false;
                }

                await RejectAsync(vaultId, operation, result.Detail ?? "The server rejected this change as invalid.", report, cancellationToken).ConfigureAwait(false);
                return false;
            }

            // An unknown status is recorded as a failure. It is neither parked nor counted as
            // pushed.
            default:
                await outbox.RecordFailureAsync(operation.Sequence, $"Unexpected push status {result.Status}.", cancellationToken).ConfigureAwait(false);
                return false;
        }
    }

    private async Task AcceptAsync(Guid vaultId, PendingOperation operation, SyncPushResult result, CancellationToken cancellationToken)
    {
        // The accepted payload is cached only when the server's version is the one this push
        // produced (or the push was a delete); otherwise the next pull caches the server's copy.
        int expected = SyncVersions.NextVersion(operation.ExpectedVersion);
        // When the server reports no version, the expected one is assumed, so the payload is still
        // cached.
        int version = result.Version ?? expected;
        bool isDelete = operation.Operation == SyncOperation.Delete;
        bool canMirror = isDelete || version == expected;

        if (canMirror)
        {
            await items.SaveAsync(new StoredItem(
                VaultId: vaultId,
                EntityType: operation.EntityType,
                EntityId: operation.EntityId,
                Version: version,
                ChangeSequence: result.ChangeSequence ?? 0,
                Payload: isDelete ? null : operation.Payload,
                Fields: isDelete ? null : operation.Fields,
                IsDeleted: isDelete,
                UpdatedAt: clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
        }

        // False means the outbox row changed while this push was in flight, and the rebase below
        // is considered.
        if (await outbox.CompleteAsync(operation, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // The outbox row changed while this push was in flight: what is still queued is rebased
        // onto the version the server just accepted.
        if (canMirror && !isDelete)
        {
            await RebaseOntoAcceptedAsync(vaultId, operation, version, cancellationToken).ConfigureAwait(false);
        }
    }

    // Re-queues the operation still waiting for this item against the accepted version, with
    // the accepted payload and fields as its ancestor.
    private async Task RebaseOntoAcceptedAsync(Guid vaultId, PendingOperation accepted, int version, CancellationToken cancellationToken)
    {
        PendingOperation? queued = await outbox.FindAsync(vaultId, accepted.EntityType, accepted.EntityId, cancellationToken).ConfigureAwait(false);
        // The queued row is rebased only while it still expects the same version the accepted push
        // did; a row already moved on is left alone, and without an accepted payload there is no
        // ancestor to record.
        if (queued is null || queued.ExpectedVersion != accepted.ExpectedVersion || accepted.Payload is null)
        {
            return;
        }

        // The queued payload is re-sealed for the version it will now be pushed against.
        EncryptedPayload? resealed = null;
        EncryptedPayload? queuedPayload = queued.Payload;
        if (queuedPayload is not null)
        {
            // openAtVersion keeps the version the queued row was first sealed for; sealAtVersion
            // is the one past the version just accepted, which is what the queued push would
            // produce now.
            resealed = PayloadReseal.TryReseal(
                keyring,
                vaultId,
                queued.EntityType,
                queued.EntityId,
                queuedPayload,
                openAtVersion: SyncVersions.NextVersion(queued.ExpectedVersion),
                sealAtVersion: SyncVersions.NextVersion(version));

            if (resealed is null)
            {
                // If re-sealing is refused, the queued row is left exactly as it was rather than
                // rebased with a payload sealed for the wrong version.
                return;
            }
        }

        // A queued row with no payload is revised with a null payload.
        await outbox.ReviseAsync(
            revising: queued,
            operation: queued.Operation,
            expectedVersion: version,
            payload: resealed,
            fields: queued.Fields,
            ancestor: new StoredAncestor(version, accepted.Payload, accepted.Fields),
            cancellationToken).ConfigureAwait(false);
    }

    // Returns true when the operation must be pushed again.
    private async Task<bool> ResolveAsync(
        Guid vaultId,
        PendingOperation operation,
        SyncPushResult result,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        // Attempts already includes this push. Once it reaches the limit, the operation is parked
        // instead of being reconciled again.
        if (operation.Attempts >= options.MaxAttemptsBeforeParking)
        {
            await RejectAsync(vaultId, operation, $"Could not be reconciled after {operation.Attempts} attempts.", report, cancellationToken).ConfigureAwait(false);
            return false;
        }

        if (!reconcilers.TryGetValue(operation.EntityType, out IItemReconciler? reconciler))
        {
            await RejectAsync(vaultId, operation, $"This version of CalraVo cannot reconcile items of type {operation.EntityType}.", report, cancellationToken).ConfigureAwait(false);
            return false;
        }

        // With the server's copy in hand the operation is reconciled against it; without one the
        // item no longer exists there and is offered again as a create.
        if (result.ServerEntity is not null)
        {
            // The server copy is cached before the reconciler works from it.
            await ItemMirror.WriteAsync(items, vaultId, result.ServerEntity, cancellationToken).ConfigureAwait(false);
            await reconciler.ReconcileAsync(vaultId, result.ServerEntity, operation, report, cancellationToken).ConfigureAwait(false);
            return true;
        }

        return await RetryAsCreateAsync(vaultId, reconciler, operation, report, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> RetryAsCreateAsync(
        Guid vaultId,
        IItemReconciler reconciler,
        PendingOperation operation,
        SyncReportBuilder report,
        CancellationToken cancellationToken)
    {
        // A delete of something the server no longer has is already done.
        if (operation.Operation == SyncOperation.Delete)
        {
            await outbox.CompleteAsync(operation, cancellationToken).ConfigureAwait(false);
            return false;
        }

        string? unrecoverable = await reconciler.ReofferAsCreateAsync(vaultId, operation, cancellationToken).ConfigureAwait(false);
        if (unrecoverable is null)
        {
            // A recreation is reported only for an item that had a version before. A plain create
            // offered again is not a recreation.
            if (operation.ExpectedVersion is not null)
            {
                await conflicts.RecordAsync(vaultId, operation.EntityType, operation.EntityId, ConflictKind.RecreatedAfterCollection, ConflictDetails.Encode("This was deleted elsewhere while this machine had unsaved changes to it, long enough ago that the server no longer remembered the deletion. The changes were kept and the item was put back."), cancellationToken).ConfigureAwait(false);
                report.Recreated++;
            }

            // True sends it back into the drain loop, so the re-offered create goes out in the
            // next round.
            return true;
        }

        await RejectAsync(vaultId, operation, unrecoverable, report, cancellationToken).ConfigureAwait(false);
        return false;
    }

    private async Task RejectAsync(Guid vaultId, PendingOperation operation, string reason, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        // The operation is parked and recorded as a rejected conflict. Each rejection counts once.
        await outbox.ParkAsync(operation, reason, cancellationToken).ConfigureAwait(false);
        await conflicts.RecordAsync(vaultId, operation.EntityType, operation.EntityId, ConflictKind.Rejected, ConflictDetails.Encode(reason), cancellationToken).ConfigureAwait(false);
        report.Parked++;
    }

    private static void CountPulled(IReadOnlyList<SyncChange> changes, SyncReportBuilder report)
    {
        foreach (SyncChange change in changes)
        {
            // Every change is counted, including types this engine does not reconcile.
            report.Pulled++;
            if (IsLog(change.EntityType))
            {
                report.PulledLogEntries++;
            }
        }
    }

    private static bool IsLog(SyncEntityType type)
    {
        return type is SyncEntityType.ConnectionLogEntry or SyncEntityType.ActivityLogEntry;
    }

    // A stored cursor taken with a different set of pulled types starts over from the beginning;
    // a state with no cursor and no sweep under way begins a backfill sweep.
    private async Task<StoredSyncState> ReadStateAsync(Guid vaultId, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        StoredSyncState state = await syncState.ReadAsync(vaultId, cancellationToken).ConfigureAwait(false);
        // Without a cursor the pull starts from the beginning anyway, so only a stored cursor
        // needs checking.
        if (state.Cursor is not null && !string.Equals(state.PulledTypes, PulledTypes, StringComparison.Ordinal))
        {
            return await StartOverAsync(state, report, cancellationToken).ConfigureAwait(false);
        }

        // A fresh state begins a sweep here without saving it. The pull that follows saves it.
        if (state is { Cursor: null, SweepMark: null })
        {
            return await SweepingAsync(state, cancellationToken).ConfigureAwait(false);
        }

        return state;
    }

    // Dropping the cursor means the next pull reads from the start again; the sweep is restarted
    // with it, and both are saved together.
    private async Task<StoredSyncState> StartOverAsync(StoredSyncState state, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        StoredSyncState restarted = await SweepingAsync(state with { Cursor = null }, cancellationToken).ConfigureAwait(false);

        // Saved at once, so the dropped cursor holds even if the pull that follows fails.
        await syncState.SaveAsync(restarted, cancellationToken).ConfigureAwait(false);

        report.ResyncedFromStart = true;
        return restarted;
    }

    // The mark every item seen during the backfill is held against — random, so no item this
    // machine already holds can carry it — together with the highest sequence already cached.
    private async Task<StoredSyncState> SweepingAsync(StoredSyncState state, CancellationToken cancellationToken)
    {
        return state with
        {
            SweepMark = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8)),
            SweepSeenUpTo = await items.HighestSequenceAsync(state.VaultId, cancellationToken).ConfigureAwait(false),
        };
    }

    private readonly record struct DrainOutcome(int Sent, int Conflicts, bool BatchWasFull)
    {
        // Another round is worth running when this drain produced conflicts, or when its batch
        // was full and more of the outbox may still be waiting.
        internal bool NeedsAnotherRound => Conflicts > 0 || BatchWasFull;
    }
}
