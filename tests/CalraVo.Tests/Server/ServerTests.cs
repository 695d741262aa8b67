using System.Net;
using System.Security.Cryptography;
using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Client.Session;
using CalraVo.Contracts;
using CalraVo.Crypto;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Server;

/// <summary>
/// Each test enrolls fresh accounts, so the tests can share the server fixture in any order.
/// </summary>
public sealed class ServerTests(CalraVoServerFixture server)
{
    [Fact]
    public async Task OidcClientSignsInThroughTheSystemOpenerAndRefreshes()
    {
        var ct = TestContext.Current.CancellationToken;
        // As for the program: the browser stand-in is the xdg-open that SystemBrowserLauncher finds first on PATH.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(Accounts.BrowserFolder + ":", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", Accounts.BrowserFolder + ":" + path);

        var (oidc, tokens) = await Accounts.SignInAsync(server.Url, new SystemBrowserLauncher(), ct);
        var refreshed = await oidc.RefreshAsync(tokens.RefreshToken, ct);

        Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
        var me = await Accounts.Api(server.Url, refreshed.AccessToken).GetMeAsync(ct);
        Assert.Equal(("tester@calravo.test", true), (me.Email, me.EnrollmentRequired));
        // A made-up refresh token is refused, and the OIDC error code comes through as ErrorCode.
        var revoked = await Assert.ThrowsAsync<OidcException>(() => oidc.RefreshAsync("not-a-refresh-token", ct));
        Assert.Equal("invalid_grant", revoked.ErrorCode);
    }

    [Fact]
    public async Task MeEchoesTheEnrolledKeyWrapAndThePersonalVault()
    {
        var ct = TestContext.Current.CancellationToken;
        var account = await Accounts.EnrollAsync(server.Url, ct);

        var me = await account.Api.GetMeAsync(ct);

        Assert.False(me.EnrollmentRequired);
        var kdf = me.KdfParameters!;
        // The master key is derived from the parameters the server echoes back, not from the
        // profile the client used. A wrong echo therefore fails to open the bundle.
        using var master = MasterKey.Derive(Accounts.Passphrase, kdf.Salt, Argon2Profile.FromStoredParameters(kdf.MemoryKibibytes, kdf.Passes, kdf.Parallelism));
        using var bundle = master.TryOpenBundle(me.WrappedPrivateKey!, DshAad.UserSecretBundle(me.UserId));
        Assert.Equal(account.Outcome.Bundle.EncryptionPublicKey, bundle.EncryptionPublicKey);
        var vault = Assert.Single(me.Vaults);
        // A personal vault starts at key generation 1.
        Assert.Equal((account.PersonalVaultId, true, 1u), (vault.VaultId, vault.IsPersonal, vault.KeyGeneration));
        Assert.Equal(account.Outcome.PersonalVaultKey, VaultKeys.TryUnwrap(bundle.EncryptionKey, vault.WrappedVaultKey, vault.VaultId, 1));
    }

    [Fact]
    public async Task ASecondUserFoundInTheDirectoryVerifiesAgainstTheKeyLog()
    {
        var ct = TestContext.Current.CancellationToken;
        var alice = await Accounts.EnrollAsync(server.Url, ct);
        var bob = await Accounts.EnrollAsync(server.Url, ct);

        var entry = Assert.Single(await alice.Api.LookupByEmailAsync(bob.Email, ct));
        // The directory entry is checked against the key log that Alice reads herself, not taken
        // on the directory's word alone.
        var verdict = KeyLogAudit.Verify(await KeyLogAudit.ReadAsync(alice.Api, ct), entry);

        Assert.True(verdict.IsVerified, verdict.Message);
        Assert.Equal(bob.Outcome.Response.Fingerprint, verdict.Recipient!.Fingerprint);
        Assert.Equal(bob.UserId, (await alice.Api.LookupByIdAsync(bob.UserId, ct))?.UserId);
    }

    [Fact]
    public async Task ASharedVaultOpensForTheRecipientAndARekeyKeepsThePriorWrap()
    {
        var ct = TestContext.Current.CancellationToken;
        var alice = await Accounts.EnrollAsync(server.Url, ct);
        var bob = await Accounts.EnrollAsync(server.Url, ct);
        var vaultId = alice.PersonalVaultId;
        var key = alice.Outcome.PersonalVaultKey;
        var entry = (await alice.Api.LookupByIdAsync(bob.UserId, ct))!;

        // Wraps the generation-1 vault key to the public key the directory returned for Bob.
        await alice.Api.IssueVaultGrantAsync(vaultId, new IssueVaultGrantRequest(
            bob.UserId, entry.Fingerprint, 1, VaultKeys.WrapTo(key, entry.EncryptionPublicKey, vaultId, 1), [], new byte[64], DateTimeOffset.UtcNow), ct);
        var shared = (await bob.Api.GetMeAsync(ct)).Vaults.Single(v => v.VaultId == vaultId);
        Assert.Equal(key, VaultKeys.TryUnwrap(bob.Outcome.Bundle.EncryptionKey, shared.WrappedVaultKey, vaultId, 1));

        // The rekey to generation 2 wraps a new key to Alice only, so Bob's grant is left awaiting
        // a rewrap.
        var rekey = new RekeyVaultRequest(2, VaultKeys.WrapTo(VaultKeys.Create(), alice.Outcome.Bundle.EncryptionPublicKey, vaultId, 2), new byte[64], DateTimeOffset.UtcNow);
        var rekeyed = await alice.Api.RekeyVaultAsync(vaultId, rekey, ct);

        Assert.Equal(2u, rekeyed.KeyGeneration);
        // The generation-1 wrap is kept, so Alice can still open data that was sealed under the
        // earlier key.
        var prior = Assert.Single(rekeyed.PriorKeyWraps);
        Assert.Equal(key, VaultKeys.TryUnwrap(alice.Outcome.Bundle.EncryptionKey, prior.WrappedKey, vaultId, prior.KeyGeneration));
        var grants = await alice.Api.ListVaultGrantsAsync(vaultId, ct);
        Assert.Equal(VaultGrantState.AwaitingRewrap, grants.Grants.Single(g => g.RecipientUserId == bob.UserId).State);
        // Sending the same generation-2 rekey again conflicts, because the vault is already at
        // generation 2.
        var stale = await Assert.ThrowsAsync<CalraVoApiException>(() => alice.Api.RekeyVaultAsync(vaultId, rekey, ct));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task APushIsPulledAStaleVersionConflictsWithTheServersCopyAndABadCursorIsRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        var account = await Accounts.EnrollAsync(server.Url, ct);
        var vaultId = account.PersonalVaultId;
        var hostId = Guid.NewGuid();

        var applied = Assert.Single((await account.Api.SyncPushAsync(vaultId, Push(hostId), ct)).Results);
        // A null cursor pulls from the start, limited to host entities.
        var pulled = await account.Api.SyncPullAsync(vaultId, new SyncPullRequest(null, 500, [SyncEntityType.Host]), ct);
        // The same host is pushed again as a new entity while it already exists at version 1. The
        // server rejects it and returns its own copy.
        var stale = Assert.Single((await account.Api.SyncPushAsync(vaultId, Push(hostId), ct)).Results);

        Assert.Equal((SyncOperationStatus.Applied, 1), (applied.Status, applied.Version));
        var change = Assert.Single(pulled.Changes);
        Assert.Equal((hostId, 1, applied.ChangeSequence), (change.EntityId, change.Version, change.ChangeSequence));
        Assert.Equal((SyncOperationStatus.Conflict, 1, hostId), (stale.Status, stale.ServerEntity?.Version, stale.ServerEntity?.EntityId));
        // The conflicting push recorded no change, so pulling from the cursor returns nothing.
        Assert.Empty((await account.Api.SyncPullAsync(vaultId, new SyncPullRequest(pulled.NextCursor, 500, null), ct)).Changes);
        var refused = await Assert.ThrowsAsync<CalraVoApiException>(
            () => account.Api.SyncPullAsync(vaultId, new SyncPullRequest("not-a-cursor", 500, null), ct));
        Assert.Equal(ProblemCodes.InvalidCursor, refused.Code);
    }

    [Fact]
    public async Task VaultEventStreamReceivesANoticeAfterAPush()
    {
        var ct = TestContext.Current.CancellationToken;
        var account = await Accounts.EnrollAsync(server.Url, ct);
        using var events = new VaultEventStream(server.Url, new Accounts.Bearer(account.Tokens.AccessToken), TimeProvider.System);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second limit makes a missing notice fail the test instead of hanging it.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // The test waits for Hello before pushing, so the stream is connected before the change
        // happens.
        Assert.Equal(VaultEventKinds.Hello, (await events.ReadAsync(timeout.Token)).Type);

        await account.Api.SyncPushAsync(account.PersonalVaultId, Push(Guid.NewGuid()), ct);

        var notice = await events.ReadAsync(timeout.Token);
        Assert.Equal((VaultEventKinds.VaultChanged, account.PersonalVaultId), (notice.Type, notice.VaultId));
    }

    [Fact]
    public async Task NoRelayTicketIsIssuedForAHostWithTheRelayOff()
    {
        var ct = TestContext.Current.CancellationToken;
        var account = await Accounts.EnrollAsync(server.Url, ct);
        var hostId = Guid.NewGuid();
        // The pushed host carries default plaintext fields, which leave the relay off.
        await account.Api.SyncPushAsync(account.PersonalVaultId, Push(hostId), ct);

        var refused = await Assert.ThrowsAsync<ServerRelayException>(() => new ServerRelay(account.Api).OpenAsync(hostId, ct));

        // ServerRelay wraps the API error, so the problem code is read from the inner exception.
        Assert.Equal(ProblemCodes.RelayTargetRejected, Assert.IsType<CalraVoApiException>(refused.InnerException).Code);
    }

    [Fact]
    public async Task ACallWithoutATokenIsRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        var refused = await Assert.ThrowsAsync<CalraVoApiException>(() => Accounts.Api(server.Url, "").GetMeAsync(ct));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    /// <summary>A new host record; the server stores the sealed payload without opening it.</summary>
    private static SyncPushRequest Push(Guid hostId) =>
        new([new SyncPushOperation(Guid.NewGuid(), SyncEntityType.Host, hostId, SyncOperation.Upsert, null,
            new EncryptedPayload(RandomNumberGenerator.GetBytes(80), RandomNumberGenerator.GetBytes(72), Guid.NewGuid(), 1, 1), new SyncPlaintextFields())]);
}
