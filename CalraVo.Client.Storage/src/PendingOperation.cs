using CalraVo.Contracts;

namespace CalraVo.Client.Storage;

/// <summary>
/// One locally-queued mutation, in queue order: the at-rest form of an
/// outbox row. <see cref="Payload"/> is the <see cref="EncryptedPayload"/>
/// that was sealed when the operation was queued.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Fields"/> hold the record's synced plaintext fields.
/// </para>
/// <para>
/// Immutable once queued. Ordering is by <see cref="Sequence"/>.
/// </para>
/// </remarks>
public sealed record PendingOperation(
    long Sequence,
    Guid OperationId,
    Guid VaultId,
    SyncEntityType EntityType,
    Guid EntityId,
    SyncOperation Operation,
    int? ExpectedVersion,
    EncryptedPayload Payload,
    SyncPlaintextFields Fields,

    StoredAncestor Ancestor,
    DateTimeOffset QueuedAt,
    int Attempts = 0,
    string? LastError = null,
    bool IsParked = false);
