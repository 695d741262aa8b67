namespace CalraVo.Client.Auth;

/// <summary>
/// Construction parameters for the OpenID Connect browser sign-in.
/// </summary>
public sealed record OidcClientOptions
{
    /// <summary>The OpenID Connect authority the discovery document is fetched from.</summary>
    public required Uri Authority { get; init; }

    /// <summary>The CalraVo desktop application's registered client identifier.</summary>
    public required string ClientId { get; init; }

    /// <summary>Requested scopes. Defaults to the open identity scopes CalraVo asks for.</summary>
    public IReadOnlyList<string> Scopes { get; init; } = ["openid", "profile", "email", "offline_access"];

    /// <summary>Loopback path the authorization response is delivered to, for example <c>/callback</c>.</summary>
    public string RedirectPath { get; init; } = "/callback";

    /// <summary>
    /// Returns the loopback listener bound for this sign-in attempt. Defaults to
    /// <see cref="LoopbackCallbackListener"/>.
    /// </summary>
    public Func<string, IAuthorizationCallback> CallbackFactory { get; init; } = path => new LoopbackCallbackListener(path);

    /// <summary>Whether the authority must be reached over HTTPS.</summary>
    public bool RequireHttpsMetadata { get; init; } = true;

    /// <summary>How long to wait for the interactive sign-in before failing.</summary>
    public TimeSpan BrowserTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>The small, safe static page shown at the callback. Never contains a token or code.</summary>
    public string CompletionHtml { get; init; } =
        """
        <!doctype html><html><head><meta charset="utf-8"><title>CalraVo</title></head>
        <body style="font-family:system-ui;margin:4rem;text-align:center">
        <h1>Signed in</h1><p>You can close this tab and return to CalraVo.</p>
        </body></html>
        """;
}
