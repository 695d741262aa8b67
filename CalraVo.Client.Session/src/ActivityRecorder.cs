using System.Threading.Channels;
using CalraVo.Client.Domain;
using CalraVo.Client.Sync;
using CalraVo.Contracts;

namespace CalraVo.Client.Session;

/// <summary>
/// Records what this device did to one vault. Entries are queued and written to the activity log in the background.
///
/// Only the vault this recorder was created for is recorded; entries for any other vault are ignored. When the queue is full
/// the oldest entry is dropped.
/// </summary>
internal sealed class ActivityRecorder : IActivityLogSink, IAsyncDisposable
{
    private const int QueueDepth = 512;
    private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(2);

    private readonly ActivityLogRepository log;
    private readonly Guid vaultId;
    private readonly Guid actorUserId;
    private readonly string deviceName;
    private readonly TimeProvider clock;

    /// <summary>
    /// Holds at most 512 entries. When full, a new entry evicts the oldest one, so TryWrite never
    /// waits on storage. Once the writer is completed, TryWrite returns false and the entry is
    /// discarded.
    /// </summary>
    private readonly Channel<ActivityLogSecret> pending = Channel.CreateBounded<ActivityLogSecret>(new BoundedChannelOptions(QueueDepth)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });

    private readonly CancellationTokenSource lifetime = new();
    private readonly Task drain;
    private int disposed;

    internal ActivityRecorder(ActivityLogRepository log, Guid vaultId, Guid actorUserId, string deviceName, TimeProvider clock)
    {
        this.log = log;
        this.vaultId = vaultId;
        this.actorUserId = actorUserId;
        this.deviceName = deviceName;
        this.clock = clock;
        // The drain starts with the recorder and runs until the queue is completed and empty, or
        // until the lifetime token is cancelled.
        drain = DrainAsync(lifetime.Token);
    }

    public void Record(Guid vaultId, SyncEntityType kind, Guid entityId, string label, ActivityOperation operation,
        IReadOnlyList<string> changedFields)
    {
        ArgumentNullException.ThrowIfNull(changedFields);
        // Entries for any other vault are dropped without an error.
        if (vaultId != this.vaultId) return;

        var entry = new ActivityLogSecret
        {
            ItemKind = Enum.GetName(kind) ?? kind.ToString(),
            ItemId = entityId,
            ItemLabel = label,
            Operation = operation,
            ChangedFields = string.Join(", ", changedFields),
            At = clock.GetUtcNow(),
            DeviceName = deviceName,
            ActorUserId = actorUserId
        };
        pending.Writer.TryWrite(entry);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call to DisposeAsync does the shutdown; later or concurrent calls return
        // at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;

        // Completing the writer first lets the drain finish the queued entries and end by itself.
        // Cancelling only follows the 2 second wait, and the token source is disposed only after
        // the drain has stopped using it.
        pending.Writer.TryComplete();
        try { await drain.WaitAsync(FlushTimeout).ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { /* Entries not flushed in time are dropped rather than hanging shutdown. */ }

        await lifetime.CancelAsync().ConfigureAwait(false);
        try { await drain.ConfigureAwait(false); } catch (OperationCanceledException) { }
        lifetime.Dispose();
    }

    private async Task DrainAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var entry in pending.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Cancellation is excluded here so it ends the whole loop through the outer catch.
                try { await log.CreateAsync(vaultId, entry, cancellationToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* One unrecorded entry is not worth stopping the drain. */ }
            }
        }
        catch (OperationCanceledException) { }
    }
}
