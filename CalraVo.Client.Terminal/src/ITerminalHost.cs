namespace CalraVo.Client.Terminal;

/// <summary>
/// The host application's control over the renderer it embeds: pointing it at
/// the workspace's loopback page and waiting for it to load.
/// </summary>
public interface ITerminalHost
{
    /// <summary>
    /// Points the embedded renderer at the workspace's loopback page URL.
    /// </summary>
    Task NavigateAsync(Uri pageUrl, CancellationToken cancellationToken);
}
