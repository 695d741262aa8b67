namespace CalraVo.Contracts;

// ── Sync pull ─────────────────────────────────────────────────────────────
// Wire types for the page-cursor pull. The client sends its last cursor; the
// server returns the next batch of changes plus the next cursor. Empty Changes
// means the client is fully caught up.

/// <summary>
/// Server response to a sync/pull request: the next ordered page of changes,
/// the cursor to send next time, whether more are available without waiting,
/// and the server's wall-clock for skew detection.
/// <para>
/// <see cref="CurrentKeyGeneration"/> is the vault key's current generation.
/// The client compares it with the generation its key ring holds for the vault
/// and reports an advance as a rekey to pick up.</para>
/// </summary>
public sealed record SyncPullResponse(
    IReadOnlyList<SyncChange> Changes,
    string NextCursor,
    bool HasMore,
    DateTimeOffset ServerTime,
    uint CurrentKeyGeneration);
