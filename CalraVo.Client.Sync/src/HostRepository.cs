using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypted host items for one vault, over <see cref="VaultItemRepository{T}"/>.
/// </summary>
/// <remarks>
/// The generic core holds the lifecycle rules that would otherwise be duplicated per item
/// type; this facade gives the call sites a host-typed entry point.
/// </remarks>
public sealed class HostRepository
{
    private readonly VaultItemRepository<HostSecret> hosts;

    public HostRepository(
        ItemStore items, OutboxStore outbox, VaultKeyring keyring, IActivityLogSink? activity = null)
    {
        // The kind instance selects the host handling inside the generic core.
        hosts = new VaultItemRepository<HostSecret>(HostKind.Instance, items, outbox, keyring, activity);
    }

    public Task<ItemListing<HostSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => hosts.ListAsync(vaultId, cancellationToken);

    /// <summary>
    /// Returns the new item's id.
    /// </summary>
    public Task<Guid> CreateAsync(Guid vaultId, HostSecret host, CancellationToken cancellationToken)
        => hosts.CreateAsync(vaultId, host, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, HostSecret host, CancellationToken cancellationToken)
        => hosts.UpdateAsync(vaultId, entityId, host, cancellationToken);

    /// <summary>
    /// Returns the id the host holds in the target vault.
    /// </summary>
    public Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, HostSecret host, CancellationToken cancellationToken)
        => hosts.MoveAsync(fromVaultId, toVaultId, entityId, host, cancellationToken);

    /// <summary>
    /// Deletes go through the same core as the other writes.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => hosts.DeleteAsync(vaultId, entityId, cancellationToken);
}
