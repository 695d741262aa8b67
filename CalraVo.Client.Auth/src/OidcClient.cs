/*
 * Signs a native client in through OpenID Connect: each public method first asks the discovery
 * client for provider metadata, then either runs a browser round trip or posts a refresh grant. A
 * round trip pairs a fresh PKCE pair and random state with a per-call loopback listener, opens the
 * authorization URL and waits for the callback under a timeout. The returned code is spent at the
 * token endpoint as a form POST, and the JSON reply becomes a TokenSet whose expiry comes from the
 * injected clock. The key binding path sends the caller's nonce and accepts the ID token only if
 * its nonce claim matches.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalraVo.Client.Auth;

/// <summary>
/// OpenID Connect for a native client: discovery, authorization code plus PKCE, loopback redirect,
/// and token refresh.
///
/// The authorization request is built by hand, so extra parameters such as the key binding nonce
/// are added to the URL in one place.
/// </summary>
public sealed class OidcClient : IKeyBindingAuthorizer
{
    private readonly HttpClient m_http;
    private readonly IBrowserLauncher m_browser;
    /// <summary>
    /// Drives both the browser timeout and token expiry, so a test clock controls each.
    /// </summary>
    private readonly TimeProvider m_clock;
    private readonly OidcClientOptions m_options;
    private readonly OidcDiscoveryClient discovery;

    public OidcClient(HttpClient http, IBrowserLauncher browser, TimeProvider clock, OidcClientOptions options)
    {
        m_http = http;
        m_browser = browser;
        m_clock = clock;
        m_options = options;
        // Discovery shares the same HttpClient, so metadata and token requests go through one
        // configured client.
        discovery = new OidcDiscoveryClient(m_http);
    }

    /// <summary>
    /// Signs the user in: launches the browser, receives the code on a loopback listener, and
    /// spends it at the token endpoint. Returns once the token response has arrived.
    /// </summary>
    public async Task<TokenSet> SignInAsync(CancellationToken cancellationToken)
    {
        // Metadata comes first because the authorization request needs its endpoint and advertised
        // challenge methods.
        OidcProviderMetadata metadata = await GetMetadataAsync(cancellationToken).ConfigureAwait(false);
        (string code, Uri redirectUri, PkcePair pkce) = await AuthorizeAsync(
            metadata,
            m_options.Scopes,
            extraParameters: null,
            cancellationToken).ConfigureAwait(false);

        // The redirect_uri must equal the one sent in the authorization request, and both come
        // from the same listener's AbsoluteUri; code_verifier is the secret whose S256 hash went
        // out as code_challenge.
        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["client_id"] = m_options.ClientId,
            ["code_verifier"] = pkce.CodeVerifier,
        };
        return await ExchangeAsync(metadata, form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes tokens. A provider that rotates refresh tokens hands back a replacement; when
    /// none comes back, the given one stays current.
    /// </summary>
    public async Task<TokenSet> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        // Rejects null, empty and whitespace-only tokens before any network call.
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken, nameof(refreshToken));
        OidcProviderMetadata metadata = await GetMetadataAsync(cancellationToken).ConfigureAwait(false);
        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = m_options.ClientId,
        };
        // ExchangeAsync throws on a failing status or a missing access token, so only successful
        // responses reach the merge below.
        TokenSet refreshed = await ExchangeAsync(metadata, form, cancellationToken).ConfigureAwait(false);

        // The spec makes the refresh token optional in a refresh response; the client follows
        // the OIDC core convention that an absent one means the old one stays current.
        return refreshed.RefreshToken is not null
            ? refreshed
            : refreshed with { RefreshToken = refreshToken };
    }

    public async Task<string> AuthorizeKeyBindingAsync(string bindingNonce, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bindingNonce);
        // Only the openid scope is requested here; the configured Scopes are not used for key
        // binding, and prompt=login asks the provider to authenticate the user again.
        OidcProviderMetadata metadata = await GetMetadataAsync(cancellationToken).ConfigureAwait(false);
        (string code, Uri redirectUri, PkcePair pkce) = await AuthorizeAsync(
            metadata,
            ["openid"],
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                // The nonce carries the key statement's hash.
                ["nonce"] = bindingNonce,
                ["prompt"] = "login",
            },
            cancellationToken).ConfigureAwait(false);

        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["client_id"] = m_options.ClientId,
            ["code_verifier"] = pkce.CodeVerifier,
        };
        TokenSet tokens = await ExchangeAsync(metadata, form, cancellationToken).ConfigureAwait(false);
        if (tokens.IdToken is null)
        {
            throw new OidcException(
                "The provider returned no ID token, so nothing binds the keys. "
                + "Check that the 'openid' scope is permitted for this client.");
        }
        // The claim is read without a signature check; an absent or non-string nonce yields null,
        // which never equals the non-blank binding nonce.
        if (!string.Equals(ReadNonceClaim(tokens.IdToken), bindingNonce, StringComparison.Ordinal))
        {
            throw new OidcException(
                "The ID token's nonce is not the key statement's hash, so it does not bind these keys.");
        }
        // The raw JWT string is returned unchanged for the caller to present.
        return tokens.IdToken;
    }

    private Task<OidcProviderMetadata> GetMetadataAsync(CancellationToken cancellationToken) =>
        discovery.GetAsync(m_options.Authority, m_options.RequireHttpsMetadata, cancellationToken);

    /// <summary>
    /// One authorization round trip through the browser: build the request, launch it, and wait
    /// on the loopback channel for the provider to answer.
    /// </summary>
    private async Task<(string Code, Uri RedirectUri, PkcePair Pkce)> AuthorizeAsync(
        OidcProviderMetadata metadata,
        IReadOnlyList<string> scopes,
        IReadOnlyDictionary<string, string>? extraParameters,
        CancellationToken cancellationToken)
    {
        // A provider that advertises code challenge methods must offer S256. One that says
        // nothing is assumed to honor it.
        if (metadata.CodeChallengeMethodsSupported.Count > 0
            && !metadata.CodeChallengeMethodsSupported.Contains(PkcePair.Method, StringComparer.Ordinal))
        {
            // An empty list passes this check; only a non-empty list lacking S256 is rejected.
            throw new OidcException("The provider does not advertise the S256 code challenge method.");
        }

        PkcePair pkce = PkcePair.Create();
        // 32 random bytes encode to 43 unpadded base64url characters, which ExtractCode later
        // compares ordinally.
        string state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

        // A new listener per round trip; disposing it at the end of the block releases the
        // loopback endpoint whether the wait succeeds, times out or throws.
        IAuthorizationCallback listener = m_options.CallbackFactory(m_options.RedirectPath);
        using (listener)
        {
            Uri redirectUri = listener.RedirectUri;
            Uri authorizationUri = BuildAuthorizeUri(
                metadata,
                m_options.ClientId,
                scopes,
                pkce,
                state,
                redirectUri,
                extraParameters);

            // The timeout starts only after the browser launch returns, so time spent opening the
            // browser does not count against BrowserTimeout.
            await m_browser.OpenAsync(authorizationUri, cancellationToken).ConfigureAwait(false);

            // The linked token fires on either the caller's cancellation or the timeout, whichever
            // comes first.
            using var timeout = new CancellationTokenSource(m_options.BrowserTimeout, m_clock);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            CallbackResult callback;
            try
            {
                callback = await listener.WaitForCallbackAsync(
                    m_options.CompletionHtml,
                    linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The catch filter lets caller cancellation pass through as
                // OperationCanceledException; any other cancellation, normally the timeout,
                // becomes this OidcException.
                throw new OidcException(
                    $"No authorization response arrived within {m_options.BrowserTimeout}.");
            }

            return (ExtractCode(callback, state), redirectUri, pkce);
        }
    }

    private static string ExtractCode(CallbackResult callback, string expectedState)
    {
        // The error is checked before state, so a provider error response is thrown whatever state
        // it carries, with the error code attached.
        if (callback.Error is not null)
        {
            throw new OidcException(
                $"The provider refused authorization: {callback.ErrorDescription ?? callback.Error}.",
                callback.Error);
        }
        if (!string.Equals(callback.State, expectedState, StringComparison.Ordinal))
        {
            // Any local process can reach the loopback port, so an unexpected response is hostile.
            throw new OidcException(
                "The authorization response carried the wrong state and was discarded. Any local "
                + "process can reach the loopback port, so an unmatched response is treated as hostile.");
        }
        // An empty code is treated the same as a missing one.
        if (string.IsNullOrEmpty(callback.Code))
        {
            throw new OidcException("The authorization response carried no code.");
        }
        return callback.Code;
    }

    private static Uri BuildAuthorizeUri(
        OidcProviderMetadata metadata,
        string clientId,
        IReadOnlyList<string> scopes,
        PkcePair pkce,
        string state,
        Uri redirectUri,
        IReadOnlyDictionary<string, string>? extraParameters)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["response_type"] = "code",
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["scope"] = string.Join(' ', scopes),
            ["state"] = state,
            ["code_challenge"] = pkce.CodeChallenge,
            ["code_challenge_method"] = PkcePair.Method,
        };
        if (extraParameters is not null)
        {
            foreach ((string name, string value) in extraParameters)
            {
                // Extra parameters are applied last, so an extra with the same name replaces the
                // standard value.
                parameters[name] = value;
            }
        }

        var builder = new StringBuilder(metadata.AuthorizationEndpoint.AbsoluteUri);
        // An endpoint that already has a query, such as /authorize?tenant=x, gets '&' before the
        // first parameter; one without gets '?'.
        builder.Append(metadata.AuthorizationEndpoint.Query.Length > 0 ? '&' : '?');
        bool first = true;
        foreach ((string name, string value) in parameters)
        {
            if (!first)
            {
                builder.Append('&');
            }
            first = false;
            // EscapeDataString percent-encodes names and values, so reserved characters in a nonce
            // or redirect URI cannot split the query.
            builder.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        }
        return new Uri(builder.ToString(), UriKind.Absolute);
    }

    private async Task<TokenSet> ExchangeAsync(
        OidcProviderMetadata metadata,
        Dictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        // Encodes the fields as application/x-www-form-urlencoded, the body the token endpoint
        // expects.
        using var content = new FormUrlEncodedContent(form);
        using HttpResponseMessage response = await m_http.PostAsync(
            metadata.TokenEndpoint,
            content,
            cancellationToken).ConfigureAwait(false);

        using JsonDocument document = ParseOrThrow(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
            response.StatusCode);
        JsonElement root = document.RootElement;

        // The body is parsed before the status is checked, so an error page that is not JSON
        // surfaces through ParseOrThrow with its status code rather than as a JsonException.
        if (!response.IsSuccessStatusCode)
        {
            // Falls back to unknown_error when the error field is missing or not a string;
            // error_description, when present, takes its place in the message.
            string error = ReadString(root, "error") ?? "unknown_error";
            throw new OidcException(
                $"The token endpoint returned {(int)response.StatusCode}: "
                + $"{ReadString(root, "error_description") ?? error}.",
                error);
        }

        string? accessToken = ReadString(root, "access_token");
        if (accessToken is null)
        {
            throw new OidcException("The token response contained no access token.");
        }

        // A numeric expires_in of 3600 yields one hour; a string "3600", a fractional number or a
        // missing field falls back to five minutes.
        TimeSpan lifetime = root.TryGetProperty("expires_in", out JsonElement expiresIn)
            && expiresIn.ValueKind == JsonValueKind.Number
            && expiresIn.TryGetInt64(out long seconds)
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromMinutes(5); // RFC 6749 §5.1 makes expires_in optional.

        // Expiry is computed from the clock at the time the response is read, not when the request
        // was sent.
        return new TokenSet(
            accessToken,
            ReadString(root, "refresh_token"),
            ReadString(root, "id_token"),
            m_clock.GetUtcNow() + lifetime,
            ReadString(root, "scope"));
    }

    /// <summary>
    /// A token response that is not JSON at all becomes <see cref="OidcException"/> rather than
    /// escaping as <see cref="JsonException"/>.
    /// </summary>
    private static JsonDocument ParseOrThrow(string body, HttpStatusCode status)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException e)
        {
            throw new OidcException(
                $"The token endpoint returned {(int)status} with a body that is not JSON: {e.Message}");
        }
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // A property that is missing, null, numeric or any non-string kind is reported as absent.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Reads the <c>nonce</c> claim from an ID token without checking its signature.
    /// </summary>
    private static string? ReadNonceClaim(string idToken)
    {
        // A JWT has the form header.payload.signature; only the second segment is needed, so
        // "a.b.c" yields payload "b", and a string with no dot is rejected.
        string[] segments = idToken.Split('.');
        if (segments.Length < 2)
        {
            throw new OidcException("The ID token is not a JWT.");
        }
        byte[] payload;
        try
        {
            // Decodes base64url without requiring padding characters.
            payload = Base64Url.DecodeFromChars(segments[1]);
        }
        catch (FormatException)
        {
            throw new OidcException("The ID token's payload is not valid base64url.");
        }
        try
        {
            using JsonDocument claims = JsonDocument.Parse(payload);
            // The document is disposed on leaving the block, but the claim string is read out
            // before that happens.
            return ReadString(claims.RootElement, "nonce");
        }
        catch (JsonException)
        {
            throw new OidcException("The ID token's payload is not JSON.");
        }
    }
}
