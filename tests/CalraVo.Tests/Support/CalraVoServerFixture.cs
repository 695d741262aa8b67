using CalraVoServer.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: AssemblyFixture(typeof(CalraVo.Tests.Support.CalraVoServerFixture))]

namespace CalraVo.Tests.Support;

/// <summary>
/// The CalraVo server stand-in (stubs/CalraVoServer, with its OIDC provider) in this process on 127.0.0.1 and a free
/// port, its state in memory. One for the whole run; stopped at the end.
/// </summary>
public sealed class CalraVoServerFixture : IAsyncLifetime
{
    private WebApplication? app;

    /// <summary>The server's address, as the program is given it (e.g. <c>http://127.0.0.1:40123/</c>).</summary>
    public Uri Url { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        app = await CalraVoServerStandIn.StartAsync(["--urls", "http://127.0.0.1:0"]);
        Url = new Uri(app.Urls.First());
    }

    public async ValueTask DisposeAsync()
    {
        if (app is not null)
            await app.DisposeAsync();
    }
}
