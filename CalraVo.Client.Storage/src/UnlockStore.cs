using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

/// <summary>
/// The local device profile's keys and KDF parameters.
/// </summary>
/// <remarks>
/// This is what lets an already-built client unlock offline once a passphrase has enrolled this device.
/// </remarks>
public sealed class UnlockStore(IDbContextFactory<ClientCacheContext> contexts, TimeProvider clock)
{
	private readonly IDbContextFactory<ClientCacheContext> _contexts = contexts;
	private readonly TimeProvider _clock = clock;

	/// <summary>
	/// Reads the stored unlock material, or returns null when this device has never unlocked before.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The stored materials, or null.</returns>
	public async Task<StoredUnlockMaterial?> ReadAsync(CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();

		// The table holds at most one profile; SingleOrDefault throws if more than one row exists.
		UnlockMaterialRow? row = await context.Set<UnlockMaterialRow>()
			.AsNoTracking()
			.SingleOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		return row is null ? null : ToStored(row);
	}

	/// <summary>
	/// Overwrites the stored unlock material with <paramref name="material"/>.
	/// </summary>
	/// <remarks>
	/// Writes and replaces in-process; an SQLite transaction already makes this atomic, and a race
	/// is not a scenario this client runs.
	/// </remarks>
	/// <param name="material">The material to persist.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task SaveAsync(StoredUnlockMaterial material, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(material);
		await using ClientCacheContext context = _contexts.CreateDbContext();

		// Tracked so that Apply's writes update the existing profile in place.
		UnlockMaterialRow? row = await context.Set<UnlockMaterialRow>()
			.SingleOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);

		if (row is null)
		{
			row = new UnlockMaterialRow();
			context.Add(row);
		}
		else if (row.UserId != material.UserId)
		{
			// Writing a different account over an existing cache would silently destroy that
			// account's stored keys. There is only ever one cached account per cache at a time.
			throw new CacheIdentityMismatchException(
				$"This cache holds user {row.UserId}; refusing to overwrite it with {material.UserId}.");
		}

		// UpdatedAtUtc comes from the injected clock, not from the caller's material, so the
		// stored time is always the time of this write.
		Apply(row, material, _clock.GetUtcNow());
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Attaches the OS-keystore-backed device wrap to an already-enrolled cache.
	/// </summary>
	/// <param name="deviceId">The server-assigned device identifier this wrap belongs to.</param>
	/// <param name="wrap">The device-wrapped private key bytes.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task AttachDeviceAsync(Guid deviceId, byte[] wrap, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(wrap);
		await using ClientCacheContext context = _contexts.CreateDbContext();

		// Attaching needs an enrolled profile, since the device wrap only has meaning next to the
		// user's keys and KDF settings in the same row.
		UnlockMaterialRow? row = await context.Set<UnlockMaterialRow>()
			.SingleOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		if (row is null)
		{
			throw new InvalidOperationException("This cache is not enrolled, so there is no profile to attach a device to.");
		}

		// Device id and wrap are set together so the wrap is never stored against another device's
		// id.
		row.DeviceId = deviceId;
		row.DeviceWrappedPrivateKey = wrap;
		row.UpdatedAtUtc = _clock.GetUtcNow();
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Clears the OS-keystore-backed device wrap, leaving the server session and user keys intact.
	/// </summary>
	/// <remarks>
	/// Part of "forget this client's keyring": the device wrap is local-only, so clearing it is what
	/// revokes much of what a stolen laptop could otherwise take. A no-op when nothing is cached.
	/// </remarks>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task DetachDeviceAsync(CancellationToken cancellationToken)
	{
		await using ClientCacheContext context = _contexts.CreateDbContext();
		UnlockMaterialRow? row = await context.Set<UnlockMaterialRow>()
			.SingleOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		if (row is null)
		{
			return;
		}

		// Only the device fields are cleared; the passphrase-wrapped key and KDF settings stay, so
		// a passphrase unlock still works afterwards.
		row.DeviceId = null;
		row.DeviceWrappedPrivateKey = null;
		row.UpdatedAtUtc = _clock.GetUtcNow();
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Copies <paramref name="material"/> onto <paramref name="row"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A null device wrap is optional: a provider with no OS keystore simply never calls
	/// <c>AttachDeviceAsync</c>, so this must not wipe a previously-stored wrap. The client's view
	/// of the profile is server-authoritative and does not carry this field at all, so writing null
	/// here unconditionally would destroy the only copy of this device's offline-unlock material.
	/// </para>
	/// </remarks>
	private static void Apply(UnlockMaterialRow row, StoredUnlockMaterial material, DateTimeOffset now)
	{
		// The device id is only taken along with a non-null wrap, so a material without a wrap can
		// never reattach the old wrap to a different device id.
		if (material.DeviceWrappedPrivateKey is not null)
		{
			row.DeviceWrappedPrivateKey = material.DeviceWrappedPrivateKey;
			row.DeviceId = material.DeviceId;
		}

		row.ServerUrl = material.ServerUrl;
		row.UserId = material.UserId;
		row.Issuer = material.Issuer;
		row.Subject = material.Subject;
		row.Email = material.Email;
		row.DisplayName = material.DisplayName;
		row.KeyGeneration = material.KeyGeneration;
		row.WrappedPrivateKey = material.WrappedPrivateKey;
		// The KDF settings are stored as separate columns and rebuilt by ToStored; any parameter
		// left out of both would change the derived key and break offline unlock.
		row.KdfAlgorithm = material.KdfParameters.Algorithm;
		row.KdfSalt = material.KdfParameters.Salt;
		row.KdfMemoryKibibytes = material.KdfParameters.MemoryKibibytes;
		row.KdfPasses = material.KdfParameters.Passes;
		row.KdfParallelism = material.KdfParameters.Parallelism;
		row.UpdatedAtUtc = now;
	}

	/// <summary>
	/// Rebuilds the server-side unlock-profile shape from a stored row.
	/// </summary>
	private static StoredUnlockMaterial ToStored(UnlockMaterialRow row)
		=> new(
			row.ServerUrl,
			row.UserId,
			row.Issuer,
			row.Subject,
			row.Email,
			row.DisplayName,
			row.KeyGeneration,
			row.WrappedPrivateKey,
			new Contracts.KdfParameters(row.KdfAlgorithm, row.KdfSalt, row.KdfMemoryKibibytes, row.KdfPasses, row.KdfParallelism),
			row.UpdatedAtUtc,
			row.DeviceWrappedPrivateKey,
			row.DeviceId);
}
