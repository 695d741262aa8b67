/*
 * Gives callers snippet list, create, update, move and delete by passing each call straight to one
 * generic VaultItemRepository built in the constructor, so every snippet-specific choice comes
 * from SnippetKind.Instance handed to it there.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraVo.Client.Sync;

/// <summary>The local API for encrypted snippets: every CRUD method works offline.</summary>
public sealed class SnippetRepository
{
    /// <summary>
    /// Readonly and set once, so all five methods share the same generic repository.
    /// </summary>
    private readonly VaultItemRepository<SnippetSecret> snippets;

    public SnippetRepository(
        ItemStore items,
        OutboxStore outbox,
        VaultKeyring keyring,
        IActivityLogSink? activity = null)
    {
        // The optional activity sink is forwarded as is, so it stays null when the caller omits
        // it.
        snippets = new VaultItemRepository<SnippetSecret>(
            SnippetKind.Instance, items, outbox, keyring, activity);
    }

    public Task<ItemListing<SnippetSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken) =>
        snippets.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, SnippetSecret snippet, CancellationToken cancellationToken) =>
        snippets.CreateAsync(vaultId, snippet, cancellationToken);

    public Task UpdateAsync(
        Guid vaultId, Guid entityId, SnippetSecret snippet, CancellationToken cancellationToken) =>
        snippets.UpdateAsync(vaultId, entityId, snippet, cancellationToken);

    /// <summary>
    /// Both vault ids and the snippet value go through unchanged; the Guid returned is whatever the
    /// generic repository yields.
    /// </summary>
    public Task<Guid> MoveAsync(
        Guid fromVaultId, Guid toVaultId, Guid entityId, SnippetSecret snippet,
        CancellationToken cancellationToken) =>
        snippets.MoveAsync(fromVaultId, toVaultId, entityId, snippet, cancellationToken);

    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken) =>
        snippets.DeleteAsync(vaultId, entityId, cancellationToken);
}
