namespace CalraVo.Client.Domain;

/// <summary>
/// The merge to run when a credential came back from the server with changes
/// on both sides -- the override counterpart of
/// <see cref="HostSecretMerge"/>, resolving field by field against the version
/// both copies started from.
/// </summary>
public sealed record CredentialMergeResult(
    CredentialSecret Merged,
    IReadOnlyList<HostFieldConflict> Conflicts)
{
    /// <summary>Whether any field had to be settled by a server override.</summary>
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>
/// Resolves two diverged copies of a credential record field by field, sharing
/// <see cref="ThreeWayMerge"/> with the host merge in
/// <see cref="HostSecretMerge"/>: one logical change merges cleanly, two
/// different changes to the same field are an override conflict and the
/// server's value wins -- with the password redacted from the report.
/// </summary>
public static class CredentialSecretMerge
{
    /// <summary>
    /// Merges two diverged copies of a credential record against the version
    /// both started from, the server's value winning every field conflict.
    /// </summary>
    /// <param name="ancestor">The version both sides started from -- empty
    /// when neither copy remembers one.</param>
    /// <param name="local">The local copy, carrying unpushed edits.</param>
    /// <param name="remote">The copy that came back from the server.</param>
    public static CredentialMergeResult Merge(
        CredentialSecret ancestor, CredentialSecret local, CredentialSecret remote)
    {
        // All three records must be non-null; an empty ancestor still has to be passed as a
        // record, not as null.
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        // Conflicts are added in the order the initializer resolves fields (Label, Password,
        // Username, Notes), so the report always lists them in that order.
        var conflicts = new List<HostFieldConflict>();
        var merged = new CredentialSecret
        {
            Label = Resolve("Label", ancestor.Label, local.Label, remote.Label, conflicts, false),
            Password = Resolve("Password", ancestor.Password, local.Password, remote.Password, conflicts, redact: true),
            Username = Resolve("Username", ancestor.Username, local.Username, remote.Username, conflicts, false),
            Notes = Resolve("Notes", ancestor.Notes, local.Notes, remote.Notes, conflicts, false),
        };

        return new CredentialMergeResult(merged, conflicts);
    }

    /// <summary>
    /// Resolves one field against the ancestor, registering an override
    /// conflict when both sides changed it differently -- the server's value
    /// wins, and when <paramref name="redact"/> is set its actual value stays
    /// out of the report.
    /// </summary>
    static string? Resolve(
        string name,
        string? ancestor,
        string? local,
        string? remote,
        List<HostFieldConflict> conflicts,
        bool redact)
    {
        // Changes are detected with ordinal comparison, so a case-only edit such as "Root" to
        // "root" counts as a change.
        var result = ThreeWayMerge.Scalar(ancestor, local, remote, StringComparer.Ordinal);
        if (result.IsConflicted)
        {
            // With redact set, neither description carries a field value, only fixed placeholders.
            // Otherwise a null value shows as "(none)".
            conflicts.Add(new HostFieldConflict(
                name,
                MergeSide.Local,
                redact ? "(kept the server's value)" : result.Value ?? "(none)",
                redact ? "(a different value was discarded)" : result.Discarded ?? "(none)",
                DiscardedWasRemoval: false));
        }

        // Returned whether or not the field conflicted; a null result stays null in the merged
        // record.
        return result.Value;
    }
}
