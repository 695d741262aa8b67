/*
 * Reads the terminal page, its script and styles, and the xterm vendor files from embedded
 * Avalonia resources once, at construction, and then serves them from memory by request path. Each
 * table entry pairs a request path with a resource under the root and a media type, so Find is
 * only a dictionary lookup.
 */
using Avalonia.Platform;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.Terminal;

/// <summary>
/// The terminal page and its xterm libraries, embedded under WebAssets/ and served by request path.
/// </summary>
internal sealed class AvaloniaTerminalAssetProvider : ITerminalAssetProvider
{
    private const string ResourceRoot = "avares://CalraVo.Client.Shell/WebAssets";

    private static readonly (string Request, string Resource, string MediaType)[] Files =
    {
        ("/terminal", "terminal.html", "text/html; charset=utf-8"),
        ("/terminal.js", "terminal.js", "text/javascript; charset=utf-8"),
        ("/terminal.css", "terminal.css", "text/css; charset=utf-8"),
        ("/vendor/xterm.js", "vendor/xterm.js", "text/javascript; charset=utf-8"),
        ("/vendor/xterm.css", "vendor/xterm.css", "text/css; charset=utf-8"),
        ("/vendor/addon-fit.js", "vendor/addon-fit.js", "text/javascript; charset=utf-8"),
        ("/vendor/addon-webgl.js", "vendor/addon-webgl.js", "text/javascript; charset=utf-8"),
        ("/vendor/addon-unicode11.js", "vendor/addon-unicode11.js", "text/javascript; charset=utf-8"),
    };

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive: "/Terminal" finds nothing.
    /// </summary>
    private readonly Dictionary<string, TerminalAsset> assets = new(StringComparer.Ordinal);

    internal AvaloniaTerminalAssetProvider()
    {
        foreach (var file in Files)
        {
            // Every resource is opened here in the constructor, so a failure to open one surfaces
            // when the provider is built, not when the page requests it.
            using var stream = AssetLoader.Open(new Uri(ResourceRoot + '/' + file.Resource, UriKind.Absolute));
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            // Indexer assignment rather than Add, so a repeated request path would keep the last
            // file instead of throwing.
            assets[file.Request] = new TerminalAsset(file.MediaType, bytes.ToArray());
        }
    }

    /// <summary>
    /// Null for any path not listed exactly, such as one with a trailing slash.
    /// </summary>
    public TerminalAsset? Find(string path) => assets.GetValueOrDefault(path);
}
