using CalraVo.Contracts;
using Microsoft.EntityFrameworkCore;
using CacheEntityType = CalraVo.Contracts.SyncEntityType;

namespace CalraVo.Client.Storage;

// The Local Cache's Item surface. An Item is one encrypted entity the server holds, whatever
// its type, stored with its version, its change sequence, its envelope and its plaintext
// fields sealed at rest.
public sealed class ItemStore
{
    private readonly IDbContextFactory<ClientCacheContext> contexts;
    private readonly LocalCacheProtector protector;

    public ItemStore(IDbContextFactory<ClientCacheContext> contexts, LocalCacheProtector protector)
    {
        this.contexts = contexts;
        this.protector = protector;
    }

    public async Task<StoredItem?> FindAsync(
        Guid vaultId, CacheEntityType entityType, Guid entityId, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        CachedItemRow? row = await context.Set<CachedItemRow>()
            .AsNoTracking()
            .SingleOrDefaultAsync(
                r => r.VaultId == vaultId && r.EntityType == entityType && r.EntityId == entityId,
                cancellationToken)
            .ConfigureAwait(false);
        // An item that is absent returns null instead of throwing. SingleOrDefault would still
        // throw if more than one row matched.
        return row is null ? null : ToStored(row);
    }

    public async Task<IReadOnlyList<StoredItem>> ListAsync(
        Guid vaultId, CacheEntityType entityType, bool includeDeleted, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        IQueryable<CachedItemRow> query = context.Set<CachedItemRow>()
            .AsNoTracking()
            .Where(r => r.VaultId == vaultId && r.EntityType == entityType);
        if (!includeDeleted)
        {
            query = query.Where(r => !r.IsDeleted);
        }
        List<CachedItemRow> rows = await query
            .OrderBy(r => r.ChangeSequence)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return [.. rows.Select(ToStored)];
    }

    public async Task SaveAsync(StoredItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        await using ClientCacheContext context = contexts.CreateDbContext();
        CachedItemRow? existing = await context.Set<CachedItemRow>()
            .SingleOrDefaultAsync(
                r => r.VaultId == item.VaultId && r.EntityType == item.EntityType
                    && r.EntityId == item.EntityId,
                cancellationToken)
            .ConfigureAwait(false);
        if (existing is null)
        {
            existing = new CachedItemRow
            {
                VaultId = item.VaultId,
                EntityType = item.EntityType,
                EntityId = item.EntityId,
            };
            context.Add(existing);
        }
        Apply(existing, item);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    // Stores every item in one unit of work, which is what pull application needs: changes
    // arrive in batches and either land together or not at all.
    public async Task SaveManyAsync(IReadOnlyCollection<StoredItem> items, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            return;
        }

        List<Guid> vaultIds = items.Select(item => item.VaultId).Distinct().ToList();
        List<Guid> entityIds = items.Select(item => item.EntityId).Distinct().ToList();
        await using ClientCacheContext context = contexts.CreateDbContext();
        // Filtering by the vaults in the batch and by the entities in the batch keeps the
        // load proportional to the batch; a cache for a busy vault holds thousands of rows.
        Dictionary<(Guid VaultId, CacheEntityType EntityType, Guid EntityId), CachedItemRow> existing =
            (await context.Set<CachedItemRow>()
                .Where(r => vaultIds.Contains(r.VaultId) && entityIds.Contains(r.EntityId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .ToDictionary(row => (row.VaultId, row.EntityType, row.EntityId));

        foreach (StoredItem item in items)
        {
            if (!existing.TryGetValue((item.VaultId, item.EntityType, item.EntityId), out CachedItemRow? row))
            {
                row = new CachedItemRow
                {
                    VaultId = item.VaultId,
                    EntityType = item.EntityType,
                    EntityId = item.EntityId,
                };
                context.Add(row);
                // The new row is registered in the dictionary so that a duplicate item later in
                // the same batch updates it instead of adding a second row. When duplicates occur,
                // the last one wins.
                existing.Add((item.VaultId, item.EntityType, item.EntityId), row);
            }
            Apply(row, item);
        }
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    // Stamps the rows of a vault that the caller names with a sweep mark. Rows are grouped
    // by type so each update names a type and a set of identifiers; only rows of the named
    // type are stamped, so an identifier of another type that happens to coincide is left
    // alone.
    public async Task MarkSeenAsync(
        Guid vaultId, long mark, IReadOnlyCollection<(CacheEntityType Type, Guid Id)> seen,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(seen);
        if (seen.Count == 0)
        {
            return;
        }
        await using ClientCacheContext context = contexts.CreateDbContext();
        foreach (IGrouping<CacheEntityType, (CacheEntityType Type, Guid Id)> group in
            seen.GroupBy(item => item.Type))
        {
            CacheEntityType type = group.Key;
            // Duplicate identifiers are dropped so the IN list sent to SQLite stays as short as
            // possible. Each type group becomes its own UPDATE, and the groups share no
            // transaction.
            List<Guid> ids = group.Select(item => item.Id).Distinct().ToList();
            await context.Set<CachedItemRow>()
                .Where(row => row.VaultId == vaultId && row.EntityType == type
                    && ids.Contains(row.EntityId))
                .ExecuteUpdateAsync(
                    set => set.SetProperty(row => row.SweepMark, mark),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<long> HighestSequenceAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        long? highest = await context.Set<CachedItemRow>()
            .Where(row => row.VaultId == vaultId)
            .MaxAsync(row => (long?)row.ChangeSequence, cancellationToken)
            .ConfigureAwait(false);
        // An empty vault reports 0, so a caller asking for changes after this value starts from
        // the beginning.
        return highest ?? 0;
    }

    // Deletes the rows of a vault that are marked deleted and were last written before a
    // moment, and reports how many it removed.
    public async Task<int> CollectTombstonesAsync(
        Guid vaultId, DateTimeOffset olderThan, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        return await context.Set<CachedItemRow>()
            .Where(r => r.VaultId == vaultId && r.IsDeleted && r.UpdatedAtUtc < olderThan)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    // Ends a backfill sweep: deletes the vault's rows of the swept types that the sweep did not
    // stamp with its mark. Rows past the sweep's high-water sequence were written after it began
    // and stay.
    public async Task<int> SweepAsync(
        Guid vaultId, IReadOnlyList<CacheEntityType> types, long mark, long seenUpTo,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(types);
        List<CacheEntityType> swept = [.. types];
        await using ClientCacheContext context = contexts.CreateDbContext();
        return await context.Set<CachedItemRow>()
            .Where(r => r.VaultId == vaultId && swept.Contains(r.EntityType)
                && (r.SweepMark == null || r.SweepMark != mark) && r.ChangeSequence <= seenUpTo)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private void Apply(CachedItemRow row, StoredItem item)
    {
        row.Version = item.Version;
        row.ChangeSequence = item.ChangeSequence;
        row.IsDeleted = item.IsDeleted;
        row.UpdatedAtUtc = item.UpdatedAt;
        row.Payload = item.Payload?.Envelope;
        row.WrappedDataKey = item.Payload?.WrappedDataKey;
        row.DataKeyId = item.Payload?.DataKeyId;
        // A row without a payload stores 0 for key generation and AAD version, and null for the
        // envelope, the wrapped key and the key identifier. CacheMapping.ToPayload receives these
        // values back on read.
        row.KeyGeneration = item.Payload?.KeyGeneration ?? 0;
        row.AadVersion = item.Payload?.AadVersion ?? 0;
        // The fields are sealed under the entity type and the entity identifier. OpenFields must
        // bind the same pair, or every read falls back to null fields.
        row.ProtectedFields = item.Fields is null ? null
            : protector.Protect(
                AadResourceTypes.For(item.EntityType), item.EntityId, PlaintextFieldsCodec.Encode(item.Fields));
    }

    private StoredItem ToStored(CachedItemRow row) => new(
        row.VaultId,
        row.EntityType,
        row.EntityId,
        row.Version,
        row.ChangeSequence,
        CacheMapping.ToPayload(
            row.Payload, row.WrappedDataKey, row.DataKeyId, row.KeyGeneration, row.AadVersion),
        OpenFields(row.EntityType, row.EntityId, row.ProtectedFields),
        row.IsDeleted,
        row.UpdatedAtUtc);

    // Opens the plaintext fields of one item. Treating a failed open as "no plaintext" keeps
    // one unreadable envelope from sealing the whole listing.
    private SyncPlaintextFields? OpenFields(CacheEntityType entityType, Guid entityId, byte[]? sealedFields)
    {
        if (sealedFields is null)
        {
            return null;
        }
        byte[]? bytes = protector.TryUnprotect(
            AadResourceTypes.For(entityType), entityId, sealedFields);
        // Both a failed unseal and bytes that do not decode give null. This is the same result as
        // an item stored without fields.
        return bytes is null ? null : PlaintextFieldsCodec.TryDecode(bytes);
    }
}
