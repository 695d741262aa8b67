namespace CalraVo.Client.Auth;

/// <summary>
/// Opens a URL in the user's own browser.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// This contract sets no limit on the URL's scheme.
    /// </summary>
    Task OpenAsync(Uri url, CancellationToken cancellationToken);
}
