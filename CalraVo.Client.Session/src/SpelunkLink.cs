/*
 * Parses and formats `calravo` links that point at a server behind a Spelunk API. TryParse first
 * checks the whole URI shape, then reads the raw query through QueryOf and TryReadQuery. It
 * normalizes the api value with SpelunkRoute and requires a non-empty server GUID in "D" form. The
 * host is optional but must be valid if given, and the display name passes through Clean with
 * fallbacks. ToString writes the fields back as an escaped link in a fixed order, adding host only
 * when present.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Session;

/// <summary>
/// A Spelunk link names a server reachable through a Spelunk API as
/// <c>calravo://spelunk/connect?api=...&amp;server=...&amp;name=...&amp;host=...</c>.
/// </summary>
public sealed record SpelunkLink(
    string ApiBase,
    System.Guid ServerId,
    string Name,
    string? Host)
{
    /// <summary>The link's URI scheme.</summary>
    public const string Scheme = "calravo";

    /// <summary>Longest accepted link text.</summary>
    public const int MaxLength = 4096;

    /// <summary>Longest kept display name; longer names are cut.</summary>
    public const int MaxNameLength = 100;

    private const string Authority = "spelunk";
    private const string Path = "/connect";

    /// <summary>The host name, or a stand-in derived from the server id when the link carries none.</summary>
    public string Hostname => Host ?? $"spelunk-{ServerId}";

    /// <summary>Whether text has this link's scheme.</summary>
    public static bool LooksLikeOne(string text)
        => text is not null && text.StartsWith($"{Scheme}:", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact query grammar. Missing or repeated parameters are rejected; unknown ones are ignored.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SpelunkLink? link)
    {
        link = null;
        // The URI must be exactly scheme, spelunk authority and /connect path, with no user info,
        // explicit port or fragment. Any whitespace or control character anywhere rejects the text
        // before Uri parsing.
        if (text is null || text.Length > MaxLength ||
            text.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)) ||
            !System.Uri.TryCreate(text, System.UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, System.StringComparison.Ordinal) ||
            !string.Equals(uri.Host, Authority, System.StringComparison.Ordinal) ||
            uri.UserInfo.Length != 0 || !uri.IsDefaultPort ||
            !string.Equals(uri.AbsolutePath, Path, System.StringComparison.Ordinal) ||
            uri.Fragment.Length != 0 ||
            !TryReadQuery(QueryOf(text), out var parameters) ||
            !parameters.TryGetValue("api", out var api) ||
            !SpelunkRoute.TryNormalizeApiBase(api, out var normalizedApi, out _) ||
            !parameters.TryGetValue("server", out var server) ||
            !System.Guid.TryParseExact(server, "D", out var serverId) ||
            serverId == System.Guid.Empty)
            return false;

        string? host = null;
        if (parameters.TryGetValue("host", out var fallback))
        {
            // A host that is blank after trimming counts as absent. One over 253 characters, or
            // one CheckHostName cannot classify, fails the whole parse.
            var trimmed = fallback.Trim();
            if (trimmed.Length > 0)
            {
                if (trimmed.Length > 253 ||
                    System.Uri.CheckHostName(trimmed) == UriHostNameType.Unknown)
                    return false;
                host = trimmed;
            }
        }

        // Falls back to the host, then to a fixed label, when the name is missing or cleans to
        // nothing.
        var name = Clean(parameters.GetValueOrDefault("name")) ?? host ?? "Spelunk server";
        link = new SpelunkLink(normalizedApi, serverId, name, host);
        return true;
    }

    public override string ToString()
    {
        // EscapeDataString encodes '+' as %2B and spaces as %20, so TryReadQuery's plus-to-space
        // step leaves these values unchanged.
        var link = new StringBuilder($"{Scheme}://{Authority}{Path}?api={System.Uri.EscapeDataString(ApiBase)}")
            .Append($"&server={ServerId:D}")
            .Append($"&name={System.Uri.EscapeDataString(Name)}");
        if (Host is not null)
            link.Append($"&host={System.Uri.EscapeDataString(Host)}");
        return link.ToString();
    }

    private static bool TryReadQuery(string query, out Dictionary<string, string> parameters)
    {
        parameters = new(System.StringComparer.Ordinal);
        // The raw query is split before unescaping, so an encoded %26 stays inside its value. A
        // pair with no '=' yields an empty value.
        foreach (var pair in query.Split('&', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=', System.StringComparison.Ordinal);
            var name = separator < 0 ? pair : pair[..separator];
            var encoded = separator < 0 ? string.Empty : pair[(separator + 1)..];
            // Unknown names are skipped before decoding, so their bad escapes cannot fail the
            // parse. A repeated known name returns false through TryAdd.
            if (name is not ("api" or "server" or "name" or "host"))
                continue;

            string value;
            try { value = System.Uri.UnescapeDataString(encoded.Replace('+', ' ')); }
            catch (System.UriFormatException) { return false; }

            if (!parameters.TryAdd(name, value))
                return false;
        }
        return true;
    }

    private static string QueryOf(string text)
    {
        // Uses the raw text rather than uri.Query. The first '?' starts the query.
        var start = text.IndexOf('?', System.StringComparison.Ordinal);
        return start < 0 ? string.Empty : text[(start + 1)..];
    }

    private static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Control characters become spaces after trimming. A 150-character name keeps its first
        // 100 characters minus any trailing spaces, so the result may be shorter than
        // MaxNameLength.
        var sanitized = new string(name.Trim()
            .Select(character => char.IsControl(character) ? ' ' : character)
            .ToArray());
        return sanitized.Length <= MaxNameLength
            ? sanitized
            : sanitized[..MaxNameLength].TrimEnd();
    }
}
