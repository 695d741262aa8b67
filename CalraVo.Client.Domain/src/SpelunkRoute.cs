using System;
using System.Diagnostics.CodeAnalysis;

namespace CalraVo.Client.Domain;

/// <summary>
/// How a host is reached through Spelunk: the Spelunk origin's API base, the server there, and
/// whether the connection signs in through Spelunk (and with which signed-in device).
/// </summary>
public sealed record SpelunkRoute
{
    /// <summary>The Spelunk origin, an absolute http(s) URL without a trailing slash.</summary>
    public required string ApiBase { get; init; }

    /// <summary>The server at that origin the tunnel leads to.</summary>
    public required Guid ServerId { get; init; }

    /// <summary>Whether the connection signs in through Spelunk rather than with the host's own binding.</summary>
    public bool SignInThroughSpelunk { get; init; }

    /// <summary>The device that signed in to Spelunk for this route, when one did.</summary>
    public Guid? SignedInDeviceId { get; init; }

    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (!TryNormalizeApiBase(ApiBase, out _, out var failure))
        {
            reason = failure;
            return false;
        }

        if (ServerId == Guid.Empty)
        {
            reason = "A Spelunk route needs the server it leads to.";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Accepts an absolute http or https URL and returns it without its trailing slash, so paths
    /// can be appended to it.
    /// </summary>
    public static bool TryNormalizeApiBase(string? api, out string normalized, out string failure)
    {
        normalized = string.Empty;
        var text = api?.Trim();
        if (string.IsNullOrEmpty(text)
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
        {
            failure = $"'{api}' is not a Spelunk address: it must be an absolute http or https URL.";
            return false;
        }

        normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        failure = string.Empty;
        return true;
    }
}
