/*
 * Exposes a vault's object-store entries by passing list, create, update and delete calls
 * unchanged to a generic repository bound to the object-store item kind. No state is kept here
 * beyond that one inner instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
///     Object stores over the vault item engine, as a thin named wrapper over
///     <see cref="VaultItemRepository{TSecret}" />.
/// </summary>
public sealed class ObjectStoreRepository
{
    private readonly VaultItemRepository<ObjectStoreSecret> stores;

    /// <summary>
    /// When no activity sink is given it stays null and is handed to the inner repository as is.
    /// </summary>
    public ObjectStoreRepository(ItemStore items, OutboxStore outbox, VaultKeyring keyring,
        IActivityLogSink? activity = null)
    {
        stores = new VaultItemRepository<ObjectStoreSecret>(ObjectStoreKind.Instance, items,
            outbox, keyring, activity);
    }

    public Task<ItemListing<ObjectStoreSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => stores.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, ObjectStoreSecret store, CancellationToken cancellationToken)
        => stores.CreateAsync(vaultId, store, cancellationToken);

    /// <summary>
    /// The entity id names the existing entry to replace; no check is made here before the call is
    /// passed on.
    /// </summary>
    public Task UpdateAsync(Guid vaultId, Guid entityId, ObjectStoreSecret store,
        CancellationToken cancellationToken)
        => stores.UpdateAsync(vaultId, entityId, store, cancellationToken);

    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => stores.DeleteAsync(vaultId, entityId, cancellationToken);
}
