using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Contracts;
using Xunit;

namespace CalraVo.Tests.Sync;

public sealed class SyncTests
{
    private static readonly Guid VaultId = Guid.NewGuid();
    private readonly InTestSyncServer server = new();
    private readonly byte[] vaultKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task AHostCreatedOfflineReachesTheSecondDevice()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        using SyncDevice b = await SyncDevice.StartAsync(server, VaultId, vaultKey);

        Guid id = await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        await a.Engine.SyncAsync(VaultId, Ct);
        SyncReport pulled = await b.Engine.SyncAsync(VaultId, Ct);

        VaultItem<HostSecret> host = Assert.Single((await b.Hosts.ListAsync(VaultId, Ct)).Items);
        Assert.Equal((id, "web", false), (host.EntityId, host.Secret.Label, host.HasUnsyncedChanges));
        Assert.Equal(1, pulled.Pulled);
        Assert.Empty(await a.Outbox.ListAllAsync(VaultId, Ct));
    }

    [Fact]
    public async Task EditsOnBothDevicesMergeAndAFieldClashIsRecorded()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        using SyncDevice b = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        Guid id = await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        await a.Engine.SyncAsync(VaultId, Ct);
        await b.Engine.SyncAsync(VaultId, Ct);

        await a.Hosts.UpdateAsync(VaultId, id, Host("web") with { Hostname = "a.example.test", Notes = "from a" }, Ct);
        await b.Hosts.UpdateAsync(VaultId, id, Host("web") with { Hostname = "b.example.test", Username = "bob" }, Ct);
        await a.Engine.SyncAsync(VaultId, Ct);
        SyncReport merged = await b.Engine.SyncAsync(VaultId, Ct);
        await a.Engine.SyncAsync(VaultId, Ct);

        StoredConflict clash = Assert.Single(await b.Conflicts.ListAsync(VaultId, includeAcknowledged: false, Ct));
        Assert.Equal((ConflictKind.FieldOverridden, id), (clash.Kind, clash.EntityId));
        Assert.Equal(1, merged.Merged);
        HostSecret onA = Assert.Single((await a.Hosts.ListAsync(VaultId, Ct)).Items).Secret;
        HostSecret onB = Assert.Single((await b.Hosts.ListAsync(VaultId, Ct)).Items).Secret;
        Assert.Equal(("from a", "bob"), (onA.Notes, onA.Username));
        Assert.Equal(onA.Hostname, onB.Hostname);
    }

    [Fact]
    public async Task ADeleteAgainstAnEditResurrectsTheEditedCopy()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        using SyncDevice b = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        Guid id = await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        await a.Engine.SyncAsync(VaultId, Ct);
        await b.Engine.SyncAsync(VaultId, Ct);

        await a.Hosts.DeleteAsync(VaultId, id, Ct);
        await b.Hosts.UpdateAsync(VaultId, id, Host("web") with { Notes = "kept" }, Ct);
        await a.Engine.SyncAsync(VaultId, Ct);
        SyncReport report = await b.Engine.SyncAsync(VaultId, Ct);
        await a.Engine.SyncAsync(VaultId, Ct);

        Assert.Equal(1, report.Resurrected);
        Assert.Equal(ConflictKind.RemoteDeleteResurrected,
            Assert.Single(await b.Conflicts.ListAsync(VaultId, includeAcknowledged: false, Ct)).Kind);
        HostSecret restored = Assert.Single((await a.Hosts.ListAsync(VaultId, Ct)).Items, item => item.EntityId != id).Secret;
        Assert.Equal(("web (restored)", "kept"), (restored.Label, restored.Notes));
    }

    [Fact]
    public async Task AfterARekeyTheResealerMovesItemsToTheNewGeneration()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        Guid id = await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        await a.Engine.SyncAsync(VaultId, Ct);

        byte[] next = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        server.KeyGeneration = 2;
        a.Keyring.Adopt(VaultId, [.. next], 2);
        ResealReport report = await a.Resealer.ResealAsync(VaultId, Ct);

        Assert.Equal((2u, 1, true), (report.KeyGeneration, report.Resealed, report.Complete));
        StoredItem? item = await a.Items.FindAsync(VaultId, SyncEntityType.Host, id, Ct);
        Assert.Equal((2u, 2), (item?.Payload.KeyGeneration, item?.Version));
        using SyncDevice b = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        b.Keyring.Adopt(VaultId, [.. next], 2);
        await b.Engine.SyncAsync(VaultId, Ct);
        Assert.Equal("web", Assert.Single((await b.Hosts.ListAsync(VaultId, Ct)).Items).Secret.Label);
    }

    [Fact]
    public async Task AChangeQueuedBeforeARekeyIsResealedAndSentOnce()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        Guid id = await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        a.Keyring.Adopt(VaultId, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32), 2);
        server.KeyGeneration = 2;

        SyncReport report = await a.Engine.SyncAsync(VaultId, Ct);

        Assert.Equal(1, report.Pushed);
        Assert.Empty(await a.Outbox.ListAllAsync(VaultId, Ct));
        StoredItem? item = await a.Items.FindAsync(VaultId, SyncEntityType.Host, id, Ct);
        Assert.Equal((2u, 1), (item?.Payload.KeyGeneration, item?.Version));
    }

    [Fact]
    public async Task ARefusedCursorResyncsFromTheStartAndPrunesWhatTheServerNoLongerHolds()
    {
        using SyncDevice a = await SyncDevice.StartAsync(server, VaultId, vaultKey);
        await a.Hosts.CreateAsync(VaultId, Host("web"), Ct);
        await a.Engine.SyncAsync(VaultId, Ct);

        server.Reset();
        SyncReport report = await a.Engine.SyncAsync(VaultId, Ct);

        Assert.Equal((true, 1), (report.ResyncedFromStart, report.Pruned));
        Assert.Empty((await a.Hosts.ListAsync(VaultId, Ct)).Items);
    }

    private static HostSecret Host(string label) => new() { Label = label, Hostname = "example.test" };
}
