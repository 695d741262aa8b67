namespace CalraVo.Client.Domain;

/// <summary>
/// The per-field step the secret merges share: <see cref="ThreeWayMerge.Scalar"/> on one field, recording a
/// <see cref="HostFieldConflict"/> when both sides changed it differently. Remote wins, so the discarded side is local's.
/// </summary>
internal static class SecretFieldMerge
{
    /// <summary>Placeholders written instead of a secret value, so a conflict never carries the secret itself.</summary>
    internal const string RedactedKept = "(kept the server's value)";
    internal const string RedactedDiscarded = "(a different value was discarded)";

    internal static T Field<T>(string name, T ancestor, T local, T remote, List<HostFieldConflict> conflicts,
        Func<T, string> format, IEqualityComparer<T>? comparer = null, bool redact = false)
    {
        var merged = ThreeWayMerge.Scalar(ancestor, local, remote, comparer);
        if (merged.IsConflicted)
        {
            conflicts.Add(new HostFieldConflict(name, MergeSide.Local,
                redact ? RedactedKept : format(merged.Value),
                redact ? RedactedDiscarded : format(merged.Discarded!),
                false));
        }

        return merged.Value;
    }

    internal static string? Text(string name, string? ancestor, string? local, string? remote, List<HostFieldConflict> conflicts, bool redact = false)
        => Field(name, ancestor, local, remote, conflicts, value => value ?? "(none)", StringComparer.Ordinal, redact);
}
