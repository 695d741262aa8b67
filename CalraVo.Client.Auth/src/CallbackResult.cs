/*
 * Wraps the parsed SSO callback query parameters and exposes the OAuth response fields as lookups
 * that return null when a key is absent.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace CalraVo.Client.Auth;

/// <summary>
/// Result of an SSO callback — parsed query parameters.
/// </summary>
public sealed record CallbackResult(IReadOnlyDictionary<string, string> Parameters)
{
    /// <summary>
    /// GetValueOrDefault gives null rather than throwing when the key is missing.
    /// </summary>
    public string? Code => Parameters.GetValueOrDefault("code");
    public string? State => Parameters.GetValueOrDefault("state");
    public string? Error => Parameters.GetValueOrDefault("error");
    public string? ErrorDescription => Parameters.GetValueOrDefault("error_description");
}
