using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CalraVo.Client.Domain;

/// <summary>
/// An immutable list of path selectors, in the order they were supplied, without repeats.
/// </summary>
/// <remarks>
/// <para>
/// It preserves the supplier order and removes repeated selectors by ordinal comparison.
/// </para>
/// <para>
/// It is <b>closed over the content it was built from</b>: no member mutates it, <see cref="Create(IEnumerable{string})"/>
/// is the only way in, and it copies its input. That is what lets it hold itself out as immutable rather than merely
/// being flagged — the difference between telling a caller they must not change a value and being unable to.
/// </para>
/// </remarks>
public sealed class PinnedPathList : IReadOnlyList<string>, IEquatable<PinnedPathList>
{
    /// <summary>The list with no paths.</summary>
    public static PinnedPathList Empty { get; } = new(Array.Empty<string>());

    /// <summary>
    /// Never exposed for writing; AsSpan hands out a read-only span over it, and Canonicalise
    /// always passes in a fresh copy.
    /// </summary>
    private readonly string[] paths;
    /// <summary>
    /// Computed once at construction, which is sound because the array never changes afterwards.
    /// </summary>
    private readonly int hash;

    private PinnedPathList(string[] paths)
    {
        this.paths = paths;
        hash = ComputeHash(paths);
    }

    /// <summary>Builds the list from <paramref name="paths"/>.</summary>
    /// <remarks>
    /// The caller's ordering is preserved; duplicate paths are removed by ordinal string comparison before the immutable
    /// snapshot is ever handed out, so the map derived from it contains each key once.
    /// </remarks>
    public static PinnedPathList Create(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // ToArray copies, so the in-place compaction in Canonicalise never touches the caller's
        // collection.
        return Canonicalise(paths.ToArray());
    }

    /// <inheritdoc cref="Create(IEnumerable{string})"/>
    public static PinnedPathList Create(ReadOnlySpan<string> paths) => Canonicalise(paths.ToArray());

    /// <inheritdoc/>
    public int Count => paths.Length;

    /// <inheritdoc/>
    public string this[int index] => paths[index];

    /// <summary>Whether <paramref name="path"/> is one of the listed paths, by ordinal comparison.</summary>
    public bool Contains(string path) => Array.IndexOf(paths, path) >= 0;

    /// <summary>The list as an identity map over exactly the listed paths, by ordinal comparison.</summary>
    public IReadOnlyDictionary<string, string> ToPathMap()
    {
        var map = new Dictionary<string, string>(paths.Length, StringComparer.Ordinal);
        foreach (var item in paths)
        {
            // Keys are already unique after canonicalisation, so the indexer never overwrites an
            // entry.
            map[item] = item;
        }

        return map;
    }

    /// <inheritdoc/>
    public bool Equals(PinnedPathList? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The cached hashes reject most unequal lists cheaply; the sequence compare is ordinal and
        // order-sensitive, so the same paths in another order are unequal.
        return other is not null && other.hash == hash && paths.AsSpan().SequenceEqual(other.paths);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as PinnedPathList);

    /// <inheritdoc/>
    public override int GetHashCode() => hash;

    /// <inheritdoc/>
    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)paths).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => paths.GetEnumerator();

    /// <summary>The selectors as a span over the immutable snapshot.</summary>
    /// <remarks>
    /// It is the snapshot itself, not a copy: the type is closed, so nothing reachable from it can mutate it.
    /// </remarks>
    public ReadOnlySpan<string> AsSpan() => paths;

    /// <summary>Whether <paramref name="left"/> and <paramref name="right"/> name the same selectors in the same order.</summary>
    public static bool operator ==(PinnedPathList? left, PinnedPathList? right) =>
        left is null ? right is null : left.Equals(right);

    /// <summary>Whether <paramref name="left"/> and <paramref name="right"/> do not name the same selectors in the same order.</summary>
    public static bool operator !=(PinnedPathList? left, PinnedPathList? right) => !(left == right);

    private static PinnedPathList Canonicalise(string[] paths)
    {
        // Every empty input shares the Empty instance.
        if (paths.Length == 0)
        {
            return Empty;
        }

        var seen = new HashSet<string>(paths.Length, StringComparer.Ordinal);
        var count = 0;
        for (var index = 0; index < paths.Length; index++)
        {
            // Keeps the first occurrence; for example ["a", "b", "a", "c"] compacts to ["a", "b",
            // "c"] with count 3.
            if (seen.Add(paths[index]))
            {
                // Writing back into the same array is sound because count never passes index.
                paths[count++] = paths[index];
            }
        }

        // Trims only when something was dropped; otherwise the copy is kept as it is.
        return new PinnedPathList(count == paths.Length ? paths : paths[..count]);
    }

    private static int ComputeHash(string[] paths)
    {
        var hash = new HashCode();
        hash.Add(paths.Length);
        foreach (var item in paths)
        {
            hash.Add(item, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
