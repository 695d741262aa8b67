namespace CalraVo.Client.Terminal;

/// <summary>One served file: its content type and its bytes.</summary>
public sealed record TerminalAsset(string ContentType, byte[] Content);

/// <summary>
/// Serves the terminal's static files from memory. An absent path gives <c>null</c>.
/// </summary>
public sealed class InMemoryTerminalAssetProvider : ITerminalAssetProvider
{
	private readonly IReadOnlyDictionary<string, TerminalAsset> assets;

	/// <summary>
	/// The dictionary is kept by reference. Lookups use its own key comparer, so case sensitivity
	/// depends on how it was built.
	/// </summary>
	public InMemoryTerminalAssetProvider(IReadOnlyDictionary<string, TerminalAsset> assets)
		=> this.assets = assets;

	public TerminalAsset? Find(string path)
		=> this.assets.GetValueOrDefault(path);
}
