namespace CalraVo.Contracts;

// ── Sprint 3.17 sync pull (TEAMS5) ────────────────────────────────────────
// Wire types for the page-cursor pull. The client sends its last cursor; the
// server returns the next batch of changes plus the next cursor. Empty Changes
// means the client is fully caught up.

/// <summary>
/// Server response to a sync/pull request: the next ordered page of changes,
/// the cursor to send next time, whether more are available without waiting,
/// and the server's wall-clock for skew detection.
/// <para>
/// <see cref="CurrentKeyGeneration"/> is the user's
/// <c>wrapped_keys.current_generation</c>. The client compares it with its
/// cached value and treats an advance as a rotation signal (purge orphan locks,
/// re-derive on next access).</para>
/// </summary>
public sealed record SyncPullResponse(
    IReadOnlyList<SyncChange> Changes,
    string NextCursor,
    bool HasMore,
    DateTimeOffset ServerTime,
    uint CurrentKeyGeneration);
