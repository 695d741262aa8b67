namespace CalraVo.Client.Terminal;

/// <summary>Tunables of a <see cref="TerminalWorkspace"/>.</summary>
public sealed class TerminalWorkspaceOptions
{
    /// <summary>How long the renderer has to load the page and attach its socket.</summary>
    public TimeSpan RendererTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
