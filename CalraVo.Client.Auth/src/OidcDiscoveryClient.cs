/*
 * Fetches an issuer's OpenID Connect discovery document and turns it into provider metadata.
 * GetAsync optionally rejects non-HTTPS authorities, builds the well-known URL under the
 * authority's own path, downloads and parses the JSON, then has Read pull out the fields and
 * checks the declared issuer against the authority. A failed HTTP status, a missing or unusable
 * required endpoint and an issuer mismatch each raise OidcException.
 */
using System.Net.Http;
using System.Text.Json;

namespace CalraVo.Client.Auth;

/// <summary>
/// Reads OpenID Connect discovery metadata from an issuer.
/// </summary>
public sealed class OidcDiscoveryClient
{
    private const string DiscoveryPath = ".well-known/openid-configuration";

    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime stays with the caller.
    /// </summary>
    private readonly HttpClient http;

    public OidcDiscoveryClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<OidcProviderMetadata> GetAsync(
        Uri authority,
        bool requireHttps,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);

        if (requireHttps
            && !string.Equals(authority.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new OidcException(
                $"The authority '{authority}' is not HTTPS. Plaintext metadata is only ever " +
                "acceptable for local development.");
        }

        // Append the well-known path relative to the issuer. Without the
        // trailing slash, the authority's own path is dropped and discovery
        // lands on the host root instead.
        var issuerUri = authority.AbsoluteUri.EndsWith('/')
            ? authority
            : new Uri(authority.AbsoluteUri + "/");
        var discoveryUri = new Uri(issuerUri, DiscoveryPath);

        using var response = await http.GetAsync(discoveryUri, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new OidcException($"Discovery at '{discoveryUri}' returned {(int)response.StatusCode}.");

        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(content, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The discovery URI is passed only so error messages can name where the document came
        // from.
        var metadata = Read(document.RootElement, discoveryUri);

        // A document that does not declare the authority it was fetched from
        // is either misconfigured or spoofed. Accept neither.
        if (!IssuerMatches(metadata.Issuer, authority))
        {
            throw new OidcException(
                $"The discovery document at '{discoveryUri}' declares issuer '{metadata.Issuer}', " +
                $"which is not the authority '{authority}' it was fetched from.");
        }

        return metadata;
    }

    private static OidcProviderMetadata Read(JsonElement root, Uri discoveryUri)
    {
        var issuer = RequireUri(root, "issuer", discoveryUri);
        var authorization = RequireUri(root, "authorization_endpoint", discoveryUri);
        var token = RequireUri(root, "token_endpoint", discoveryUri);
        // Unlike the three endpoints above, a missing or unparsable jwks_uri yields null rather
        // than an error.
        var jwks = OptionalUri(root, "jwks_uri");
        // An absent list becomes empty, so callers see "no methods advertised" rather than null.
        var methods = ReadStrings(root, "code_challenge_methods_supported");

        return new OidcProviderMetadata(issuer, authorization, token, jwks, methods);
    }

    private static bool IssuerMatches(Uri issuer, Uri authority) =>
        string.Equals(
            issuer.AbsoluteUri.TrimEnd('/'),
            authority.AbsoluteUri.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);

    private static Uri RequireUri(JsonElement root, string name, Uri discoveryUri) =>
        OptionalUri(root, name)
        ?? throw new OidcException($"The discovery document at '{discoveryUri}' has no usable '{name}'.");

    /// <summary>
    /// Numbers, objects and relative strings such as "/token" all give null, not an exception.
    /// </summary>
    private static Uri? OptionalUri(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && Uri.TryCreate(element.GetString(), UriKind.Absolute, out var uri)
            ? uri
            : null;

    private static List<string> ReadStrings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
            return [];

        var values = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            // Non-string entries are dropped silently instead of failing the whole document.
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { } value)
                values.Add(value);
        }

        return values;
    }
}
