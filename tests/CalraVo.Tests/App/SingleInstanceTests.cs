using CalraVo.Client.App.Platform;
using CalraVo.Client.Session;
using Xunit;

namespace CalraVo.Tests.App;

public sealed class SingleInstanceTests
{
    [Fact]
    public async Task ASecondStartHandsItsLinkToTheFirstAndLeaves()
    {
        var paths = new ClientPaths(Directory.CreateTempSubdirectory("instance-").FullName);
        using var first = SingleInstance.Claim(paths);
        Assert.NotNull(first);
        var received = new TaskCompletionSource<SpelunkLink>();
        await using var doorbell = SingleInstance.Listen(paths, comeForward: () => { }, openLink: link => received.TrySetResult(link));
        var link = new SpelunkLink("https://spelunk.example.test", Guid.NewGuid(), "web", "web.example.test");

        Assert.Null(SingleInstance.Claim(paths, link: link));
        Assert.Equal(link, await received.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
    }
}
