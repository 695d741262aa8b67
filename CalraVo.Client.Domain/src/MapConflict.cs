/*
 * One key a map merge settled: the kept value, plus the discarded side's value or its removal.
 */
namespace CalraVo.Client.Domain;

public readonly record struct MapConflict<TKey, TValue>(
    TKey Key,
    TValue Kept,
    MergeSide DiscardedSide,
    TValue Discarded,
    bool DiscardedWasRemoval);
