namespace CalraVo.Client.Auth;

/// <summary>The subset of OpenID Provider Metadata the authorization-code-plus-PKCE flow requires.</summary>
public sealed record OidcProviderMetadata(
    Uri Issuer,
    Uri AuthorizationEndpoint,
    Uri TokenEndpoint,
    Uri JwksUri,
    IReadOnlyList<string> CodeChallengeMethodsSupported);
