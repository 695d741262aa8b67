using CalraVo.Contracts;
using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

// The Local Cache's Conflict surface. A Conflict records an entity of a vault whose change
// could not be reconciled, with a detail envelope describing it. The detail is sealed at
// rest under the entity type's resource type and the Conflict's identifier. Treating an
// open failure as "no detail" keeps one unopenable envelope from sealing the whole Conflict
// list, which is the same stance ItemStore takes with its plaintext fields.
public sealed class ConflictStore
{
    private readonly IDbContextFactory<ClientCacheContext> contexts;
    private readonly LocalCacheProtector protector;
    private readonly TimeProvider clock;

    public ConflictStore(
        IDbContextFactory<ClientCacheContext> contexts, LocalCacheProtector protector, TimeProvider clock)
    {
        this.contexts = contexts;
        this.protector = protector;
        this.clock = clock;
    }

    public async Task<Guid> RecordAsync(
        Guid vaultId,
        SyncEntityType entityType,
        Guid entityId,
        ConflictKind kind,
        ReadOnlyMemory<byte> detail,
        CancellationToken cancellationToken)
    {
        // An Unspecified kind is refused so that every stored Conflict has a kind a reader can act
        // on.
        if (kind == ConflictKind.Unspecified)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A conflict kind is required.");
        }
        await using ClientCacheContext context = contexts.CreateDbContext();
        // The identifier is chosen before the row is built because it is also bound into the
        // sealed detail. Opening the detail later needs the same identifier, and a version 7 Guid
        // also sorts roughly by creation time.
        Guid id = Guid.CreateVersion7();
        context.Add(new ConflictRow
        {
            Id = id,
            VaultId = vaultId,
            EntityType = entityType,
            EntityId = entityId,
            Kind = kind,
            Detail = SealDetail(entityType, id, detail),
            DetectedAtUtc = clock.GetUtcNow(),
            Acknowledged = false,
        });
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return id;
    }

    public async Task<IReadOnlyList<StoredConflict>> ListAsync(
        Guid vaultId, bool includeAcknowledged, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        IQueryable<ConflictRow> query = context.Set<ConflictRow>()
            .AsNoTracking()
            .Where(row => row.VaultId == vaultId);
        if (!includeAcknowledged)
        {
            query = query.Where(row => !row.Acknowledged);
        }
        List<ConflictRow> rows = await query
            .OrderByDescending(row => row.DetectedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return [.. rows.Select(ToStored)];
    }

    public async Task<bool> AcknowledgeAsync(Guid conflictId, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        // This updates in the database without loading the row. It reports false when no Conflict
        // has the identifier, and true again when the Conflict is already acknowledged.
        int affected = await context.Set<ConflictRow>()
            .Where(row => row.Id == conflictId)
            .ExecuteUpdateAsync(
                row => row.SetProperty(r => r.Acknowledged, true),
                cancellationToken)
            .ConfigureAwait(false);
        return affected > 0;
    }

    public async Task<bool> DiscardAsync(Guid conflictId, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        int affected = await context.Set<ConflictRow>()
            .Where(row => row.Id == conflictId && row.Acknowledged)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        return affected > 0;
    }

    private StoredConflict ToStored(ConflictRow row) => new(
        row.Id,
        row.VaultId,
        row.EntityType,
        row.EntityId,
        row.Kind,
        // Empty when the detail cannot be opened, the same fallback StoredItem.Fields uses.
        protector.TryUnprotect(AadResourceTypes.For(row.EntityType), row.Id, row.Detail) ?? [],
        row.DetectedAtUtc,
        row.Acknowledged);

    private byte[] SealDetail(SyncEntityType entityType, Guid conflictId, ReadOnlyMemory<byte> detail)
        => protector.Protect(AadResourceTypes.For(entityType), conflictId, detail.Span);
}
