using CalraVo.Contracts;
using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

/// <summary>
/// One operation the client has made locally and the server has not yet confirmed, together with
/// the base it was produced against and any payload it carries.
/// </summary>
public sealed record QueuedChange(
    Guid VaultId,
    SyncEntityType EntityType,
    Guid EntityId,
    SyncOperation Operation,
    int? ExpectedVersion,
    EncryptedPayload? Payload,
    SyncPlaintextFields? Fields,
    StoredAncestor? Ancestor);

/// <summary>
/// Persists the outbox, the ordered set of operations awaiting confirmation from the server, and
/// the per-record ancestor each is built on.
/// </summary>
/// <remarks>
/// The outbox holds at most one unconfirmed operation per record; queuing another for the same
/// record replaces it. Plaintext field sets, for both the operation and its ancestor, are sealed
/// through <see cref="LocalCacheProtector"/>.
/// </remarks>
public sealed class OutboxStore
{
    private readonly IDbContextFactory<ClientCacheContext> contexts;
    private readonly LocalCacheProtector protector;
    private readonly TimeProvider clock;

    /// <summary>Wires the store to its context factory, protector and clock.</summary>
    public OutboxStore(IDbContextFactory<ClientCacheContext> contexts, LocalCacheProtector protector, TimeProvider clock)
    {
        this.contexts = contexts;
        this.protector = protector;
        this.clock = clock;
    }

    /// <summary>
    /// Queues a change, replacing any unconfirmed operation already outstanding for the same
    /// record. Replacing restarts the attempts count and clears the parked state, because a
    /// changed intent deserves a fresh attempt; revising an attempt already in flight is
    /// <see cref="ReviseAsync"/>.
    /// </summary>
    public async Task<PendingOperation> QueueAsync(QueuedChange change, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(change);
        Validate(change);

        await using var context = contexts.CreateDbContext();
        var row = await FindRowAsync(context, change.VaultId, change.EntityType, change.EntityId, cancellationToken).ConfigureAwait(false);
        // Keeps at most one row per record: an existing row is reused instead of a second one
        // being added.
        if (row is null)
        {
            row = new OutboxRow
            {
                VaultId = change.VaultId,
                EntityType = change.EntityType,
                EntityId = change.EntityId,
                ExpectedVersion = change.ExpectedVersion,
            };
            // Expected version and ancestor are written only for a new row. Replacing a queued
            // change keeps the expected version and ancestor the first change was queued against.
            SetAncestor(row, change.EntityType, change.EntityId, change.Ancestor);
            context.Add(row);
        }

        // Reusing the row keeps its Sequence, so the record holds its place in send order. The
        // fresh operation id means an acknowledgement or verdict for the replaced operation no
        // longer matches in CompleteAsync or ParkAsync.
        row.OperationId = Guid.CreateVersion7();
        row.Operation = change.Operation;
        row.QueuedAtUtc = clock.GetUtcNow();
        row.Attempts = 0;
        row.LastError = null;
        row.IsParked = false;
        SetPayload(row, change.EntityType, change.EntityId, change.Payload, change.Fields);

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToPending(row);
    }

    /// <summary>
    /// Rewrites an outstanding operation's intended value in place, under a fresh operation id,
    /// cleared error and non-parked state.
    /// </summary>
    /// <remarks>
    /// The operation must still be present at <paramref name="revising"/>'s sequence and id; null is
    /// returned when it has moved on (the op was confirmed or replaced while the user was editing).
    /// <paramref name="ancestor"/> becomes the revised operation's ancestor and
    /// <paramref name="expectedVersion"/> its expected version.
    /// </remarks>
    public async Task<PendingOperation?> ReviseAsync(
        PendingOperation revising,
        SyncOperation operation,
        int? expectedVersion,
        EncryptedPayload? payload,
        SyncPlaintextFields? fields,
        StoredAncestor ancestor,
        CancellationToken cancellationToken)
    {
        await using var context = contexts.CreateDbContext();
        ArgumentNullException.ThrowIfNull(revising);

        // Matching on both sequence and operation id returns null when the row was completed,
        // replaced or revised since the caller read it, instead of overwriting the newer state.
        var row = await context.Set<OutboxRow>()
            .SingleOrDefaultAsync(r => r.Sequence == revising.Sequence && r.OperationId == revising.OperationId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        // Attempts and QueuedAtUtc are left untouched, unlike QueueAsync, which restarts them.
        row.OperationId = Guid.CreateVersion7();
        row.Operation = operation;
        row.ExpectedVersion = expectedVersion;
        row.LastError = null;
        row.IsParked = false;
        SetPayload(row, row.EntityType, row.EntityId, payload, fields);
        SetAncestor(row, row.EntityType, row.EntityId, ancestor);

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToPending(row);
    }

    /// <summary>The next non-parked operations to send for a vault, strictly in the order queued.</summary>
    public async Task<IReadOnlyList<PendingOperation>> TakeAsync(Guid vaultId, int limit, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        await using var context = contexts.CreateDbContext();

        // Parked rows are skipped without blocking later ones, so one rejected record does not
        // hold back the rest of the vault. Sequence order is kept among the rows that remain.
        var rows = await context.Set<OutboxRow>()
            .AsNoTracking()
            .Where(r => r.VaultId == vaultId && !r.IsParked)
            .OrderBy(r => r.Sequence)
            .Take(limit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(ToPending).ToList();
    }

    /// <summary>The pending operation for a record, or null when nothing is waiting on it.</summary>
    public async Task<PendingOperation?> FindAsync(Guid vaultId, SyncEntityType entityType, Guid entityId, CancellationToken cancellationToken)
    {
        await using var context = contexts.CreateDbContext();
        var row = await FindRowAsync(context, vaultId, entityType, entityId, cancellationToken).ConfigureAwait(false);
        return row is null ? null : ToPending(row);
    }

    /// <summary>Every operation queued for a vault, parked or not, strictly in the order queued.</summary>
    public async Task<IReadOnlyList<PendingOperation>> ListAllAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        await using var context = contexts.CreateDbContext();
        var rows = await context.Set<OutboxRow>()
            .AsNoTracking()
            .Where(r => r.VaultId == vaultId)
            .OrderBy(r => r.Sequence)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(ToPending).ToList();
    }

    /// <summary>Every parked operation for a vault, strictly in the order queued.</summary>
    public async Task<IReadOnlyList<PendingOperation>> ListParkedAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        await using var context = contexts.CreateDbContext();
        var rows = await context.Set<OutboxRow>()
            .AsNoTracking()
            .Where(r => r.VaultId == vaultId && r.IsParked)
            .OrderBy(r => r.Sequence)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(ToPending).ToList();
    }

    /// <summary>Records an attempt to send a pending operation.</summary>
    public Task MarkDispatchedAsync(long sequence, CancellationToken cancellationToken)
    {
        // Matches on sequence alone, so the count rises for whichever operation currently occupies
        // that row.
        return UpdateAsync(sequence, null, row => row.Attempts++, cancellationToken);
    }

    /// <summary>
    /// Removes a confirmed operation. The sequence and operation id must both still match: an
    /// acknowledgement for an attempt the user revised a moment ago must not delete the revision.
    /// </summary>
    /// <returns>True when the matching operation was found and removed.</returns>
    public async Task<bool> CompleteAsync(PendingOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        await using var context = contexts.CreateDbContext();

        // Deletes in one statement without loading the row. A count of zero means the operation
        // was already removed, revised or replaced.
        var removed = await context.Set<OutboxRow>()
            .Where(r => r.Sequence == operation.Sequence && r.OperationId == operation.OperationId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        return removed > 0;
    }

    /// <summary>
    /// Parks an operation the server rejected, keyed to the sequence <i>and</i> the
    /// <paramref name="operation"/>'s own id. An attempt the user already revised has a different
    /// operation id, so a verdict fetched against the replaced attempt does not park the fresh one.
    /// </summary>
    public Task ParkAsync(PendingOperation operation, string reason, CancellationToken cancellationToken)
    {
        return UpdateAsync(operation.Sequence, operation.OperationId, row =>
        {
            row.IsParked = true;
            row.LastError = reason;
        }, cancellationToken);
    }

    /// <summary>Records the reason an attempt failed without changing whether it should be retried.</summary>
    public Task RecordFailureAsync(long sequence, string reason, CancellationToken cancellationToken)
    {
        // Matches on sequence alone, like MarkDispatchedAsync. A row that is already gone is
        // ignored.
        return UpdateAsync(sequence, null, row => row.LastError = reason, cancellationToken);
    }

    private static Task<OutboxRow?> FindRowAsync(ClientCacheContext context, Guid vaultId, SyncEntityType entityType, Guid entityId, CancellationToken cancellationToken)
    {
        return context.Set<OutboxRow>()
            .SingleOrDefaultAsync(r => r.VaultId == vaultId && r.EntityType == entityType && r.EntityId == entityId, cancellationToken);
    }

    private static void Validate(QueuedChange change)
    {
        // Only an upsert must carry a payload. For other operations SetPayload stores null
        // envelope and key columns, with 0 for key generation and AAD version.
        if (change.Operation == SyncOperation.Upsert && change.Payload is null)
        {
            throw new ArgumentException("An upsert requires a payload.", nameof(change));
        }

        if (change.Operation == SyncOperation.Unspecified)
        {
            throw new ArgumentException("An operation is required.", nameof(change));
        }

        if (change.EntityId == Guid.Empty)
        {
            throw new ArgumentException("An entity id is required.", nameof(change));
        }
    }

    /// <summary>
    /// A null operationId matches by sequence only. A row that no longer exists is a silent no-op,
    /// not an error.
    /// </summary>
    private async Task UpdateAsync(long sequence, Guid? operationId, Action<OutboxRow> mutate, CancellationToken cancellationToken)
    {
        await using var context = contexts.CreateDbContext();
        var row = await context.Set<OutboxRow>()
            .SingleOrDefaultAsync(r => r.Sequence == sequence && (operationId == null || r.OperationId == operationId), cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return;
        }

        mutate(row);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private void SetPayload(OutboxRow row, SyncEntityType entityType, Guid entityId, EncryptedPayload? payload, SyncPlaintextFields? fields)
    {
        row.Payload = payload?.Envelope;
        row.WrappedDataKey = payload?.WrappedDataKey;
        row.DataKeyId = payload?.DataKeyId;
        // With no payload these are stored as 0 rather than null, unlike the matching ancestor
        // columns.
        row.KeyGeneration = payload?.KeyGeneration ?? 0;
        row.AadVersion = payload?.AadVersion ?? 0;
        row.ProtectedFields = Seal(entityType, entityId, fields);
    }

    private void SetAncestor(OutboxRow row, SyncEntityType entityType, Guid entityId, StoredAncestor? ancestor)
    {
        // A null ancestor clears every ancestor column, including the sealed fields.
        row.AncestorVersion = ancestor?.Version;
        row.AncestorPayload = ancestor?.Payload.Envelope;
        row.AncestorWrappedDataKey = ancestor?.Payload.WrappedDataKey;
        row.AncestorDataKeyId = ancestor?.Payload.DataKeyId;
        row.AncestorKeyGeneration = ancestor?.Payload.KeyGeneration;
        row.AncestorAadVersion = ancestor?.Payload.AadVersion;
        row.AncestorProtectedFields = Seal(entityType, entityId, ancestor?.Fields);
    }

    /// <summary>
    /// Seals field values under the cache key, bound to the resource type and record id they
    /// belong to, or returns null when there are none.
    /// </summary>
    private byte[]? Seal(SyncEntityType entityType, Guid entityId, SyncPlaintextFields? fields)
    {
        if (fields is null)
        {
            return null;
        }

        // The record's entity type and id form the AAD, so these bytes open only for this same
        // record.
        return protector.Protect(AadResourceTypes.For(entityType), entityId, PlaintextFieldsCodec.Encode(fields));
    }

    /// <summary>Opens a sealed field set, or returns null when it cannot be opened for this record.</summary>
    private SyncPlaintextFields? Open(SyncEntityType entityType, Guid entityId, byte[]? sealedFields)
    {
        if (sealedFields is null)
        {
            return null;
        }

        // A value sealed under another key, or moved from another record, fails to open and comes
        // back as null fields rather than an exception.
        var bytes = protector.TryUnprotect(AadResourceTypes.For(entityType), entityId, sealedFields);
        return bytes is null ? null : PlaintextFieldsCodec.TryDecode(bytes);
    }

    private PendingOperation ToPending(OutboxRow row)
    {
        var ancestorPayload = CacheMapping.ToAncestorPayload(row);
        // An ancestor is rebuilt only when both its payload and its version were stored. Its
        // fields can still be null, either because there were none or because they failed to open.
        var ancestor = ancestorPayload is not null && row.AncestorVersion is { } version
            ? new StoredAncestor(version, ancestorPayload, Open(row.EntityType, row.EntityId, row.AncestorProtectedFields))
            : null;
        return new PendingOperation(
            row.Sequence,
            row.OperationId,
            row.VaultId,
            row.EntityType,
            row.EntityId,
            row.Operation,
            row.ExpectedVersion,
            CacheMapping.ToPayload(row.Payload, row.WrappedDataKey, row.DataKeyId, row.KeyGeneration, row.AadVersion),
            Open(row.EntityType, row.EntityId, row.ProtectedFields),
            ancestor,
            row.QueuedAtUtc,
            row.Attempts,
            row.LastError,
            row.IsParked);
    }
}
