using System.Net;
using CalraVo.Client.App.Platform;
using CalraVo.Client.Session;
using CalraVo.Tests.Server;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.App;

public sealed class UpdateChannelTests
{
    [Fact]
    public async Task TheLinuxChannelFindsANewerVersionOnTheFeedAndDownloadsItsVerifiedPackage()
    {
        var feedFolder = Path.Combine(Path.GetDirectoryName(Accounts.BrowserFolder)!, "UpdateFeed");
        var port = ServerProcessFixture.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var file = Path.Combine(feedFolder, Path.GetFileName(context.Request.Url!.AbsolutePath));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file))
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                context.Response.Close();
            }
        });

        var channel = new LinuxUpdateChannel(new Uri($"http://127.0.0.1:{port}/latest.json"), "release", new HttpClient());
        var update = await channel.CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(new AvailableUpdate("99.0.0"), update);
        await channel.DownloadAsync(update!, null, TestContext.Current.CancellationToken);
        Assert.Null(await new LinuxUpdateChannel(new Uri($"http://127.0.0.1:{port}/latest.json"), "nightly", new HttpClient())
            .CheckAsync(TestContext.Current.CancellationToken));
    }
}
