/*
 * Three-way merges for connection-log and activity-log secrets that settle every disagreement in
 * favour of the remote copy. Each Merge returns remote as the merged value; when local differs
 * from remote, it also reports one whole-entry conflict carrying both labels, which callers see
 * through HasConflicts.
 */
using System.Collections.Generic;

namespace CalraVo.Client.Domain;

public sealed record ActivityLogMergeResult(ActivityLogSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

public sealed record ConnectionLogMergeResult(ConnectionLogSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

public static class ConnectionLogSecretMerge
{
    public static ConnectionLogMergeResult Merge(ConnectionLogSecret ancestor, ConnectionLogSecret local, ConnectionLogSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        // Equal copies need no choice, so the result carries an empty conflict list and
        // HasConflicts is false.
        if (local == remote)
        {
            return new ConnectionLogMergeResult(remote, []);
        }

        // Any difference, even in one field, discards the entire local copy instead of combining
        // fields; the conflict is tagged MergeSide.Local with remote and local labels.
        return new ConnectionLogMergeResult(
            remote,
            [new HostFieldConflict("Entry", MergeSide.Local, remote.Label, local.Label, DiscardedWasRemoval: false)]);
    }
}

public static class ActivityLogSecretMerge
{
    public static ActivityLogMergeResult Merge(ActivityLogSecret ancestor, ActivityLogSecret local, ActivityLogSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        if (local == remote)
        {
            return new ActivityLogMergeResult(remote, []);
        }

        return new ActivityLogMergeResult(
            remote,
            [new HostFieldConflict("Entry", MergeSide.Local, remote.Label, local.Label, DiscardedWasRemoval: false)]);
    }
}
