/*
 * Gives connection-log entries and activity-log entries their own repositories. Each one pairs a
 * single item kind with the generic repository and passes every call through unchanged. The two
 * types have the same shape and differ only in their secret type and kind instance. Neither takes
 * or passes an activity sink.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Sync;

/// <summary>
///     Append-only logs over the vault item engine: named wrappers over
///     <see cref="VaultItemRepository{TSecret}" /> that offer listing, creation and deletion but
///     no update.
/// </summary>
public sealed class ConnectionLogRepository
{
    private readonly VaultItemRepository<ConnectionLogSecret> entries;

    /// <summary>
    /// The activity sink argument is left out of the inner constructor call, unlike the known-host
    /// and object-store wrappers.
    /// </summary>
    public ConnectionLogRepository(ItemStore items, OutboxStore outbox, VaultKeyring keyring)
    {
        entries = new VaultItemRepository<ConnectionLogSecret>(ConnectionLogEntryKind.Instance, items,
            outbox, keyring);
    }

    public Task<ItemListing<ConnectionLogSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => entries.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, ConnectionLogSecret entry,
        CancellationToken cancellationToken)
        => entries.CreateAsync(vaultId, entry, cancellationToken);

    /// <summary>
    /// Deleting is the only way an existing connection-log entry changes through this type.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => entries.DeleteAsync(vaultId, entityId, cancellationToken);
}

/// <summary>
/// Works the same way as the connection-log wrapper, but is bound to the activity-log kind.
/// </summary>
public sealed class ActivityLogRepository
{
    private readonly VaultItemRepository<ActivityLogSecret> entries;

    public ActivityLogRepository(ItemStore items, OutboxStore outbox, VaultKeyring keyring)
    {
        entries = new VaultItemRepository<ActivityLogSecret>(ActivityLogEntryKind.Instance, items,
            outbox, keyring);
    }

    public Task<ItemListing<ActivityLogSecret>> ListAsync(Guid vaultId, CancellationToken cancellationToken)
        => entries.ListAsync(vaultId, cancellationToken);

    public Task<Guid> CreateAsync(Guid vaultId, ActivityLogSecret entry,
        CancellationToken cancellationToken)
        => entries.CreateAsync(vaultId, entry, cancellationToken);

    /// <summary>
    /// Deleting is the only way an existing activity-log entry changes through this type.
    /// </summary>
    public Task DeleteAsync(Guid vaultId, Guid entityId, CancellationToken cancellationToken)
        => entries.DeleteAsync(vaultId, entityId, cancellationToken);
}
