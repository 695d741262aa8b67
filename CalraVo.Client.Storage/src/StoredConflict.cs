using CalraVo.Contracts;

namespace CalraVo.Client.Storage;

/// <summary>
/// A recorded conflict for user review: its own row, never a flag on the
/// record row. <see cref="Detail"/> holds the review detail.
/// </summary>
public sealed record StoredConflict(
    Guid Id,
    Guid VaultId,
    SyncEntityType EntityType,
    Guid EntityId,
    ConflictKind Kind,
    byte[] Detail,
    DateTimeOffset DetectedAt,
    bool Acknowledged = false);
