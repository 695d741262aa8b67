using CalraVo.Client.Session;
using CalraVo.Client.Storage;
using CalraVo.Crypto;

namespace CalraVo.Tests.Session;

/// <summary>One device of an account: its own cache, signed in to the server stand-in, enrolled (or mirroring the
/// account's key when another device enrolled it) and unlocked with the passphrase.</summary>
internal sealed class Device : IAsyncDisposable
{
    public const string Passphrase = "correct horse battery staple";

    private Device(ClientCacheFactory cache, ServerConnection server, VaultSession session)
    {
        Cache = cache;
        Server = server;
        Session = session;
    }

    public ClientCacheFactory Cache { get; }
    public ServerConnection Server { get; }
    public VaultSession Session { get; }

    public static string NewAccount() => "user-" + Guid.NewGuid().ToString("N")[..12] + "@calravo.test";

    public static ClientCacheFactory NewCache() => ClientCacheFactory.ForMemory("cache-" + Guid.NewGuid().ToString("N"));

    public static AccountProvisioner Provisioner(ServerConnection server, ClientCacheFactory cache) =>
        new(server.Account, server.KeyBinding, cache, TimeProvider.System, Argon2Profile.PassphraseReduced);

    /// <summary>
    /// The steps run in order: migrate the cache, sign in, enroll, then unlock. For a second device
    /// of the same account, enrollment mirrors the key instead of creating one, as the class
    /// summary says.
    /// </summary>
    public static async Task<Device> SignInAsync(Uri serverUrl, string account, CancellationToken cancellationToken)
    {
        var cache = NewCache();
        await cache.MigrateAsync(cancellationToken);
        var server = await ServerConnection.SignInAsync(serverUrl, new FollowingBrowser(account), TimeProvider.System, cancellationToken);
        await Provisioner(server, cache).EnrollAsync(serverUrl.ToString(), Passphrase, "test device", "Personal", cancellationToken);
        var unlocked = await new SessionOpener(cache, TimeProvider.System, server.SyncOptions).UnlockAsync(Passphrase, cancellationToken);
        // A failed unlock throws with the opener's message, so a broken device setup shows why.
        return new Device(cache, server, unlocked.Session ?? throw new InvalidOperationException(unlocked.Message));
    }

    /// <summary>
    /// The session is disposed first, then the server connection and the cache it was built on,
    /// which is the reverse of the order they were created.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Session.DisposeAsync();
        Server.Dispose();
        Cache.Dispose();
    }
}
