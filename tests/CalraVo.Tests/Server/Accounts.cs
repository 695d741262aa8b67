using System.Diagnostics;
using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Crypto;

namespace CalraVo.Tests.Server;

/// <summary>An account signed in through the browser stand-in and enrolled by <see cref="ClientEnrollment"/>.</summary>
internal sealed record Enrolled(string Email, CalraVoApiClient Api, TokenSet Tokens, EnrollmentOutcome Outcome)
{
    public Guid UserId => Outcome.Response.UserId;
    public Guid PersonalVaultId => Outcome.Response.PersonalVaultId;
}

internal static class Accounts
{
    /// <summary>
    /// Every enrolled account uses this passphrase, so a test can derive the master key again from
    /// the KDF parameters the server stores.
    /// </summary>
    public const string Passphrase = "correct horse battery staple";

    /// <summary>stubs/Browser, the folder that puts the browser stand-in on PATH as xdg-open.</summary>
    public static readonly string BrowserFolder = Path.Combine(RepositoryRoot(), "stubs", "Browser");

    /// <summary>Signs in the way ServerConnection does: OIDC settings from the server's configuration document.</summary>
    public static async Task<(OidcClient Oidc, TokenSet Tokens)> SignInAsync(Uri server, IBrowserLauncher browser, CancellationToken cancellationToken)
    {
        var http = new HttpClient { BaseAddress = server };
        // The configuration is read without an access token because sign-in has not happened yet.
        var configuration = await Api(server, "").GetConfigurationAsync(cancellationToken);
        var oidc = new OidcClient(http, browser, TimeProvider.System, new OidcClientOptions
        {
            Authority = configuration.Oidc.Authority,
            ClientId = configuration.Oidc.ClientId,
            Scopes = configuration.Oidc.Scopes,
            RequireHttpsMetadata = false,
        });
        return (oidc, await oidc.SignInAsync(cancellationToken));
    }

    public static async Task<Enrolled> EnrollAsync(Uri server, CancellationToken cancellationToken)
    {
        // Twelve hex characters of a new GUID give every enrollment its own account, so tests that
        // share one server never meet each other's users.
        var email = "user-" + Guid.NewGuid().ToString("N")[..12] + "@calravo.test";
        var (oidc, tokens) = await SignInAsync(server, new BrowserAs(email), cancellationToken);
        var api = Api(server, tokens.AccessToken);
        // The account is enrolled with the reduced Argon2 profile, and tests read the parameters
        // back from the server rather than assuming them.
        var outcome = await new ClientEnrollment(api, oidc, TimeProvider.System, Argon2Profile.PassphraseReduced)
            .EnrollAsync(await api.GetMeAsync(cancellationToken), Passphrase, "test device", "Personal", bindThisDevice: false, cancellationToken);
        return new Enrolled(email, api, tokens, outcome);
    }

    public static CalraVoApiClient Api(Uri server, string accessToken) => new(new HttpClient { BaseAddress = server }, new Bearer(accessToken));

    /// <summary>
    /// Walks up from the test binaries until it reaches the folder that holds CalraVo.slnx. Past
    /// the root, GetDirectoryName returns null and this throws.
    /// </summary>
    private static string RepositoryRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "CalraVo.slnx")))
            folder = Path.GetDirectoryName(folder) ?? throw new InvalidOperationException("CalraVo.slnx not found above the test binaries.");
        return folder;
    }

    /// <summary>
    /// Hands out one fixed token. An empty token gives a call with no usable credential.
    /// </summary>
    internal sealed class Bearer(string token) : IAccessTokenProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken) => ValueTask.FromResult(token);
    }

    /// <summary>Runs the browser stand-in (stubs/Browser/xdg-open) signed in as the given account.</summary>
    private sealed class BrowserAs(string account) : IBrowserLauncher
    {
        public Task OpenAsync(Uri url, CancellationToken cancellationToken)
        {
            using var _ = Process.Start(new ProcessStartInfo(Path.Combine(BrowserFolder, "xdg-open"))
            {
                ArgumentList = { url.AbsoluteUri },
                Environment = { ["CALRAVO_BROWSER_USER"] = account },
            });
            return Task.CompletedTask;
        }
    }
}
