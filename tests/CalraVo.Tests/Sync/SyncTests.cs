/*
 * Runs the client sync engine end to end against a shared test server. Each test enrolls a fresh
 * account and starts one or two SyncDevice instances on its personal vault. It changes host
 * secrets through a device's Hosts store, then calls Engine.SyncAsync or Resealer.ResealAsync. The
 * assertions check the returned reports, recorded conflicts, the outbox, and the versions and key
 * generations of stored items. RekeyAsync raises the vault to generation 2 on the server and in
 * one device's keyring, so tests can check how existing and queued items end up under the new key.
 */
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Contracts;
using CalraVo.Crypto;
using CalraVo.Tests.Server;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Sync;

public sealed class SyncTests(CalraVoServerFixture server)
{
    /// <summary>
    /// Every async call gets the running xUnit test's token.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task ADeleteAgainstAnEditResurrectsTheEditedCopy()
    {
        (Enrolled account, SyncDevice a, SyncDevice b) = await TwoDevicesAsync();
        Guid vault = account.PersonalVaultId;
        using (a)
        using (b)
        {
            Guid id = await a.Hosts.CreateAsync(vault, Host("web"), Ct);
            // Both devices sync after the create, so b holds the item before either side changes
            // it.
            await a.Engine.SyncAsync(vault, Ct);
            await b.Engine.SyncAsync(vault, Ct);

            // Neither change is synced yet, so a's delete and b's edit race on the same id.
            await a.Hosts.DeleteAsync(vault, id, Ct);
            await b.Hosts.UpdateAsync(vault, id, Host("web") with { Notes = "kept" }, Ct);
            // a pushes its delete first, so b's sync meets a remote delete against its local edit.
            // a's final sync then pulls whatever b sent in response.
            await a.Engine.SyncAsync(vault, Ct);
            SyncReport report = await b.Engine.SyncAsync(vault, Ct);
            await a.Engine.SyncAsync(vault, Ct);

            Assert.Equal(1, report.Resurrected);
            Assert.Equal(ConflictKind.RemoteDeleteResurrected,
                Assert.Single(await b.Conflicts.ListAsync(vault, includeAcknowledged: false, Ct)).Kind);
            VaultItem<HostSecret> restored = Assert.Single((await a.Hosts.ListAsync(vault, Ct)).Items);
            // The resurrected copy gets a new entity id, and its label gains a " (restored)"
            // suffix.
            Assert.NotEqual(id, restored.EntityId);
            Assert.Equal(("web (restored)", "kept"), (restored.Secret.Label, restored.Secret.Notes));
        }
    }

    [Fact]
    public async Task AnEditWithoutAnAncestorKeepsItsValuesAndNamesTheServersThatDiffered()
    {
        (Enrolled account, SyncDevice a, SyncDevice b) = await TwoDevicesAsync();
        Guid vault = account.PersonalVaultId;
        using (a)
        using (b)
        {
            Guid id = await a.Hosts.CreateAsync(vault, Host("web"), Ct);
            await a.Engine.SyncAsync(vault, Ct);
            // b has never synced, so it edits the id with no local base copy. Its values differ
            // from the server's only in Notes, which is why the summary names just that field.
            await b.Hosts.UpdateAsync(vault, id, Host("web") with { Notes = "local" }, Ct);

            await b.Engine.SyncAsync(vault, Ct);

            Assert.Equal("local", Assert.Single((await b.Hosts.ListAsync(vault, Ct)).Items).Secret.Notes);
            StoredConflict conflict = Assert.Single(await b.Conflicts.ListAsync(vault, includeAcknowledged: false, Ct));
            Assert.EndsWith("differed in: Notes.", ConflictDetails.TryRead(conflict.Detail)?.Summary);
        }
    }

    [Fact]
    public async Task AfterARekeyTheResealerMovesItemsToTheNewGeneration()
    {
        Enrolled account = await Accounts.EnrollAsync(server.Url, Ct);
        Guid vault = account.PersonalVaultId;
        using SyncDevice a = await SyncDevice.StartAsync(account.Api, vault, account.Outcome.PersonalVaultKey);
        Guid id = await a.Hosts.CreateAsync(vault, Host("web"), Ct);
        await a.Engine.SyncAsync(vault, Ct);

        // The item is already on the server under generation 1 when the vault moves to generation
        // 2.
        byte[] next = await RekeyAsync(account, a);
        ResealReport report = await a.Resealer.ResealAsync(vault, Ct);

        Assert.Equal((2u, 1, true), (report.KeyGeneration, report.Resealed, report.Complete));
        StoredItem? item = await a.Items.FindAsync(vault, SyncEntityType.Host, id, Ct);
        // Version 1 came from the first push, and the reseal wrote version 2.
        Assert.Equal((2u, 2), (item?.Payload.KeyGeneration, item?.Version));
        using SyncDevice b = await SyncDevice.StartAsync(account.Api, vault, next, generation: 2);
        await b.Engine.SyncAsync(vault, Ct);
        Assert.Equal("web", Assert.Single((await b.Hosts.ListAsync(vault, Ct)).Items).Secret.Label);
    }

    [Fact]
    public async Task AChangeQueuedBeforeARekeyIsResealedAndSentOnce()
    {
        Enrolled account = await Accounts.EnrollAsync(server.Url, Ct);
        Guid vault = account.PersonalVaultId;
        using SyncDevice a = await SyncDevice.StartAsync(account.Api, vault, account.Outcome.PersonalVaultKey);
        Guid id = await a.Hosts.CreateAsync(vault, Host("web"), Ct);
        // The create is still waiting in the outbox when the rekey happens.
        await RekeyAsync(account, a);

        SyncReport report = await a.Engine.SyncAsync(vault, Ct);

        Assert.Equal(1, report.Pushed);
        Assert.Empty(await a.Outbox.ListAllAsync(vault, Ct));
        StoredItem? item = await a.Items.FindAsync(vault, SyncEntityType.Host, id, Ct);
        // Generation 2 at version 1 means the change was sealed under the new key before its only
        // push.
        Assert.Equal((2u, 1), (item?.Payload.KeyGeneration, item?.Version));
    }

    [Fact]
    public async Task ARefusedCursorResyncsFromTheStartAndPrunesWhatTheServerNoLongerHolds()
    {
        Enrolled account = await Accounts.EnrollAsync(server.Url, Ct);
        Guid vault = account.PersonalVaultId;
        using SyncDevice a = await SyncDevice.StartAsync(account.Api, vault, account.Outcome.PersonalVaultKey);
        await a.Hosts.CreateAsync(vault, Host("web"), Ct);
        await a.Engine.SyncAsync(vault, Ct);
        StoredItem kept = Assert.Single(await a.Items.ListAsync(vault, SyncEntityType.Host, includeDeleted: false, Ct));
        // Adds a local copy under an id the server never received.
        await a.Items.SaveAsync(kept with { EntityId = Guid.NewGuid() }, Ct);
        // Replaces the stored cursor with one the server will refuse.
        await a.SyncState.SaveAsync((await a.SyncState.ReadAsync(vault, Ct)) with { Cursor = "not-a-cursor" }, Ct);

        SyncReport report = await a.Engine.SyncAsync(vault, Ct);

        Assert.Equal((true, 1), (report.ResyncedFromStart, report.Pruned));
        // Only the made-up copy is pruned, and the synced original stays.
        Assert.Equal(kept.EntityId, Assert.Single((await a.Hosts.ListAsync(vault, Ct)).Items).EntityId);
    }

    private async Task<(Enrolled, SyncDevice, SyncDevice)> TwoDevicesAsync()
    {
        Enrolled account = await Accounts.EnrollAsync(server.Url, Ct);
        byte[] key = account.Outcome.PersonalVaultKey;
        return (account,
            await SyncDevice.StartAsync(account.Api, account.PersonalVaultId, key),
            await SyncDevice.StartAsync(account.Api, account.PersonalVaultId, key));
    }

    /// <summary>Raises the vault to key generation 2 on the server and hands the device the new key.</summary>
    private static async Task<byte[]> RekeyAsync(Enrolled account, SyncDevice device)
    {
        Guid vault = account.PersonalVaultId;
        byte[] next = VaultKeys.Create();
        // The new key is wrapped to the account's encryption public key, passing the vault id and
        // generation 2.
        await account.Api.RekeyVaultAsync(vault, new RekeyVaultRequest(
            2, VaultKeys.WrapTo(next, account.Outcome.Bundle.EncryptionPublicKey, vault, 2), new byte[64], DateTimeOffset.UtcNow), Ct);
        // The spread builds a fresh array, so the keyring and the caller do not share the same
        // byte array.
        device.Keyring.Adopt(vault, [.. next], 2);
        return next;
    }

    /// <summary>
    /// Every host uses the same hostname, so tests vary only Label and Notes.
    /// </summary>
    private static HostSecret Host(string label) => new() { Label = label, Hostname = "example.test" };
}
