/*
 * Immutable row describing one vault item; each Has flag treats an empty string as absent, and the
 * init-only texts default to empty.
 */
namespace CalraVo.Client.Shell.ViewModels;

internal sealed record VaultItemRowViewModel(
    VaultItemKind Kind,
    Guid EntityId,
    string Name,
    string Type,
    string Detail,
    string Badge,
    bool HasUnsyncedChanges)
{
    internal bool HasBadge => Badge.Length > 0;

    internal string VaultBadge { get; init; } = string.Empty;

    internal bool HasVaultBadge => VaultBadge.Length > 0;

    internal string UsedBySummary { get; init; } = string.Empty;

    internal bool HasUsedBySummary => UsedBySummary.Length > 0;

    /// <summary>
    /// Key, Credential, Tag and ObjectStore each map to their own glyph string; any other kind
    /// yields an empty string.
    /// </summary>
    internal string IconGlyph => Kind switch
    {
        VaultItemKind.Key => "\uE73C",
        VaultItemKind.Credential => "\uE897",
        VaultItemKind.Tag => "\uE54E",
        VaultItemKind.ObjectStore => "\uE2BD",
        _ => string.Empty,
    };
}
