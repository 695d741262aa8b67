/*
 * Gives callers SSH key list, create, update, move and delete by forwarding each call unchanged to
 * one generic VaultItemRepository, with SshKeyKind.Instance supplying the SSH-key-specific
 * choices.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraVo.Client.Sync;

/// <summary>The local API for encrypted SSH keys: every method works offline.</summary>
public sealed class SshKeyRepository
{
    /// <summary>
    /// The only state, set once in the constructor and shared by every method.
    /// </summary>
    private readonly VaultItemRepository<SshKeySecret> keys;

    public SshKeyRepository(
        ItemStore items,
        OutboxStore outbox,
        VaultKeyring keyring,
        IActivityLogSink? activity = null)
    {
        // Stores, keyring and the optional activity sink pass through as given; a missing sink
        // stays null.
        keys = new VaultItemRepository<SshKeySecret>(
            SshKeyKind.Instance, items, outbox, keyring, activity);
    }

    public Task<ItemListing<SshKeySecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken) =>
        keys.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, SshKeySecret key, CancellationToken cancellationToken) =>
        keys.CreateAsync(vaultId, key, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, SshKeySecret key, CancellationToken cancellationToken) =>
        keys.UpdateAsync(vaultId, entityId, key, cancellationToken);

    /// <summary>
    /// The key value travels with both vault ids, and the returned Guid comes straight from the
    /// generic repository.
    /// </summary>
    public Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, SshKeySecret key,
        CancellationToken cancellationToken) =>
        keys.MoveAsync(fromVaultId, toVaultId, entityId, key, cancellationToken);

    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken) =>
        keys.DeleteAsync(vaultId, entityId, cancellationToken);
}
