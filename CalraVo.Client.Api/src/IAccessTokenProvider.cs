namespace CalraVo.Client.Api;

/// <summary>Hands out the bearer token for the next API call, refreshed as needed.</summary>
public interface IAccessTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken);
}
