namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// A target a command can be inserted into.
/// </summary>
/// <param name="SessionId">The session to target, if any.</param>
/// <param name="Label">Describes the target.</param>
internal sealed record InsertTarget(uint? SessionId, string Label)
{
    /// <summary>No target.</summary>
    internal static InsertTarget None { get; } = new(null, string.Empty);
}
