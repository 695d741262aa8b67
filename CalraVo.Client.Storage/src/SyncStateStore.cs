using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

/// <summary>
/// Reads and writes the one per-vault sync cursor row.
/// </summary>
public sealed class SyncStateStore
{
	private readonly IDbContextFactory<ClientCacheContext> _contexts;

	/// <summary>
	/// Creates the store.
	/// </summary>
	/// <param name="contexts">The client cache context factory.</param>
	public SyncStateStore(IDbContextFactory<ClientCacheContext> contexts)
	{
		_contexts = contexts;
	}

	/// <summary>
	/// Reads the cursor state, or a zero cursor when the vault has never been synced.
	/// </summary>
	/// <param name="vaultId">The vault identifier.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The stored state.</returns>
	public async Task<StoredSyncState> ReadAsync(Guid vaultId, CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		// SingleOrDefault throws if two rows share a vault id, so the one-row-per-vault rule is
		// enforced here at read time too.
		SyncStateRow? row = await context.Set<SyncStateRow>()
			.AsNoTracking()
			.SingleOrDefaultAsync(r => r.VaultId == vaultId, cancellationToken)
			.ConfigureAwait(false);
		// With no row yet, the zero state has no cursor and key generation 0, so the next pull
		// starts from genesis rather than failing.
		return row is null
			? new StoredSyncState(vaultId, null, 0, null, null, 0, null, null, 0)
			: new StoredSyncState(row.VaultId, row.Cursor, row.KeyGeneration, row.LastPulledAtUtc, row.LastPushedAtUtc, row.ServerTimeSkewMs, row.PulledTypes, row.SweepMark, row.SweepSeenUpTo);
	}

	/// <summary>
	/// Inserts or replaces the cursor state.
	/// </summary>
	/// <param name="state">The state to persist.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task SaveAsync(StoredSyncState state, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(state);
		await using ClientCacheContext context = _contexts.CreateDbContext();
		// Tracked, unlike the read, so the property writes below become an UPDATE when the row
		// already exists.
		SyncStateRow? row = await context.Set<SyncStateRow>()
			.SingleOrDefaultAsync(r => r.VaultId == state.VaultId, cancellationToken)
			.ConfigureAwait(false);
		if (row is null)
		{
			row = new SyncStateRow { VaultId = state.VaultId };
			context.Add(row);
		}

		// Every field is overwritten, including nulls, so a caller must pass the full state it
		// wants kept, not a partial update.
		row.Cursor = state.Cursor;
		row.KeyGeneration = state.KeyGeneration;
		row.LastPulledAtUtc = state.LastPulledAt;
		row.LastPushedAtUtc = state.LastPushedAt;
		row.ServerTimeSkewMs = state.ServerTimeSkewMs;
		row.PulledTypes = state.PulledTypes;
		row.SweepMark = state.SweepMark;
		row.SweepSeenUpTo = state.SweepSeenUpTo;

		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Discards the cursor and every cached protected item for a vault (new device-key generation).
	/// </summary>
	/// <remarks>
	/// Every stored item is re-encrypted under the new device key, so a cursor built up against the
	/// old one is worthless and the cache is rebuilt from a genesis pull.
	/// </remarks>
	/// <param name="vaultId">The vault identifier.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task ResetAsync(Guid vaultId, CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		// ExecuteDeleteAsync runs straight against the database, outside any change tracking or
		// SaveChanges call, so the two deletes are separate statements; if the second fails the
		// cursor is already gone and the next pull starts from genesis anyway.
		await context.Set<SyncStateRow>().Where(r => r.VaultId == vaultId)
			.ExecuteDeleteAsync(cancellationToken)
			.ConfigureAwait(false);
		// Cached items are dropped together with the cursor, since items kept without a cursor
		// would be mixed with a genesis pull under the new key.
		await context.Set<CachedItemRow>().Where(r => r.VaultId == vaultId)
			.ExecuteDeleteAsync(cancellationToken)
			.ConfigureAwait(false);
	}
}
