namespace CalraVo.Client.Domain;

/// <summary>The outcome of one scalar three-way merge: the kept value, how it was decided, and on a conflict the value
/// that was overwritten.</summary>
public readonly record struct FieldMerge<T>(T Value, MergeDecision Decision, T? OverwrittenValue = default)
{
    public bool IsConflicted => Decision == MergeDecision.Conflicted;

    /// <summary>The value the conflict discarded; default when there was no conflict.</summary>
    public T? Discarded => OverwrittenValue;
}
