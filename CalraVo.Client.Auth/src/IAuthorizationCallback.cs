namespace CalraVo.Client.Auth;

/// <summary>
/// The loopback HTTP server the browser is sent back to after signing in.
/// </summary>
public interface IAuthorizationCallback : IDisposable
{
    /// <summary>The redirect URI handed to the authorize request.</summary>
    Uri RedirectUri { get; }

    /// <summary>Waits for the browser to return with an authorization response.</summary>
    Task<CallbackResult> WaitForCallbackAsync(string completionHtml, CancellationToken cancellationToken);
}
