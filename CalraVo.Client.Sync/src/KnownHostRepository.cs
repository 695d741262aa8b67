/*
 * Exposes a vault's known-host entries by passing every list, create, update and delete call
 * unchanged to one generic repository bound to the known-host item kind. That kind instance is the
 * only place known-host specifics enter. No state is kept here beyond the single inner repository
 * built in the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
///     Known hosts over the vault item engine, as a thin named wrapper over
///     <see cref="VaultItemRepository{TSecret}" />.
/// </summary>
public sealed class KnownHostRepository
{
    private readonly VaultItemRepository<KnownHostSecret> knownHosts;

    /// <summary>
    /// The optional activity sink defaults to null and is handed to the inner repository as is,
    /// together with the stores and keyring.
    /// </summary>
    public KnownHostRepository(ItemStore items, OutboxStore outbox, VaultKeyring keyring,
        IActivityLogSink? activity = null)
    {
        knownHosts = new VaultItemRepository<KnownHostSecret>(KnownHostKeyKind.Instance, items, outbox,
            keyring, activity);
    }

    public Task<ItemListing<KnownHostSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => knownHosts.ListAsync(vaultId, cancellationToken);

    /// <summary>
    /// The returned identifier comes from the inner repository; this wrapper assigns none of its
    /// own.
    /// </summary>
    public Task<Guid> CreateAsync(Guid vaultId, KnownHostSecret knownHost,
        CancellationToken cancellationToken)
        => knownHosts.CreateAsync(vaultId, knownHost, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, KnownHostSecret knownHost,
        CancellationToken cancellationToken)
        => knownHosts.UpdateAsync(vaultId, entityId, knownHost, cancellationToken);

    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => knownHosts.DeleteAsync(vaultId, entityId, cancellationToken);
}
