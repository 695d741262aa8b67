/*
 * Holds a validated, name-sorted, immutable set of SSH directives that compares by value.
 * TryCreate copies the input, rejects any null or blank name and any name repeated under
 * HostOption.NameComparer, then sorts by that comparer and passes the array to the private
 * constructor, which caches a hash. Create wraps TryCreate and throws ArgumentException carrying
 * the error text.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace CalraVo.Client.Domain;

/// <summary>
/// Canonical, immutable set of distinct uninterpreted SSH directives. No alias
/// hierarchy, cascade, override, selection, wildcard, or token evaluation.
/// </summary>
public sealed class HostOptions : IReadOnlyList<HostOption>, IEquatable<HostOptions>
{
    /// <summary>
    /// TryCreate returns this shared instance for zero inputs, so every empty result is the same
    /// reference.
    /// </summary>
    public static HostOptions Empty { get; } = new(Array.Empty<HostOption>());

    private readonly HostOption[] items;
    private readonly int hash;

    private HostOptions(HostOption[] items)
    {
        this.items = items;
        // The array is never changed after construction, so the hash is computed once and reused
        // by Equals and GetHashCode.
        hash = ComputeHash(items);
    }

    public int Count => items.Length;
    public HostOption this[int index] => items[index];

    public static HostOptions Create(IEnumerable<HostOption> options)
    {
        if (!TryCreate(options, out var result, out var error))
        {
            throw new ArgumentException(error, nameof(options));
        }
        return result;
    }

    public static bool TryCreate(
        IEnumerable<HostOption> options,
        [NotNullWhen(true)] out HostOptions? result,
        [NotNullWhen(false)] out string? error)
    {
        ArgumentNullException.ThrowIfNull(options);
        result = null;
        // ToArray enumerates the caller's sequence once into a new array that validation, sorting
        // and the instance then own.
        var ordered = options.ToArray();

        if (!Validate(ordered, out error))
        {
            return false;
        }

        // Sorting runs only after validation, so no null option reaches the comparison lambda.
        Array.Sort(ordered, (left, right) => HostOption.NameComparer.Compare(left.Name, right.Name));
        result = ordered.Length == 0 ? Empty : new HostOptions(ordered);
        return true;
    }

    public bool TryGetValue(string name, [NotNullWhen(true)] out string? value)
    {
        // Linear scan; names are unique under the comparer, so the first match is the only one.
        foreach (var option in items)
        {
            if (HostOption.NameComparer.Equals(option.Name, name))
            {
                value = option.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    public bool Equals(HostOptions? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // Different cached hashes prove inequality cheaply; equal hashes still need the element
        // comparison below.
        if (other is null || other.items.Length != items.Length || other.hash != hash)
        {
            return false;
        }
        // Both arrays were sorted by name at creation, so position-by-position comparison matches
        // equal sets.
        return items.AsSpan().SequenceEqual(other.items);
    }

    public override bool Equals(object? obj) => Equals(obj as HostOptions);

    public override int GetHashCode() => hash;

    public IEnumerator<HostOption> GetEnumerator() => ((IEnumerable<HostOption>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    public static bool operator ==(HostOptions? left, HostOptions? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(HostOptions? left, HostOptions? right) => !(left == right);

    internal Dictionary<string, string> ToNameMap()
    {
        var map = new Dictionary<string, string>(items.Length, HostOption.NameComparer);
        foreach (var option in items)
        {
            map[option.Name] = option.Value;
        }
        return map;
    }

    private static bool Validate(HostOption[] ordered, [NotNullWhen(false)] out string? error)
    {
        foreach (var option in ordered)
        {
            if (option is null || string.IsNullOrWhiteSpace(option.Name))
            {
                error = "An SSH directive must have a name.";
                return false;
            }
        }
        // For example, options named Port, User, Port form a Port group of two, and the error
        // names Port.
        var duplicate = ordered.GroupBy(o => o.Name, HostOption.NameComparer)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            error = $"The directive '{duplicate.Key}' appears more than once; M1 requires unique names.";
            return false;
        }
        error = null;
        return true;
    }

    private static int ComputeHash(HostOption[] items)
    {
        var code = new HashCode();
        // The length goes into the hash before the options.
        code.Add(items.Length);
        foreach (var option in items)
        {
            code.Add(option);
        }
        return code.ToHashCode();
    }
}
