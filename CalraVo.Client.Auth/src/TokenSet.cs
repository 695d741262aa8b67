namespace CalraVo.Client.Auth;

/// <summary>The tokens produced by a completed sign-in.</summary>
public sealed record TokenSet(
    string AccessToken,
    string RefreshToken,
    string IdToken,
    DateTimeOffset ExpiresAtUtc,
    string Scope)
{
    /// <summary>True once the access token should be refreshed before reuse.</summary>
    public bool NeedsRefresh(TimeProvider clock, TimeSpan? margin = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // With the default 60 s margin, a token expiring at 12:00:00 needs refresh from 11:59:00
        // onward.
        return clock.GetUtcNow() + (margin ?? TimeSpan.FromSeconds(60)) >= ExpiresAtUtc;
    }
}
