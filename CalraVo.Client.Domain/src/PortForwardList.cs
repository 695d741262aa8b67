using System;
using System.Collections;
using System.Collections.Generic;

namespace CalraVo.Client.Domain;

/// <summary>
/// An immutable list of a host's port forward rules, deduplicated by rule id.
/// </summary>
public sealed class PortForwardList : IReadOnlyList<PortForwardRule>, IEquatable<PortForwardList>
{
    /// <summary>The port-forward list of a host with none.</summary>
    public static PortForwardList Empty { get; } = new(Array.Empty<PortForwardRule>());

    private readonly PortForwardRule[] rules;
    private readonly int hash;

    private PortForwardList(PortForwardRule[] rules)
    {
        this.rules = rules;
        hash = ComputeHash(rules);
    }

    /// <summary>The list, deduplicated by rule id, with the first occurrence of each kept.</summary>
    public static PortForwardList Create(IEnumerable<PortForwardRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // Kept in input order, which equality and hashing both depend on.
        var unique = new List<PortForwardRule>();
        var seen = new HashSet<Guid>();
        foreach (var rule in rules)
        {
            if (rule is null)
            {
                // Rejected rather than skipped, so a null never reaches the hash or the id map.
                throw new ArgumentException("A forward list cannot contain a null rule.", nameof(rules));
            }

            // First occurrence wins: a later rule with the same id is dropped even when its other
            // fields differ.
            if (seen.Add(rule.Id))
            {
                unique.Add(rule);
            }
        }

        // An empty input yields the shared Empty instance.
        return unique.Count == 0 ? Empty : new PortForwardList(unique.ToArray());
    }

    /// <inheritdoc/>
    public int Count => rules.Length;

    /// <inheritdoc/>
    public PortForwardRule this[int index] => rules[index];

    /// <summary>The list as a lookup keyed by rule <b>id</b>.</summary>
    public IReadOnlyDictionary<Guid, PortForwardRule> ToIdMap()
    {
        var ids = new Dictionary<Guid, PortForwardRule>(rules.Length);
        foreach (var rule in rules)
        {
            // Ids are unique after Create, so the indexer never replaces a rule.
            ids[rule.Id] = rule;
        }

        return ids;
    }

    /// <inheritdoc/>
    public bool Equals(PortForwardList? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Rules compare by record value equality across all their properties, and order matters.
        return other is not null && other.hash == hash && rules.AsSpan().SequenceEqual(other.rules);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as PortForwardList);

    /// <inheritdoc/>
    public override int GetHashCode() => hash;

    /// <inheritdoc/>
    public IEnumerator<PortForwardRule> GetEnumerator() => ((IEnumerable<PortForwardRule>)rules).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => rules.GetEnumerator();

    /// <summary>
    /// Whether <paramref name="left"/> and <paramref name="right"/> hold the same rules.
    /// </summary>
    public static bool operator ==(PortForwardList? left, PortForwardList? right) =>
        left is null ? right is null : left.Equals(right);

    /// <summary>Whether <paramref name="left"/> and <paramref name="right"/> hold different rules.</summary>
    public static bool operator !=(PortForwardList? left, PortForwardList? right) => !(left == right);

    private static int ComputeHash(PortForwardRule[] rules)
    {
        var hash = new HashCode();
        hash.Add(rules.Length);
        foreach (var item in rules)
        {
            // Uses each rule's record hash, consistent with the value equality used in Equals.
            hash.Add(item);
        }

        return hash.ToHashCode();
    }
}
