/*
 * Immutable picker row that derives a label, a one-letter badge and hide permission from vault
 * fields.
 */
using CalraVo.Client.Domain;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>One row in the vault picker.</summary>
internal sealed record VaultToggleViewModel(Guid VaultId, string Name, bool IsPersonal, bool IsShown)
{
    internal string Display => IsPersonal ? Name : $"{Name} · SHARED";

    /// <summary>
    /// An empty name falls back to "?"; otherwise "alpha" gives "A".
    /// </summary>
    internal string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    internal bool CanHide => !IsPersonal;
}
