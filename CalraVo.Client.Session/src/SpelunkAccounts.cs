using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CalraVo.Client.Auth;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Session;

/// <summary>
/// Account sign-in at a Spelunk origin: one browser round trip to the origin's native sign-in page,
/// answered on a loopback callback, whose code is exchanged for the account's credential. The
/// credential is kept sealed in the session's <see cref="SpelunkSignInStore"/>, one per origin.
/// </summary>
public sealed class SpelunkAccounts : ISpelunkAccounts
{
    private const string SignInPath = "/native/sign-in";
    private const string SessionsPath = "/api/native/sessions";
    private const string CallbackPath = "/spelunk/callback";
    /// <summary>
    /// The five minutes start only after the browser has been asked to open. They cover the user's
    /// whole sign-in in the browser.
    /// </summary>
    private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

    private const string CompletionHtml =
        """
        <!doctype html><html><head><meta charset="utf-8"><title>CalraVo</title></head>
        <body style="font-family:system-ui;margin:4rem;text-align:center">
        <h1>Signed in to Spelunk</h1><p>You can close this tab and return to CalraVo.</p>
        </body></html>
        """;

    // Shared for the same reason as SpelunkTunnel's: a pooled handler, and no redirect followed
    // away from the origin the credential is bound to.
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // A request that exceeds this limit surfaces as TaskCanceledException, which SendAsync
        // turns into a "did not answer in time" error.
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly SpelunkSignInStore store;
    private readonly IBrowserLauncher browser;
    private readonly TimeProvider clock;
    private readonly HttpClient http;

    public SpelunkAccounts(SpelunkSignInStore store, IBrowserLauncher browser, TimeProvider clock)
        : this(store, browser, clock, SharedHttp)
    {
    }

    internal SpelunkAccounts(SpelunkSignInStore store, IBrowserLauncher browser, TimeProvider clock, HttpClient http)
    {
        this.store = store;
        this.browser = browser;
        this.clock = clock;
        this.http = http;
    }

    public async Task<SpelunkSignInRecord> SignInAsync(string apiBase, CancellationToken cancellationToken)
    {
        if (!SpelunkRoute.TryNormalizeApiBase(apiBase, out var origin, out var failure))
        {
            throw new SpelunkSignInException(failure);
        }

        // Only the challenge goes into the browser URL. The verifier stays in memory and is sent
        // directly in the code exchange.
        var pkce = PkcePair.Create();
        // 32 random bytes encode to 43 base64url characters without padding. These are URL-safe,
        // so state needs no escaping in the query.
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        CallbackResult callback;
        Uri redirectUri;
        using (var listener = new LoopbackCallbackListener(CallbackPath))
        {
            // This is captured inside the using block because the exchange must send exactly the
            // same redirect URI after the listener is gone.
            redirectUri = listener.RedirectUri;
            await browser.OpenAsync(new Uri(origin + SignInPath
                + "?redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString())
                + "&state=" + state
                + "&code_challenge=" + pkce.CodeChallenge
                + "&code_challenge_method=" + PkcePair.Method), cancellationToken).ConfigureAwait(false);

            using var timeout = new CancellationTokenSource(BrowserTimeout, clock);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                callback = await listener.WaitForCallbackAsync(CompletionHtml, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new SpelunkSignInException("Spelunk did not answer the sign-in in the browser in time. Try again.");
            }
        }

        // Any local process can reach the loopback port, so only the answer to this request counts.
        if (callback.Error is not null)
        {
            throw new SpelunkSignInException("Spelunk refused the sign-in: " + (callback.ErrorDescription ?? callback.Error));
        }
        // The comparison is ordinal. A matching state with an empty or missing code is rejected
        // just the same.
        if (!string.Equals(callback.State, state, StringComparison.Ordinal) || string.IsNullOrEmpty(callback.Code))
        {
            throw new SpelunkSignInException("The sign-in answer that came back was not the one this app asked for, so it was discarded.");
        }

        var session = await ExchangeAsync(origin, callback.Code, pkce.CodeVerifier, redirectUri, cancellationToken).ConfigureAwait(false);
        // ExchangeAsync has already rejected a missing token or session id, so the null-forgiving
        // operators hold. The display name falls back to the email, then to empty.
        var record = new SpelunkSignInRecord(
            origin, session.Token!, session.SessionId!.Value, session.Email ?? string.Empty,
            session.DisplayName ?? session.Email ?? string.Empty, clock.GetUtcNow());
        // The credential is saved only after the exchange succeeded. A failed sign-in leaves the
        // store untouched.
        await store.SaveAsync(record, cancellationToken).ConfigureAwait(false);
        return record;
    }

    public async Task SignOutAsync(SpelunkSignInRecord signIn, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signIn);
        try
        {
            // The "D" format gives the 36-character hyphenated form of the session id.
            using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(signIn.ApiBase + SessionsPath + "/"
                + signIn.SessionId.ToString("D", CultureInfo.InvariantCulture)));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", signIn.Token);
            using var response = await SendAsync(signIn.ApiBase, request, cancellationToken).ConfigureAwait(false);
            // A session the origin no longer knows, or a credential it no longer takes, is already
            // signed out there.
            if (!response.IsSuccessStatusCode
                && response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.NotFound))
            {
                throw new SpelunkSignInException(
                    "Spelunk at " + signIn.ApiBase + " would not end the sign-in (HTTP " + (int)response.StatusCode + ").");
            }
        }
        finally
        {
            // Forgotten on this machine whether or not the origin could be told.
            await store.ForgetAsync(signIn.ApiBase, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<SpelunkSessionDocument> ExchangeAsync(
        string origin, string code, string verifier, Uri redirectUri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin + SessionsPath))
        {
            Content = JsonContent.Create(
                new SpelunkSessionRequestDocument { Code = code, CodeVerifier = verifier, RedirectUri = redirectUri.ToString() },
                SpelunkTunnelJsonContext.Default.SpelunkSessionRequestDocument)
        };
        using var response = await SendAsync(origin, request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new SpelunkSignInException("Spelunk at " + origin + " refused the sign-in (HTTP " + (int)response.StatusCode + ").");
        }

        SpelunkSessionDocument? session;
        try
        {
            // A literal JSON null body yields null without throwing. The pattern check below
            // rejects that case.
            session = await response.Content.ReadFromJsonAsync(
                SpelunkTunnelJsonContext.Default.SpelunkSessionDocument, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new SpelunkSignInException("Spelunk answered the sign-in in a way this app does not understand.", exception);
        }

        // The token rides a Bearer header later, so it has to be one a header can carry.
        if (session is not { Token: { Length: > 0 } token, SessionId: { } }
            || token.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new SpelunkSignInException("Spelunk answered the sign-in in a way this app does not understand.");
        }
        return session;
    }

    private async Task<HttpResponseMessage> SendAsync(string origin, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // Redirects are not followed, so a 3xx answer returns here as a non-success status and
            // is reported as a refusal.
            return await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new SpelunkSignInException("Spelunk could not be reached at " + origin + ": " + exception.Message, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SpelunkSignInException("Spelunk at " + origin + " did not answer in time. Try again in a moment.", exception);
        }
    }
}

/// <summary>The code exchange that ends a Spelunk account sign-in.</summary>
internal sealed class SpelunkSessionRequestDocument
{
    public string? Code { get; set; }
    public string? CodeVerifier { get; set; }
    public string? RedirectUri { get; set; }
}

/// <summary>The account credential Spelunk issues for one native sign-in.</summary>
internal sealed class SpelunkSessionDocument
{
    public string? Token { get; set; }
    public Guid? SessionId { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
}
