/*
 * Immutable record holding a deletion target, entity id and confirmation texts; an empty usage or
 * choice means none.
 */
namespace CalraVo.Client.Shell.ViewModels;

internal sealed record DeletionRequest(
    DeletionTarget Target,
    Guid EntityId,
    string Question,
    string Consequence,
    string Usage)
{
    internal bool HasUsage => Usage.Length > 0;

    internal string Choice { get; init; } = string.Empty;

    internal bool HasChoice => Choice.Length > 0;
}
