using CalraVo.Client.Session;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Session;

public sealed class AccountTests(CalraVoServerFixture server)
{
    [Fact]
    public async Task ServerConnectionSignsInAndTheProvisionerEnrollsTheAccountIntoTheCache()
    {
        var ct = TestContext.Current.CancellationToken;
        // The in-memory cache must be migrated before anything is stored in it.
        using var cache = Device.NewCache();
        await cache.MigrateAsync(ct);
        using var connection = await ServerConnection.SignInAsync(server.Url, new FollowingBrowser(Device.NewAccount()), TimeProvider.System, ct);

        // Enrollment writes the profile into the cache, and SessionOpener reads it back below
        // without contacting the server.
        var outcome = await Device.Provisioner(connection, cache).EnrollAsync(server.Url.ToString(), Device.Passphrase, "test device", "Personal", ct);

        Assert.Equal(ProvisionStatus.Ready, outcome.Status);
        Assert.False(string.IsNullOrEmpty(outcome.RecoveryCode));
        var profile = await new SessionOpener(cache, TimeProvider.System).ReadProfileAsync(ct);
        Assert.Equal(outcome.Me.UserId, profile?.UserId);
    }

    [Fact]
    public async Task SessionOpenerUnlocksWithThePassphraseAndRefusesAWrongOne()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        Assert.Contains(device.Session.ReadableVaults, vault => vault.VaultId == device.Session.ActiveVaultId && vault.IsPersonal);

        // A wrong passphrase does not throw. It returns a status and no session.
        var refused = await new SessionOpener(device.Cache, TimeProvider.System).UnlockAsync("not the passphrase", ct);

        Assert.Equal(UnlockStatus.WrongPassphrase, refused.Status);
        Assert.Null(refused.Session);
    }

    [Fact]
    public async Task TheRememberedSignInResumesAServerConnection()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        // Stores the refresh token. ResumeAsync then rebuilds a connection from it without opening
        // a browser.
        await device.Session.RememberSignInAsync(device.Server.RefreshToken, ct);

        var remembered = await device.Session.ReadRememberedSignInAsync(ct);
        using var resumed = await ServerConnection.ResumeAsync(server.Url, remembered!, TimeProvider.System, ct);

        Assert.Equal(device.Session.Profile.UserId, (await resumed.Account.GetMeAsync(ct)).UserId);
    }
}
