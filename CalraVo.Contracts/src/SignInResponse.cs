/*
 * Immutable records nesting the API base URL, OIDC settings and relay settings into one
 * configuration.
 */
namespace CalraVo.Contracts;

public sealed record CalraVoConfiguration(
    Uri ApiBaseUrl,
    OidcConfiguration Oidc,
    RelayConfiguration Relay);

public sealed record OidcConfiguration(
    Uri Authority,
    string ClientId,
    IReadOnlyList<string> Scopes,
    string LoopbackRedirectPattern);
