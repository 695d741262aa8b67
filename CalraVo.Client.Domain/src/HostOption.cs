using System;

namespace CalraVo.Client.Domain;

/// <summary>A named ssh(1)/mosh(1) option, as entered: a knob <c>ssh(1)</c> names in
/// <c>ssh_config(5)</c>, or a mosh(1) flag</summary>
public sealed record HostOption(string Name, string Value)
{
    /// <summary>How option names compare: these are ssh_config(5) directive names and mosh(1) flags,
    /// which ssh(1) and mosh(1) themselves treat case-insensitively</summary>
    public static StringComparer NameComparer => StringComparer.OrdinalIgnoreCase;

    /// <inheritdoc/>
    public bool Equals(HostOption? other) =>
        other is not null
        && NameComparer.Equals(Name, other.Name)
        && string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc/>
    public override int GetHashCode() =>
        HashCode.Combine(NameComparer.GetHashCode(Name), Value.GetHashCode(StringComparison.Ordinal));
}
