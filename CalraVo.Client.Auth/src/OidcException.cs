namespace CalraVo.Client.Auth;

/// <summary>Failures of the browser authorization flow.</summary>
public sealed class OidcException : Exception
{
    /// <summary>
    /// Pass errorCode only for server-reported failures; local failures leave it null.
    /// </summary>
    public OidcException(string message, string? errorCode = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>An OAuth error code, when the failure came from the authorization server.</summary>
    public string? ErrorCode { get; }
}
