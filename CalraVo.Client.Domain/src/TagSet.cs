using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CalraVo.Client.Domain;

/// <summary>
/// An immutable set of tag ids attached to a host, in the order they were supplied, without repeats.
/// Value-equal, so two hosts carrying the same tags in the same order compare equal.
/// </summary>
public sealed class TagSet : IReadOnlyCollection<Guid>, IEquatable<TagSet>
{
    /// <summary>The set with no tags.</summary>
    public static TagSet Empty { get; } = new(Array.Empty<Guid>());

    private readonly Guid[] ids;
    private readonly int hash;

    private TagSet(Guid[] ids)
    {
        this.ids = ids;
        var hash = new HashCode();
        hash.Add(ids.Length);
        foreach (var id in ids)
        {
            hash.Add(id);
        }

        this.hash = hash.ToHashCode();
    }

    /// <summary>Builds the set from <paramref name="ids"/>, keeping the first occurrence of each id.</summary>
    public static TagSet Create(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var distinct = ids.Distinct().ToArray();
        return distinct.Length == 0 ? Empty : new TagSet(distinct);
    }

    public int Count => ids.Length;

    public bool Contains(Guid id) => Array.IndexOf(ids, id) >= 0;

    /// <summary>The set as an identity map over exactly the listed ids.</summary>
    public IReadOnlyDictionary<Guid, Guid> ToIdMap() => ids.ToDictionary(id => id);

    public bool Equals(TagSet? other) =>
        ReferenceEquals(this, other) || (other is not null && other.hash == hash && ids.AsSpan().SequenceEqual(other.ids));

    public override bool Equals(object? obj) => Equals(obj as TagSet);

    public override int GetHashCode() => hash;

    public IEnumerator<Guid> GetEnumerator() => ((IEnumerable<Guid>)ids).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => ids.GetEnumerator();

    public static bool operator ==(TagSet? left, TagSet? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(TagSet? left, TagSet? right) => !(left == right);
}
