using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypted host-group items for one vault, over <see cref="VaultItemRepository{T}"/>.
/// </summary>
/// <remarks>
/// The generic core holds the lifecycle rules that would otherwise be duplicated per item
/// type; this facade gives the call sites a host-group-typed entry point.
/// </remarks>
public sealed class HostGroupRepository
{
    private readonly VaultItemRepository<HostGroupSecret> groups;

    public HostGroupRepository(
        ItemStore items, OutboxStore outbox, VaultKeyring keyring, IActivityLogSink? activity = null)
    {
        // The kind instance selects the host-group handling inside the generic core.
        groups = new VaultItemRepository<HostGroupSecret>(HostGroupKind.Instance, items, outbox, keyring, activity);
    }

    public Task<ItemListing<HostGroupSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => groups.ListAsync(vaultId, cancellationToken);

    /// <summary>
    /// Returns the new item's id.
    /// </summary>
    public Task<Guid> CreateAsync(Guid vaultId, HostGroupSecret group, CancellationToken cancellationToken)
        => groups.CreateAsync(vaultId, group, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, HostGroupSecret group, CancellationToken cancellationToken)
        => groups.UpdateAsync(vaultId, entityId, group, cancellationToken);

    /// <summary>
    /// Returns the id the group holds in the target vault.
    /// </summary>
    public Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, HostGroupSecret group, CancellationToken cancellationToken)
        => groups.MoveAsync(fromVaultId, toVaultId, entityId, group, cancellationToken);

    /// <summary>
    /// Deletes go through the same core as the other writes.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => groups.DeleteAsync(vaultId, entityId, cancellationToken);
}
