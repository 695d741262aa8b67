/*
 * Checks two ways an SSH connection reaches the local sshd: directly, with the host key pinned in
 * the signed-in vault, and through the server's relay for a host saved with relay enabled. Both
 * tests build an SshNetConnectionFactory over a known-host store and an SshConnectionRequest with
 * the fixture's password. The relay test also hands the route's proxy to the request.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Session;

public sealed class RouteTests(CalraVoServerFixture server, SshdFixture sshd)
{
    [Fact]
    public async Task VaultKnownHostStorePinsTheHostKeyInTheVault()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var store = new VaultKnownHostStore();
        await store.OpenAsync(device.Session, ct);
        var connections = new SshNetConnectionFactory(store);
        var request = new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password));

        // The first connect has to fail because the store holds no pin yet. The exception carries
        // the presented key, which TrustAsync stores so that the second connect succeeds.
        var unknown = await Assert.ThrowsAsync<SshHostKeyUnknownException>(() => connections.ConnectAsync(request, null, ct));
        await store.TrustAsync(unknown.Presentation, ct);
        await using (var connection = await connections.ConnectAsync(request, null, ct))
            Assert.True(connection.IsConnected);

        // Trusting wrote exactly one known-host entry into the active vault, and that entry holds
        // the sshd port and its fingerprint.
        var pin = Assert.Single((await device.Session.KnownHosts.ListAsync(device.Session.ActiveVaultId, ct)).Items);
        Assert.Equal((sshd.Port, sshd.HostKeyFingerprint), (pin.Secret.Port, pin.Secret.Fingerprint));
    }

    [Fact]
    public async Task TheServerRelayCarriesAnSshSessionToTheLocalSshd()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var vault = device.Session.ActiveVaultId;
        var hostId = await device.Session.Hosts.CreateAsync(vault, new HostSecret
        {
            Label = "relayed", Hostname = SshdFixture.Host, Port = sshd.Port, RelayEnabled = true
        }, ct);
        // The host is pushed with SyncAsync before the relay's OpenAsync asks for it by hostId.
        await device.Session.SyncAsync(device.Server.Sync, vault, ct);

        await using var route = await device.Server.Relay.OpenAsync(hostId, ct);
        var knownHosts = new InMemoryKnownHostStore();
        await knownHosts.TrustAsync(new HostKeyPresentation(SshdFixture.Host, sshd.Port, SshdFixture.HostKeyAlgorithm, sshd.HostKeyFingerprint), ct);
        await using var connection = await new SshNetConnectionFactory(knownHosts).ConnectAsync(
            new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password)) { Proxy = route.Proxy },
            null, ct);

        Assert.True(connection.IsConnected);
        // Failure stays null when the route carried the session without an error.
        Assert.Null(route.Failure);
    }
}
