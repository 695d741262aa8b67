using CalraVo.Client.Api;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Tests.Sync;

/// <summary>One device of the signed-in user: its own cache, keyring and sync engine against a shared server.</summary>
internal sealed class SyncDevice : IDisposable
{
    private readonly ClientCacheFactory caches;
    private readonly UserSecretBundle bundle = UserSecretBundle.Create(DateTimeOffset.UtcNow);
    private readonly LocalCacheProtector protector;

    private SyncDevice(ISyncApi api, Guid vaultId, byte[] vaultKey)
    {
        caches = ClientCacheFactory.ForMemory("sync-" + Guid.NewGuid());
        protector = LocalCacheProtector.From(bundle);
        Items = new ItemStore(caches, protector);
        Outbox = new OutboxStore(caches, protector, TimeProvider.System);
        Conflicts = new ConflictStore(caches, protector, TimeProvider.System);
        Keyring = VaultKeyring.Open(bundle, []);
        Keyring.Adopt(vaultId, [.. vaultKey], 1);
        Hosts = new HostRepository(Items, Outbox, Keyring);
        Engine = new SyncEngine(api, Items, Outbox, new SyncStateStore(caches), Conflicts, Keyring, TimeProvider.System);
        Resealer = new VaultResealer(api, Items, Outbox, Keyring, TimeProvider.System);
    }

    public ItemStore Items { get; }
    public OutboxStore Outbox { get; }
    public ConflictStore Conflicts { get; }
    public VaultKeyring Keyring { get; }
    public HostRepository Hosts { get; }
    public SyncEngine Engine { get; }
    public VaultResealer Resealer { get; }

    public static async Task<SyncDevice> StartAsync(ISyncApi api, Guid vaultId, byte[] vaultKey)
    {
        SyncDevice device = new(api, vaultId, vaultKey);
        await device.caches.MigrateAsync(CancellationToken.None);
        return device;
    }

    public void Dispose()
    {
        Keyring.Dispose();
        protector.Dispose();
        bundle.Dispose();
        caches.Dispose();
    }
}

/// <summary>
/// A small in-test stand-in for the CalraVo server's sync endpoints (gaps/3 §4.3): one sequence per vault,
/// a push applies only at the expected version, a pull returns what came after the cursor.
/// </summary>
internal sealed class InTestSyncServer : ISyncApi
{
    private readonly Dictionary<(SyncEntityType, Guid), SyncChange> records = [];
    private long sequence;

    public uint KeyGeneration { get; set; } = 1;

    /// <summary>Drops every record and the history, as a server restored from an empty backup.</summary>
    public void Reset()
    {
        lock (records)
        {
            records.Clear();
            sequence = 0;
        }
    }

    public Task<SyncPullResponse> SyncPullAsync(Guid vaultId, SyncPullRequest request, CancellationToken cancellationToken)
    {
        lock (records)
        {
            long after = long.TryParse(request.Cursor, out long cursor) ? cursor : 0;
            if (after > sequence)
            {
                throw new CalraVoApiException(System.Net.HttpStatusCode.BadRequest, "invalid-cursor", "The cursor is past this vault's history.");
            }
            List<SyncChange> changes = [.. records.Values.Where(change => change.ChangeSequence > after).OrderBy(change => change.ChangeSequence)];
            return Task.FromResult(new SyncPullResponse(changes, sequence.ToString(), false, DateTimeOffset.UtcNow, KeyGeneration));
        }
    }

    public Task<SyncPushResponse> SyncPushAsync(Guid vaultId, SyncPushRequest request, CancellationToken cancellationToken)
    {
        lock (records)
        {
            List<SyncPushResult> results = [];
            foreach (SyncPushOperation op in request.Operations)
            {
                records.TryGetValue((op.EntityType, op.EntityId), out SyncChange? current);
                if (op.ExpectedVersion != current?.Version)
                {
                    results.Add(new SyncPushResult(op.OperationId, SyncOperationStatus.Conflict, null, null, current, null));
                    continue;
                }
                bool delete = op.Operation == SyncOperation.Delete;
                SyncChange stored = new(op.EntityType, op.EntityId, op.Operation, (current?.Version ?? 0) + 1, ++sequence,
                    delete ? null : op.Payload, delete ? null : op.PlaintextFields, DateTimeOffset.UtcNow);
                records[(op.EntityType, op.EntityId)] = stored;
                results.Add(new SyncPushResult(op.OperationId, SyncOperationStatus.Applied, stored.Version, stored.ChangeSequence, null, null));
            }
            return Task.FromResult(new SyncPushResponse(results, sequence.ToString()));
        }
    }
}
