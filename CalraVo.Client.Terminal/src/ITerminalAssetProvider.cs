namespace CalraVo.Client.Terminal;

/// <summary>
/// Serves bundled renderer assets by rooted request path. Implemented
/// by the consuming application from its own asset packaging; this contract
/// intentionally carries no file-system or project layout concepts.
/// </summary>
public interface ITerminalAssetProvider
{
    /// <summary>
    /// Resolves a rooted path (leading "/", dot segments already rejected) to an
    /// asset, or null when the path names nothing bundled.
    /// </summary>
    TerminalAsset? Find(string path);
}
