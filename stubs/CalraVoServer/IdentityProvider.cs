// Stands in for the OIDC identity provider the CalraVo server trusts: discovery, an authorize
// endpoint that signs the browser's account in at once (no password page) and sends it back to the
// app's loopback callback, and a token endpoint for the code (PKCE S256) and refresh grants. The
// id_token is an HS256 JWT under a key made at start, carrying the nonce the app asked for.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static CalraVoServer.StandIn.CalraVoServerStandIn;

namespace CalraVoServer.StandIn;

internal static class IdentityProvider
{
    public const string ClientId = "calravo-desktop";
    private const string DefaultAccount = "tester@calravo.test";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(1);
    private static readonly byte[] IdTokenKey = RandomNumberGenerator.GetBytes(32);

    public static void Map(WebApplication app, StandInState state, TimeSpan accessLifetime)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var origin = Origin(request);
            // Unlike an OpenID Connect provider, whose discovery document must also give jwks_uri,
            // subject_types_supported and id_token_signing_alg_values_supported, this stub names
            // only its endpoints and the code flow, and it signs id_tokens with HMAC under a key
            // held in this process, so no client can check them against published keys.
            return Results.Json(new JsonObject
            {
                ["issuer"] = origin,
                ["authorization_endpoint"] = origin + "/connect/authorize",
                ["token_endpoint"] = origin + "/connect/token",
                ["response_types_supported"] = new JsonArray("code"),
                ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token"),
                ["code_challenge_methods_supported"] = new JsonArray("S256"),
            });
        });

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            var redirect = query["redirect_uri"].ToString();
            // Only a loopback redirect is ever followed; anything else gets a page, not a redirect.
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp || !target.IsLoopback)
            {
                return Results.BadRequest("redirect_uri must be http on a loopback address.");
            }
            var clientState = query["state"].ToString();
            string? error = query["response_type"] != "code" ? "unsupported_response_type"
                : query["client_id"] != ClientId ? "unauthorized_client"
                : query["code_challenge_method"] != "S256" || query["code_challenge"].ToString().Length == 0 || clientState.Length == 0 ? "invalid_request"
                : null;
            var back = redirect + (redirect.Contains('?') ? '&' : '?');
            if (error is not null)
            {
                return Results.Redirect(back + "error=" + error + "&state=" + Uri.EscapeDataString(clientState));
            }

            var email = query["login_hint"].ToString() is { Length: > 0 } hint ? hint : DefaultAccount;
            var code = NewSecret();
            lock (state.Gate)
            {
                if (!state.UsersByEmail.TryGetValue(email, out var user))
                {
                    user = new User
                    {
                        Id = Guid.NewGuid(),
                        Issuer = Origin(request),
                        Subject = Guid.NewGuid().ToString("N"),
                        Email = email,
                        DisplayName = email.Split('@')[0],
                    };
                    state.Users[user.Id] = user;
                    state.UsersByEmail[email] = user;
                }
                state.Codes[code] = new PendingCode(
                    user, ClientId, redirect, query["code_challenge"].ToString(), query["scope"].ToString(),
                    query["nonce"].FirstOrDefault(), DateTimeOffset.UtcNow + CodeLifetime);
            }
            return Results.Redirect(back + "code=" + code + "&state=" + Uri.EscapeDataString(clientState));
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var now = DateTimeOffset.UtcNow;
            if (form["client_id"] != ClientId)
            {
                return Error("invalid_client", "Unknown client_id.");
            }
            User user;
            string scope;
            string? nonce = null;
            string? refresh = null;
            lock (state.Gate)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        // A code is spent once, by the redirect and verifier it was issued for.
                        if (!state.Codes.Remove(form["code"].ToString(), out var pending) || pending.Expires <= now
                            || pending.RedirectUri != form["redirect_uri"]
                            || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != pending.Challenge)
                        {
                            return Error("invalid_grant", "The code is unknown, spent, expired, or not this redirect's and verifier's.");
                        }
                        (user, scope, nonce) = (pending.User, pending.Scope, pending.Nonce);
                        if (scope.Split(' ').Contains("offline_access"))
                        {
                            refresh = NewSecret();
                            state.RefreshTokens[refresh] = user;
                        }
                        break;
                    case "refresh_token":
                        if (!state.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out user!))
                        {
                            return Error("invalid_grant", "The refresh token is unknown or revoked.");
                        }
                        // Unlike OAuth 2.0, where a refresh that names no scope keeps the scope
                        // first granted, this stub ignores any scope sent and always answers with
                        // the full scope list, whatever the code grant asked for.
                        scope = "openid profile email offline_access";
                        break;
                    default:
                        return Error("unsupported_grant_type", "Only authorization_code and refresh_token are served.");
                }
            }

            var access = NewSecret();
            lock (state.Gate)
            {
                state.AccessTokens[access] = new AccessToken(user, now + accessLifetime);
            }
            var answer = new JsonObject
            {
                ["access_token"] = access,
                ["token_type"] = "Bearer",
                ["expires_in"] = (long)accessLifetime.TotalSeconds,
                ["id_token"] = IssueIdToken(Origin(request), user, nonce, now),
                ["scope"] = scope,
            };
            if (refresh is not null)
            {
                answer["refresh_token"] = refresh;
            }
            return Results.Json(answer);
        });
    }

    /// <summary>The claims of an id_token this provider issued, or null when its signature does not verify.</summary>
    public static JsonObject? ReadIdToken(string idToken)
    {
        var parts = idToken.Split('.');
        if (parts.Length != 3
            || !CryptographicOperations.FixedTimeEquals(Sign(parts[0] + "." + parts[1]), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }
        return JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
    }

    private static string IssueIdToken(string issuer, User user, string? nonce, DateTimeOffset now)
    {
        var claims = new JsonObject
        {
            ["iss"] = issuer,
            ["sub"] = user.Subject,
            ["aud"] = ClientId,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(10).ToUnixTimeSeconds(),
            ["email"] = user.Email,
            ["name"] = user.DisplayName,
        };
        if (nonce is not null)
        {
            claims["nonce"] = nonce;
        }
        var unsigned = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8)
            + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return unsigned + "." + Encoding.ASCII.GetString(Sign(unsigned));
    }

    private static byte[] Sign(string unsigned) =>
        Encoding.ASCII.GetBytes(Base64Url.EncodeToString(HMACSHA256.HashData(IdTokenKey, Encoding.ASCII.GetBytes(unsigned))));

    private static IResult Error(string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);
}
