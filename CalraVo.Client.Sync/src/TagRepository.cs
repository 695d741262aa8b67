/*
 * Exposes listing, creating, updating and deleting of tags by handing each call to one
 * VaultItemRepository of TagSecret, which looks up keys, seals envelopes and queues changes.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>Reads and changes a vault's tags.</summary>
public sealed class TagRepository
{
    private readonly VaultItemRepository<TagSecret> tags;

    public TagRepository(
        ItemStore items, OutboxStore outbox, VaultKeyring keyring, IActivityLogSink? activity = null)
    {
        // Audit records are written only when an activity sink is given and TagKind marks tags as
        // audited.
        tags = new VaultItemRepository<TagSecret>(
            TagKind.Instance, items, outbox, keyring, activity);
    }

    public Task<ItemListing<TagSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => tags.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, TagSecret tag, CancellationToken cancellationToken)
        => tags.CreateAsync(vaultId, tag, cancellationToken);

    public Task UpdateAsync(Guid vaultId, Guid entityId, TagSecret tag, CancellationToken cancellationToken)
        => tags.UpdateAsync(vaultId, entityId, tag, cancellationToken);

    /// <summary>
    /// A tag created here and never sent is dropped from the outbox rather than queued for
    /// deletion.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => tags.DeleteAsync(vaultId, entityId, cancellationToken);
}
