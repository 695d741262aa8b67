using System.Net;
using CalraVo.Client.Auth;
using Xunit;

namespace CalraVo.Tests.Auth;

public sealed class LoopbackCallbackTests
{
    [Fact]
    public async Task The_listener_answers_other_paths_with_404_and_returns_the_callback_query()
    {
        CancellationToken ct = TestContext.Current.CancellationToken;
        using var listener = new LoopbackCallbackListener("/callback");
        using var http = new HttpClient();
        Task<CallbackResult> waiting = listener.WaitForCallbackAsync("<p>done</p>", ct);

        using HttpResponseMessage favicon = await http.GetAsync(new Uri(listener.RedirectUri, "/favicon.ico"), ct);
        using HttpResponseMessage callback = await http.GetAsync(listener.RedirectUri + "?code=a%2Fb&state=xyz", ct);
        CallbackResult result = await waiting;

        Assert.Equal(HttpStatusCode.NotFound, favicon.StatusCode);
        Assert.Equal("<p>done</p>", await callback.Content.ReadAsStringAsync(ct));
        Assert.Equal(("a/b", "xyz"), (result.Code, result.State));
    }
}
