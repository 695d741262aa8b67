// Stands in for the CalraVo server (and, at the same origin, its OIDC identity provider) for runs
// and tests on this machine: every endpoint the client calls, keeping real state in memory.
// Settings (command line or environment): AccessTokenSeconds (default 900), MaxOperationsPerPush
// (default 100). The identity provider signs in the account the browser names with login_hint,
// or tester@calravo.test.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using CalraVo.Contracts;

namespace CalraVoServer.StandIn;

public static class CalraVoServerStandIn
{
    internal static CalraVoJsonContext Json => CalraVoJsonContext.Default;

    /// <summary>Builds and starts the stand-in; pass <c>--urls http://127.0.0.1:0</c> for a free port,
    /// then read the bound address from <c>app.Urls</c>.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        // A body that does not parse is the caller's fault, not the server's.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (e is JsonException or BadHttpRequestException && !context.Response.HasStarted)
            {
                await Problem(400, ProblemCodes.MalformedRequest, e.Message).ExecuteAsync(context);
            }
        });

        var state = new StandInState();
        var accessLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("AccessTokenSeconds", 900));
        var maxPush = app.Configuration.GetValue("MaxOperationsPerPush", 100);

        app.MapGet("/.well-known/calravo-configuration", (HttpRequest request) =>
        {
            var origin = Origin(request);
            return Results.Json(
                new CalraVoConfiguration(
                    new Uri(origin),
                    new OidcConfiguration(new Uri(origin), IdentityProvider.ClientId, ["openid", "profile", "email", "offline_access"], "http://127.0.0.1:*/callback"),
                    new RelayConfiguration(true, new Uri(Sockets.RelayUrl(request)))),
                Json.CalraVoConfiguration);
        });

        app.MapGet("/api/v1/meta", () => Results.Json(
            new MetaResponse("stand-in", [1], 1, 1, [VaultEvents.Feature, "relay"], "0.0.0", maxPush, 16 << 20, 1 << 20),
            Json.MetaResponse));

        IdentityProvider.Map(app, state, accessLifetime);

        // Everything else under /api/v1 needs a bearer access token this server issued.
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var header = http.Request.Headers.Authorization.ToString();
            lock (state.Gate)
            {
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
                    || !state.AccessTokens.TryGetValue(header["Bearer ".Length..], out var token)
                    || token.Expires <= DateTimeOffset.UtcNow)
                {
                    http.Response.Headers.WWWAuthenticate = "Bearer";
                    return Problem(401, "unauthorized", "A valid bearer access token is required.");
                }
                http.Items[typeof(AccessToken)] = token;
            }
            return await next(context);
        });

        Account.Map(api, state);
        Vaults.Map(api, state, maxPush);
        Teams.Map(api, state);
        Sockets.Map(app, api, state);

        await app.StartAsync();
        return app;
    }

    internal static User Caller(HttpContext context) => ((AccessToken)context.Items[typeof(AccessToken)]!).User;

    internal static DateTimeOffset CallerTokenExpires(HttpContext context) => ((AccessToken)context.Items[typeof(AccessToken)]!).Expires;

    internal static async Task<T> ReadAsync<T>(HttpContext context, JsonTypeInfo<T> type) =>
        await context.Request.ReadFromJsonAsync(type, context.RequestAborted) ?? throw new JsonException("The body is null.");

    internal static IResult Problem(int status, string code, string detail) =>
        Results.Problem(
            detail,
            statusCode: status,
            title: code,
            type: ProblemCodes.TypeBaseUri + code,
            extensions: new Dictionary<string, object?> { ["code"] = code });

    /// <summary>This server as the caller reached it, e.g. <c>http://127.0.0.1:5090</c>.</summary>
    internal static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>32 random bytes as unpadded base64url: a valid HTTP token, for codes, tokens and tickets.</summary>
    internal static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
