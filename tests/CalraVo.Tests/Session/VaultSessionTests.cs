/*
 * Drives the vault session between devices against the test server. The first test signs one
 * account in twice and creates a host on the first device. It syncs that host to the second
 * device, then edits it on both sides: changes to different fields merge, and a field changed on
 * both sides is recorded as a conflict. The second test creates a team vault, shares it with a
 * second account and rekeys it. It then checks that the member can still read the host after
 * refreshing and syncing.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Contracts;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Session;

public sealed class VaultSessionTests(CalraVoServerFixture server)
{
    [Fact]
    public async Task AHostMadeOfflineReachesTheSecondDeviceAndEditsOnBothSidesMerge()
    {
        var ct = TestContext.Current.CancellationToken;
        var account = Device.NewAccount();
        await using var first = await Device.SignInAsync(server.Url, account, ct);
        await using var second = await Device.SignInAsync(server.Url, account, ct);
        var vault = first.Session.ActiveVaultId;

        var hostId = await first.Session.Hosts.CreateAsync(vault, new HostSecret { Label = "web", Hostname = "web.internal" }, ct);
        // Order matters here: the first device pushes before the second pulls, so the second
        // device sees the host.
        await first.Session.SyncAllAsync(first.Server.Sync, ct);
        await second.Session.SyncAllAsync(second.Server.Sync, ct);
        var host = Assert.Single((await second.Session.Hosts.ListAsync(vault, ct)).Items);
        Assert.Equal((hostId, "web.internal"), (host.EntityId, host.Secret.Hostname));

        // Different fields merge; the user name is changed on both and clashes.
        await first.Session.Hosts.UpdateAsync(vault, hostId, host.Secret with { Label = "web (first)", Username = "alice" }, ct);
        await second.Session.Hosts.UpdateAsync(vault, hostId, host.Secret with { Port = 2222, Username = "bob" }, ct);
        // Three syncs are needed. The first pushes its own edit, the second pushes its edit and
        // pulls the first's, and the last lets the first device pick up the second device's port.
        await first.Session.SyncAllAsync(first.Server.Sync, ct);
        await second.Session.SyncAllAsync(second.Server.Sync, ct);
        await first.Session.SyncAllAsync(first.Server.Sync, ct);

        var merged = Assert.Single((await first.Session.Hosts.ListAsync(vault, ct)).Items).Secret;
        // Label comes from the first device and Port from the second. Username was changed on both
        // sides, so only one value survives, and the second device records a FieldOverridden
        // conflict for it.
        Assert.Equal(("web (first)", 2222), (merged.Label, merged.Port));
        Assert.Equal(merged, Assert.Single((await second.Session.Hosts.ListAsync(vault, ct)).Items).Secret);
        var conflict = Assert.Single(await second.Session.ReadConflictsAsync(ct));
        Assert.Equal((hostId, ConflictKind.FieldOverridden), (conflict.EntityId, conflict.Kind));
        // After the final syncs, the second device has nothing left waiting to be pushed.
        Assert.Equal(0, await second.Session.PendingChangeCountAsync(ct));
    }

    [Fact]
    public async Task ATeamVaultIsCreatedSharedAndRekeyed()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var owner = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        await using var member = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var memberId = member.Session.Profile.UserId;
        // The slug takes eight hex characters of a new Guid, so repeated runs don't ask for the
        // same slug.
        var team = await owner.Server.Teams.CreateTeamAsync(new CreateTeamRequest(Guid.NewGuid(), "Ops", "ops-" + Guid.NewGuid().ToString("N")[..8], null), ct);

        var vault = await owner.Session.CreateTeamVaultAsync(owner.Server.Teams, team.TeamId, "Ops", ct);
        await owner.Session.Hosts.CreateAsync(vault.VaultId, new HostSecret { Label = "db", Hostname = "db.internal" }, ct);
        await owner.Session.SyncAsync(owner.Server.Sync, vault.VaultId, ct);
        // Shared is false with a Message when sharing fails, and the message is passed to the
        // assertion so a failure shows why.
        var shared = await owner.Session.ShareVaultAsync(owner.Server.Grants, owner.Server.Directory, vault.VaultId, memberId, ct);
        Assert.True(shared.Shared, shared.Message);
        // RefreshVaultsAsync returns how many vaults the member can newly read, which is one here.
        Assert.Equal(1, await member.Session.RefreshVaultsAsync(member.Server.Account, ct));

        var rekey = await owner.Session.RekeyVaultAsync(owner.Server.Grants, owner.Server.Directory, owner.Server.Sync, vault.VaultId, [memberId], ct);

        Assert.True(rekey.Rotated, rekey.Failure?.Message);
        // Rekeying moves the vault to key generation 2 and shares the new key only with the single
        // member listed.
        Assert.Equal((2u, memberId), (rekey.KeyGeneration, Assert.Single(rekey.Shared)));
        Assert.True(rekey.Sealed);
        await member.Session.RefreshVaultsAsync(member.Server.Account, ct);
        // The member refreshes to get the new key before syncing, then reads the host that was
        // created before the rekey.
        await member.Session.SyncAsync(member.Server.Sync, vault.VaultId, ct);
        Assert.Equal("db.internal", Assert.Single((await member.Session.Hosts.ListAsync(vault.VaultId, ct)).Items).Secret.Hostname);
    }
}
