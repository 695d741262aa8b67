/*
 * Merges two edited copies against their common ancestor: a change made on one side only wins, and
 * when both sides changed differently the remote edit wins. Map applies the same rule to each key,
 * treating an absent key as a state of its own so that removals merge like values, and records
 * each conflict it settles.
 */
namespace CalraVo.Client.Domain;

public static class ThreeWayMerge
{
    /// <summary>
    /// Example: ancestor 1, local 1, remote 2 gives TookRemote with 2; ancestor 1, local 3, remote
    /// 2 gives Conflicted with 2, and 3 is reported as overwritten.
    /// </summary>
    public static FieldMerge<T> Scalar<T>(T ancestor, T local, T remote, IEqualityComparer<T>? comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;

        // Agreement is tested first, so identical edits on both sides never count as a conflict.
        if (comparer.Equals(local, remote))
            return new FieldMerge<T>(local, MergeDecision.Agreed);

        if (comparer.Equals(local, ancestor))
            return new FieldMerge<T>(remote, MergeDecision.TookRemote);

        if (comparer.Equals(remote, ancestor))
            return new FieldMerge<T>(local, MergeDecision.TookLocal);

        return new FieldMerge<T>(remote, MergeDecision.Conflicted, OverwrittenValue: local);
    }

    public static MapMerge<TKey, TValue> Map<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue> ancestor,
        IReadOnlyDictionary<TKey, TValue> local,
        IReadOnlyDictionary<TKey, TValue> remote,
        IEqualityComparer<TKey> keyComparer,
        IEqualityComparer<TValue>? valueComparer = null)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(keyComparer);
        valueComparer ??= EqualityComparer<TValue>.Default;

        var merged = new Dictionary<TKey, TValue>(keyComparer);
        var conflicts = new List<MapConflict<TKey, TValue>>();

        foreach (var key in UnionOfKeys(ancestor, local, remote, keyComparer))
        {
            var ancestorSlot = Slot.For(ancestor, key);
            var localSlot = Slot.For(local, key);
            var remoteSlot = Slot.For(remote, key);

            var resolved = ResolveKey(key, ancestorSlot, localSlot, remoteSlot, valueComparer, conflicts);
            // An absent result means the key was removed, so it is left out of the merged map.
            if (resolved.Present)
                merged[key] = resolved.Value!;
        }

        return new MapMerge<TKey, TValue>(merged, conflicts);
    }

    private static Slot<TValue> ResolveKey<TKey, TValue>(
        TKey key,
        in Slot<TValue> ancestor,
        in Slot<TValue> local,
        in Slot<TValue> remote,
        IEqualityComparer<TValue> valueComparer,
        List<MapConflict<TKey, TValue>> conflicts)
    {
        // Matches treats two absences as equal, so a key removed on both sides stays removed
        // without a conflict.
        if (local.Matches(remote, valueComparer))
            return local;

        if (local.Matches(ancestor, valueComparer))
            return remote;

        if (remote.Matches(ancestor, valueComparer))
            return local;

        // On conflict remote wins unless remote removed the key; local must then be present, since
        // two absences would have matched above, so a value beats a removal.
        var kept = remote.Present ? remote : local;
        var discardedSide = remote.Present ? MergeSide.Local : MergeSide.Remote;
        var discarded = remote.Present ? local : remote;
        conflicts.Add(new MapConflict<TKey, TValue>(
            key,
            kept.Value!,
            discardedSide,
            discarded.Present ? discarded.Value! : default!,
            DiscardedWasRemoval: !discarded.Present));
        return kept;
    }

    private static IEnumerable<TKey> UnionOfKeys<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue> ancestor,
        IReadOnlyDictionary<TKey, TValue> local,
        IReadOnlyDictionary<TKey, TValue> remote,
        IEqualityComparer<TKey> keyComparer)
    {
        var seen = new HashSet<TKey>(keyComparer);

        // Keys come out in first-seen order, ancestor then local then remote, which fixes the
        // order of the conflict list.
        foreach (var key in ancestor.Keys.Concat(local.Keys).Concat(remote.Keys))
        {
            if (seen.Add(key))
                yield return key;
        }
    }

    /// <summary>
    /// Keeps whether the key existed apart from its value, so a stored default is not mistaken for
    /// absence.
    /// </summary>
    private readonly record struct Slot<TValue>(bool Present, TValue? Value)
    {
        internal bool Matches(in Slot<TValue> other, IEqualityComparer<TValue> comparer) =>
            Present == other.Present && (!Present || comparer.Equals(Value!, other.Value!));
    }

    private static class Slot
    {
        internal static Slot<TValue> For<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> source, TKey key) =>
            source.TryGetValue(key, out var value) ? new Slot<TValue>(true, value) : new Slot<TValue>(false, default);
    }
}
