using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
///     Copies sync rows fetched off the wire into the local item store, verbatim: the encrypted
///     payload, the plaintext fields, the version and change sequence, and the update time.
///     Nothing is decrypted and nothing is reinterpreted.
/// </summary>
/// <remarks>
///     Soft-deleted rows are mirrored rather than dropped: the mirror is a reconstruction of what
///     the <em>server</em> holds, tombstones included, not of what this machine still lists.
/// </remarks>
internal static class ItemMirror
{
    /// <summary>
    /// Writes one fetched row as the server holds it, delete included as a tombstone.
    /// </summary>
    internal static Task WriteAsync(ItemStore items, Guid vaultId, SyncChange change,
        CancellationToken cancellationToken)
        => items.SaveAsync(ToStored(vaultId, change), cancellationToken);

    /// <summary>
    /// The list is materialised before saving so the store gets all rows in one call.
    /// </summary>
    internal static Task WriteManyAsync(ItemStore items, Guid vaultId,
        IReadOnlyList<SyncChange> changes, CancellationToken cancellationToken)
        => items.SaveManyAsync(changes.Select(change => ToStored(vaultId, change)).ToList(),
            cancellationToken);

    private static StoredItem ToStored(Guid vaultId, SyncChange change)
        => new(
            vaultId,
            change.EntityType,
            change.EntityId,
            change.Version,
            change.ChangeSequence,
            change.Payload,
            change.PlaintextFields,
            change.Operation == SyncOperation.Delete,
            change.UpdatedAt);
}
