using CalraVo.Client.Domain;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Session;

/// <summary>
/// How much of the logs a vault keeps.
/// </summary>
/// <remarks>
/// <see cref="MaxAge"/> is what bounds <i>accumulation</i>, which the entry cap alone never does: an account that stops
/// opening the app would otherwise keep its last cap's worth of log forever. <see cref="MaxEntries"/> caps how many
/// entries survive regardless of age.
/// </remarks>
public sealed record LogRetention(TimeSpan MaxAge, int MaxEntries)
{
    /// <summary>
    /// Each log keeps at most 5000 entries and none older than 90 days; both limits apply per log,
    /// in the active vault only.
    /// </summary>
    public static LogRetention Default { get; } = new(MaxAge: TimeSpan.FromDays(90), MaxEntries: 5000);
}

/// <summary>What a prune removed, in each vault's two logs.</summary>
public sealed record LogPruneResult(int Connections, int Activity)
{
    /// <summary>True when the prune changed something.</summary>
    public bool RemovedAnything => Connections > 0 || Activity > 0;
}

/// <summary>
/// Keeps the host-facing logs bounded, in the session's active vault.
/// </summary>
/// <remarks>
/// A device only knows the logs of vaults it holds a key to, which makes each device's prune local to what it can read.
/// </remarks>
public static class LogPruner
{
    public static async Task<LogPruneResult> PruneAsync(
        VaultSession session,
        LogRetention retention,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(retention);

        var connections = await session.ConnectionLog.ListAsync(session.ActiveVaultId, cancellationToken).ConfigureAwait(false);
        var activity = await session.ActivityLog.ListAsync(session.ActiveVaultId, cancellationToken).ConfigureAwait(false);

        var cutoff = now - retention.MaxAge;

        var staleConnections = Stale(
            connections.Items, retention, cutoff, entry => entry.Secret.StartedAt);
        var staleActivity = Stale(
            activity.Items, retention, cutoff, entry => entry.Secret.At);

        // Deletes, not a "trim to keep N" write: a delete is an operation and rides the same sync as the append it undoes, so
        // the rest of the account converges on the same set of survivors without anyone being told the rule that chose them.
        foreach (var entryId in staleConnections)
        {
            await session.ConnectionLog.DeleteAsync(session.ActiveVaultId, entryId, cancellationToken).ConfigureAwait(false);
        }

        foreach (var entryId in staleActivity)
        {
            await session.ActivityLog.DeleteAsync(session.ActiveVaultId, entryId, cancellationToken).ConfigureAwait(false);
        }

        // Counts are of the entries chosen and deleted. If a delete throws, the deletes before it
        // stay done and no result is returned.
        return new LogPruneResult(staleConnections.Count, staleActivity.Count);
    }

    // Newest first, then everything past the cap or past the age.
    private static IReadOnlyList<Guid> Stale<TSecret>(
        IReadOnlyList<VaultItem<TSecret>> entries,
        LogRetention retention,
        DateTimeOffset cutoff,
        Func<VaultItem<TSecret>, DateTimeOffset> at)
        where TSecret : class, IVaultSecret
    {
        // Ranking newest first makes the index an entry's age rank, so the cap keeps the newest
        // MaxEntries.
        var newestFirst = entries.OrderByDescending(at).ToArray();

        // Either rule is enough. With the defaults, the 5001st newest entry goes even if it is a
        // day old, and a 91-day-old entry goes even when only ten exist. An entry exactly at the
        // cutoff stays, and a MaxEntries of zero or less removes every entry.
        return newestFirst
            .Where((entry, index) => index >= retention.MaxEntries || at(entry) < cutoff)
            .Select(entry => entry.EntityId)
            .ToArray();
    }
}
