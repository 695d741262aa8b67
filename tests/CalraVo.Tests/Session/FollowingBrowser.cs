using CalraVo.Client.Auth;

namespace CalraVo.Tests.Session;

/// <summary>
/// Stands in for the system browser: follows a sign-in page's redirects to the app's loopback callback, without
/// waiting, as a browser runs beside the app. An account named here is asked for with login_hint.
/// </summary>
internal sealed class FollowingBrowser(string? account = null) : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken cancellationToken)
    {
        var target = account is null ? url : new Uri(url + "&login_hint=" + Uri.EscapeDataString(account));
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            using var _ = await http.GetAsync(target, cancellationToken);
        }, cancellationToken);
        return Task.CompletedTask;
    }
}
