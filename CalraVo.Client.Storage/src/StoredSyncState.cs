namespace CalraVo.Client.Storage;

/// <summary>
/// The sync state of one vault: the pull cursor and the local clock posture.
/// <see cref="Cursor"/> is opaque and kept verbatim as received from the server.
/// </summary>
public sealed record StoredSyncState(
    Guid VaultId,
    string Cursor,
    uint KeyGeneration,
    DateTimeOffset? LastPulledAt = null,
    DateTimeOffset? LastPushedAt = null,
    long ServerTimeSkewMs = 0,
    string? PulledTypes = null,
    long? SweepMark = null,
    long SweepSeenUpTo = 0);
