using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

/// <summary>
/// Reads and writes the locally cached copy of the vaults the server has told this client about.
/// </summary>
/// <remarks>
/// <para>
/// Holds only wrapped keys and the metadata the unlock UI needs to pick a vault before anything is
/// unlocked. A cached vault row is not authoritative for access; the server session is.
/// </para>
/// </remarks>
public sealed class VaultStore
{
	private readonly IDbContextFactory<ClientCacheContext> _contexts;
	private readonly TimeProvider _clock;

	/// <summary>
	/// Initializes a new instance of the <see cref="VaultStore"/> class.
	/// </summary>
	/// <param name="contexts">The client cache context factory.</param>
	/// <param name="clock">The time provider.</param>
	public VaultStore(IDbContextFactory<ClientCacheContext> contexts, TimeProvider clock)
	{
		_contexts = contexts;
		_clock = clock;
	}

	/// <summary>
	/// Lists every cached vault, personal first, then by name.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The cached vaults.</returns>
	public async Task<IReadOnlyList<StoredVault>> ListAsync(CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		// Descending on IsPersonal puts true first, so the personal vault leads and the rest
		// follow by name.
		List<CachedVaultRow> rows = await context.Set<CachedVaultRow>()
			.AsNoTracking()
			.OrderByDescending(row => row.IsPersonal)
			.ThenBy(row => row.Name)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);

		// All wraps are read in one query and grouped, rather than one query per vault.
		IReadOnlyDictionary<Guid, IReadOnlyList<Contracts.VaultKeyWrap>> wraps = await ReadWrapsAsync(context, cancellationToken).ConfigureAwait(false);
		// A vault with no prior wraps gets an empty list, never null.
		return [.. rows.Select(row => ToStored(row, wraps.GetValueOrDefault(row.VaultId, [])))];
	}

	/// <summary>
	/// Finds one cached vault.
	/// </summary>
	/// <param name="vaultId">The vault identifier.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The cached vault, or null.</returns>
	public async Task<StoredVault?> FindAsync(Guid vaultId, CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		CachedVaultRow? row = await context.Set<CachedVaultRow>()
			.AsNoTracking()
			.SingleOrDefaultAsync(r => r.VaultId == vaultId, cancellationToken)
			.ConfigureAwait(false);
		if (row is null)
		{
			return null;
		}

		List<CachedVaultKeyWrapRow> wraps = await context.Set<CachedVaultKeyWrapRow>()
			.AsNoTracking()
			.Where(w => w.VaultId == vaultId)
			.OrderBy(w => w.KeyGeneration)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		return ToStored(row, [.. wraps.Select(ToWrap)]);
	}

	/// <summary>
	/// Replaces the whole cached vault set with <paramref name="vaults"/>.
	/// </summary>
	/// <param name="vaults">The vaults to cache.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task ReplaceAllAsync(IReadOnlyList<StoredVault> vaults, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(vaults);
		await using ClientCacheContext context = _contexts.CreateDbContext();

		// Tracked rows keyed by vault id; each vault in the input is removed from this map, so
		// what is left at the end is exactly the vaults the server no longer lists.
		Dictionary<Guid, CachedVaultRow> existing = await context.Set<CachedVaultRow>()
			.ToDictionaryAsync(row => row.VaultId, cancellationToken)
			.ConfigureAwait(false);
		DateTimeOffset now = _clock.GetUtcNow();

		foreach (StoredVault vault in vaults)
		{
			// A duplicate vault id in the input misses the map the second time and adds a second
			// row for that id, which SaveChanges is expected to reject.
			if (!existing.Remove(vault.VaultId, out CachedVaultRow? row))
			{
				row = new CachedVaultRow { VaultId = vault.VaultId };
				context.Add(row);
			}

			Apply(row, vault, now);
			// Wraps are rebuilt for each listed vault, so the cached key history always matches
			// the last server answer.
			await ApplyWrapsAsync(context, vault, cancellationToken).ConfigureAwait(false);
		}

		// Anything the server no longer lists is revoked locally as well.
		context.RemoveRange(existing.Values);
		foreach (Guid removedVaultId in existing.Keys)
		{
			await RemoveWrapsAsync(context, removedVaultId, cancellationToken).ConfigureAwait(false);
		}

		// One SaveChanges covers all inserts, updates and removals, so the replace lands as a
		// single unit.
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Inserts or updates one vault from an incremental pull.
	/// </summary>
	/// <param name="vault">The vault to cache.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task UpsertAsync(StoredVault vault, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(vault);
		await using ClientCacheContext context = _contexts.CreateDbContext();

		CachedVaultRow? row = await context.Set<CachedVaultRow>()
			.SingleOrDefaultAsync(r => r.VaultId == vault.VaultId, cancellationToken)
			.ConfigureAwait(false);
		if (row is null)
		{
			row = new CachedVaultRow { VaultId = vault.VaultId };
			context.Add(row);
		}

		Apply(row, vault, _clock.GetUtcNow());
		await ApplyWrapsAsync(context, vault, cancellationToken).ConfigureAwait(false);
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Removes one cached vault, for example after the server reports access revoked.
	/// </summary>
	/// <param name="vaultId">The vault identifier.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task RemoveAsync(Guid vaultId, CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		CachedVaultRow? row = await context.Set<CachedVaultRow>()
			.SingleOrDefaultAsync(r => r.VaultId == vaultId, cancellationToken)
			.ConfigureAwait(false);
		// A missing vault is a no-op and nothing is saved.
		if (row is not null)
		{
			context.Remove(row);
			await RemoveWrapsAsync(context, vaultId, cancellationToken).ConfigureAwait(false);
			await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Returns the vault identifiers this device has asked to be hidden on its own list.
	/// </summary>
	public async Task<IReadOnlyList<Guid>> ListHiddenAsync(CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		return await context.Set<CachedVaultRow>()
			.AsNoTracking()
			.Where(row => row.Hidden)
			.Select(row => row.VaultId)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Marks one cached vault hidden or unhidden on this device, without a server round trip and
	/// without touching any other device. A vault name is encrypted under its vault key, so this is
	/// private to this database by construction.
	/// </summary>
	/// <param name="vaultId">The vault identifier.</param>
	/// <param name="hidden">The new hidden state.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task SetHiddenAsync(Guid vaultId, bool hidden, CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		CachedVaultRow? row = await context.Set<CachedVaultRow>()
			.SingleOrDefaultAsync(r => r.VaultId == vaultId, cancellationToken)
			.ConfigureAwait(false);
		// Only an actual change is saved, so repeating the same value leaves UpdatedAtUtc alone.
		if (row is not null && row.Hidden != hidden)
		{
			row.Hidden = hidden;
			row.UpdatedAtUtc = _clock.GetUtcNow();
			await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Copies server-authoritative state onto a cached row without disturbing <see cref="CachedVaultRow.Hidden"/>,
	/// which is deliberately private to this device and never comes from the server.
	/// </summary>
	private static void Apply(CachedVaultRow row, StoredVault vault, DateTimeOffset now)
	{
		// Hidden is left untouched, so a server refresh never unhides a vault the user hid on this
		// device.
		row.Name = vault.Name;
		row.IsPersonal = vault.IsPersonal;
		row.TeamId = vault.TeamId;
		row.KeyGeneration = vault.KeyGeneration;
		row.Permissions = vault.Permissions;
		row.WrappedVaultKey = vault.WrappedVaultKey;
		row.RekeyRequired = vault.RekeyRequired;
		row.UpdatedAtUtc = now;
	}

	private static async Task ApplyWrapsAsync(ClientCacheContext context, StoredVault vault, CancellationToken cancellationToken)
	{
		// Old wraps are removed before new ones are added; because both are pending in the same
		// context, a wrap at the same key generation is replaced, not duplicated.
		await RemoveWrapsAsync(context, vault.VaultId, cancellationToken).ConfigureAwait(false);
		// A null PriorKeyWraps is treated as empty, so it clears the cached history instead of
		// keeping it.
		foreach (Contracts.VaultKeyWrap wrap in vault.PriorKeyWraps ?? [])
		{
			context.Add(new CachedVaultKeyWrapRow
			{
				VaultId = vault.VaultId,
				KeyGeneration = wrap.KeyGeneration,
				WrappedKey = wrap.WrappedKey,
			});
		}
	}

	private static async Task RemoveWrapsAsync(ClientCacheContext context, Guid vaultId, CancellationToken cancellationToken)
	{
		// Loaded and tracked rather than bulk-deleted, so the removal commits with the caller's
		// SaveChanges and not before it.
		List<CachedVaultKeyWrapRow> stale = await context.Set<CachedVaultKeyWrapRow>()
			.Where(w => w.VaultId == vaultId)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		context.RemoveRange(stale);
	}

	private static async Task<Dictionary<Guid, IReadOnlyList<Contracts.VaultKeyWrap>>> ReadWrapsAsync(ClientCacheContext context, CancellationToken cancellationToken)
	{
		List<CachedVaultKeyWrapRow> rows = await context.Set<CachedVaultKeyWrapRow>()
			.AsNoTracking()
			.OrderBy(row => row.KeyGeneration)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		return rows
			.GroupBy(row => row.VaultId)
			.ToDictionary(group => group.Key, group => (IReadOnlyList<Contracts.VaultKeyWrap>)[.. group.Select(ToWrap)]);
	}

	private static Contracts.VaultKeyWrap ToWrap(CachedVaultKeyWrapRow row)
		=> new(row.KeyGeneration, row.WrappedKey);

	private static StoredVault ToStored(CachedVaultRow row, IReadOnlyList<Contracts.VaultKeyWrap> priorWraps)
		=> new(row.VaultId, row.Name, row.IsPersonal, row.TeamId, row.KeyGeneration, row.Permissions, row.WrappedVaultKey, row.RekeyRequired, priorWraps);
}
