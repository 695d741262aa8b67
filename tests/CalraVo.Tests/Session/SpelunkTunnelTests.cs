using Xunit;
using System.Net;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;
using CalraVo.Crypto;
using CalraVo.Tests.Support;
using Spelunk.StandIn;

namespace CalraVo.Tests.Session;

public sealed class SpelunkTunnelTests(SshdFixture sshd)
{
    [Fact]
    public async Task AccountSignInOpensATunnelThatCarriesSshToTheLocalSshd()
    {
        var ct = TestContext.Current.CancellationToken;
        var serverId = Guid.NewGuid();
        await using var spelunk = await SpelunkStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", $"--SshPort={sshd.Port}", $"--SignInUser={SshdFixture.User}", $"--Servers={serverId}"],
            sshd.Authorize);
        var apiBase = spelunk.Urls.First();

        using var cache = ClientCacheFactory.ForMemory("spelunk-" + Guid.NewGuid().ToString("N"));
        await cache.MigrateAsync(ct);
        using var bundle = UserSecretBundle.Create(DateTimeOffset.UtcNow);
        using var protector = LocalCacheProtector.From(bundle);
        var store = new SpelunkSignInStore(cache, protector, TimeProvider.System);
        var accounts = new SpelunkAccounts(store, new FollowingBrowser(), TimeProvider.System);

        var record = await accounts.SignInAsync(apiBase, ct);
        // The token returned by SignInAsync is the same one the store keeps under apiBase.
        Assert.Equal(record.Token, (await store.FindAsync(apiBase, ct))?.Token);

        // Signing in through Spelunk: the platform lets a fresh key in and names the account.
        var signIn = SpelunkSignIn.Create();
        var tunnel = new SpelunkTunnel();
        var route = await tunnel.OpenAsync(apiBase, serverId, record.Token, 22, signIn, ct);
        var knownHosts = new InMemoryKnownHostStore();
        await knownHosts.TrustAsync(new HostKeyPresentation(SshdFixture.Host, sshd.Port, SshdFixture.HostKeyAlgorithm, sshd.HostKeyFingerprint), ct);
        // The SSH user comes from the route, and the credential comes from the key made by
        // SpelunkSignIn.Create.
        await using (var connection = await new SshNetConnectionFactory(knownHosts).ConnectAsync(
            new SshConnectionRequest(SshdFixture.Host, sshd.Port, route.User!, signIn.Credential) { Proxy = route.Proxy }, null, ct))
        {
            Assert.True(connection.IsConnected);
        }

        // Signing out ends the credential at the origin and on this machine.
        await accounts.SignOutAsync(record, ct);
        Assert.Null(await store.FindAsync(apiBase, ct));
        // Once the credential has ended, OpenAsync throws SpelunkTunnelException, which carries
        // the HTTP status of the refusal.
        var refused = await Assert.ThrowsAsync<SpelunkTunnelException>(
            () => tunnel.OpenAsync(apiBase, serverId, record.Token, sshd.Port, null, ct));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
