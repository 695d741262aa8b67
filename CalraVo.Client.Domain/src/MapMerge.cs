/*
 * Result of a map merge: the merged dictionary and the conflicts resolved along the way.
 */
namespace CalraVo.Client.Domain;

public readonly record struct MapMerge<TKey, TValue>(
    IReadOnlyDictionary<TKey, TValue> Merged,
    IReadOnlyList<MapConflict<TKey, TValue>> Conflicts);
