/*
 * Builds one device of a shared account. It has its own in-memory cache and its own secret bundle,
 * and a keyring that adopts the vault key all devices share. The stores, sync engine and resealer
 * are all built over the same cache, protector and keyring, so each sees what the others write.
 * The constructor is private, and StartAsync migrates the cache before returning a device.
 */
using CalraVo.Client.Api;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Crypto;

namespace CalraVo.Tests.Sync;

/// <summary>One device of an enrolled account: its own cache, keyring and sync engine against the server stand-in.</summary>
internal sealed class SyncDevice : IDisposable
{
    private readonly ClientCacheFactory caches;
    /// <summary>
    /// Each device has its own bundle, so its local cache protection is its own; only the vault key
    /// is common.
    /// </summary>
    private readonly UserSecretBundle bundle = UserSecretBundle.Create(DateTimeOffset.UtcNow);
    private readonly LocalCacheProtector protector;

    private SyncDevice(ISyncApi api, Guid vaultId, byte[] vaultKey, uint generation)
    {
        // The unique name keeps each device's in-memory cache separate.
        caches = ClientCacheFactory.ForMemory("sync-" + Guid.NewGuid());
        protector = LocalCacheProtector.From(bundle);
        Items = new ItemStore(caches, protector);
        Outbox = new OutboxStore(caches, protector, TimeProvider.System);
        Conflicts = new ConflictStore(caches, protector, TimeProvider.System);
        Keyring = VaultKeyring.Open(bundle, []);
        // The collection expression passes a new array, not the caller's vaultKey array.
        Keyring.Adopt(vaultId, [.. vaultKey], generation);
        Hosts = new HostRepository(Items, Outbox, Keyring);
        SyncState = new SyncStateStore(caches);
        Engine = new SyncEngine(api, Items, Outbox, SyncState, Conflicts, Keyring, TimeProvider.System);
        Resealer = new VaultResealer(api, Items, Outbox, Keyring, TimeProvider.System);
    }

    public ItemStore Items { get; }
    public OutboxStore Outbox { get; }
    public ConflictStore Conflicts { get; }
    public SyncStateStore SyncState { get; }
    public VaultKeyring Keyring { get; }
    public HostRepository Hosts { get; }
    public SyncEngine Engine { get; }
    public VaultResealer Resealer { get; }

    public static async Task<SyncDevice> StartAsync(ISyncApi api, Guid vaultId, byte[] vaultKey, uint generation = 1)
    {
        SyncDevice device = new(api, vaultId, vaultKey, generation);
        await device.caches.MigrateAsync(CancellationToken.None);
        return device;
    }

    /// <summary>
    /// The keyring and protector are disposed before the bundle they were built from, and the cache
    /// goes last.
    /// </summary>
    public void Dispose()
    {
        Keyring.Dispose();
        protector.Dispose();
        bundle.Dispose();
        caches.Dispose();
    }
}
