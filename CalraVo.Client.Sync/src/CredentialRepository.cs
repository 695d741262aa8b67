using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypted credential items for one vault, over <see cref="VaultItemRepository{T}"/>.
/// </summary>
/// <remarks>
/// The generic core holds the lifecycle rules that would otherwise be duplicated per item
/// type; this facade gives the call sites a credential-typed entry point.
/// </remarks>
public sealed class CredentialRepository
{
    private readonly VaultItemRepository<CredentialSecret> credentials;

    public CredentialRepository(
        ItemStore items, OutboxStore outbox, VaultKeyring keyring, IActivityLogSink? activity = null)
    {
        // The kind instance decides which item type the generic core handles; passing another kind
        // would store credentials under the wrong item type.
        credentials = new VaultItemRepository<CredentialSecret>(CredentialKind.Instance, items, outbox, keyring, activity);
    }

    /// <summary>
    /// Lists the credential items of one vault through the generic core.
    /// </summary>
    public Task<ItemListing<CredentialSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => credentials.ListAsync(vaultId, cancellationToken);

    /// <summary>
    /// Returns the id of the new item, which is bound into its ciphertext.
    /// </summary>
    public Task<Guid> CreateAsync(Guid vaultId, CredentialSecret credential, CancellationToken cancellationToken)
        => credentials.CreateAsync(vaultId, credential, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, CredentialSecret credential, CancellationToken cancellationToken)
        => credentials.UpdateAsync(vaultId, entityId, credential, cancellationToken);

    /// <summary>
    /// Returns a Guid: the id the item holds in the target vault.
    /// </summary>
    public Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, CredentialSecret credential, CancellationToken cancellationToken)
        => credentials.MoveAsync(fromVaultId, toVaultId, entityId, credential, cancellationToken);

    /// <summary>
    /// Deletes go through the same core, which also queues them for sync.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => credentials.DeleteAsync(vaultId, entityId, cancellationToken);
}
