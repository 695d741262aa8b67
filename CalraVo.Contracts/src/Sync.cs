namespace CalraVo.Contracts;

/// <summary>One operation in a sync push batch. The client supplies either PlaintextFields (plaintext) or Payload (encrypted).
/// ExpectedVersion is the client's last-known version of the entity.</summary>
public sealed record SyncPushOperation(
    Guid OperationId,
    SyncEntityType EntityType,
    Guid EntityId,
    SyncOperation Operation,
    int? ExpectedVersion,
    EncryptedPayload? Payload,
    SyncPlaintextFields? PlaintextFields
);

public sealed record SyncPushRequest(IReadOnlyList<SyncPushOperation> Operations);

/// <summary>
/// Each result is linked to its operation by OperationId; the other fields are nullable, so which
/// ones are present may differ by Status.
/// </summary>
public sealed record SyncPushResult(
    Guid OperationId,
    SyncOperationStatus Status,
    int? Version,
    long? ChangeSequence,
    SyncChange? ServerEntity,
    string? Detail
);

public sealed record SyncPushResponse(IReadOnlyList<SyncPushResult> Results, string Cursor);

/// <summary>
/// Every field may be null, so cursor, limit and type filter are each optional.
/// </summary>
public sealed record SyncPullRequest(string? Cursor, int? Limit, IReadOnlyList<SyncEntityType>? EntityTypes);

/// <summary>
/// Payload and PlaintextFields mirror the encrypted and plaintext forms of a push operation.
/// </summary>
public sealed record SyncChange(
    SyncEntityType EntityType,
    Guid EntityId,
    SyncOperation Operation,
    int Version,
    long ChangeSequence,
    EncryptedPayload? Payload,
    SyncPlaintextFields? PlaintextFields,
    DateTimeOffset UpdatedAt
);
