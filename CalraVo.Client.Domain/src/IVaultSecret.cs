/*
 * Implementations give a label and validate themselves, and reason is non-null whenever validation
 * fails.
 */
using System.Diagnostics.CodeAnalysis;

namespace CalraVo.Client.Domain;

public interface IVaultSecret
{
    string Label { get; }

    bool TryValidate([NotNullWhen(false)] out string? reason);
}
