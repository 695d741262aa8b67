using CalraVo.Client.Storage;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Session;

/// <summary>
/// One conflict hydrated for a notification surface: <see cref="Id"/> is the
/// conflict-row id, <see cref="EntityId"/> the conflicting secret/host id.
/// </summary>
public sealed record ConflictNotice(
    Guid Id,
    Guid EntityId,
    ConflictKind Kind,
    string Summary,
    IReadOnlyList<ConflictDetailEntry> Fields,
    DateTimeOffset DetectedAt);
