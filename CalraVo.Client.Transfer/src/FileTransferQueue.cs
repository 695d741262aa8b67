using CalraVo.Client.Ssh;

namespace CalraVo.Client.Transfer;

/// <summary>
/// Moves file bytes between a host and this computer — downloads and uploads, one at a time, resumable.
/// </summary>
/// <remarks>
/// <para>The queue reads <see cref="sessions"/> at the moment a transfer starts, never before, so a session
/// that was replaced since the transfer was queued is not the one it uses.</para>
/// <para>Partial files. Bytes land in <c>&lt;name&gt;<see cref="PartSuffix"/></c> and are renamed into place
/// only when the copy completes. A download resumes from whatever part file this computer already has; an
/// upload resumes only when the store says <see cref="IRemoteFileStore.CanWriteFromAnOffset"/>, and
/// otherwise throws the part away and starts over.</para>
/// <para>Overwrite is refused on both sides: a destination that already exists fails the transfer.</para>
/// </remarks>
public sealed class FileTransferQueue : IAsyncDisposable
{
    /// <summary>Suffix of a download or upload still in flight.</summary>
    internal const string PartSuffix = ".calravo-part";

    private const int BufferSize = 64 * 1024;

    private static readonly TimeSpan ThroughputWindow = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    private readonly Func<CancellationToken, Task<IRemoteFileStore>> sessions;
    private readonly TimeProvider clock;
    private readonly List<Entry> transfers = [];
    private readonly Lock gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private Task pump = Task.CompletedTask;
    private bool pumping;
    private bool disposed;

    /// <summary>
    /// <paramref name="sessions"/> is awaited once per transfer, at the moment it starts — never at enqueue
    /// time — so a queue built before the first connection exists is still correct.
    /// </summary>
    public FileTransferQueue(Func<CancellationToken, Task<IRemoteFileStore>> sessions, TimeProvider clock)
    {
        this.sessions = sessions;
        this.clock = clock;
    }

    /// <summary>Raised as each transfer is queued, starts, advances and finishes.</summary>
    public event EventHandler<TransferChangedEventArgs>? Changed;

    /// <summary>The transfers as the interface wants them, oldest first.</summary>
    public IReadOnlyList<TransferSnapshot> Snapshot()
    {
        using (gate.EnterScope())
        {
            return [.. transfers.Select(Describe)];
        }
    }

    /// <summary>True while at least one transfer has not finished — queued or running.</summary>
    public bool IsBusy
    {
        get
        {
            using (gate.EnterScope())
            {
                return transfers.Exists(entry => entry.State is TransferState.Queued or TransferState.Running);
            }
        }
    }

    /// <summary>
    /// Starts copying. <paramref name="localPath"/> and <paramref name="remotePath"/> are both files: the
    /// destination and the source, whichever way the copy goes. <paramref name="preserve"/> asks that the
    /// source's permissions and timestamp be carried across — only what the source can report is kept.
    /// </summary>
    public Guid Enqueue(
        TransferDirection direction,
        string localPath,
        string remotePath,
        long length,
        TransferAttributes? preserve = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(localPath);
        ArgumentException.ThrowIfNullOrEmpty(remotePath);

        Entry entry = new()
        {
            Id = Guid.CreateVersion7(),
            Direction = direction,
            LocalPath = localPath,
            RemotePath = remotePath,
            Name = direction == TransferDirection.Download
                ? SftpPath.Name(remotePath)
                : Path.GetFileName(localPath),
            Length = length,
            State = TransferState.Queued,
            // An empty set of things to carry across is the same as no attributes at all, and gets stored
            // as none so the apply steps do not have to ask twice.
            Preserve = preserve is { IsEmpty: false } ? preserve : null,
        };

        using (gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            transfers.Add(entry);
            EnsurePumping();
        }

        Announce(entry);
        return entry.Id;
    }

    /// <summary>
    /// Stops a transfer. One still waiting is dropped outright; one running is asked to stop — the pump
    /// records it cancelled once it has let go of the files.
    /// </summary>
    public void Cancel(Guid id)
    {
        Entry? finished = null;
        CancellationTokenSource? toCancel = null;

        using (gate.EnterScope())
        {
            Entry? entry = Find(id);
            if (entry is null)
            {
                return;
            }

            switch (entry.State)
            {
                case TransferState.Queued:
                    entry.State = TransferState.Cancelled;
                    finished = entry;
                    break;

                case TransferState.Running:
                    toCancel = entry.Cancellation;
                    break;
            }
        }

        // Disposed concurrently by the copy finishing; cancelling a dead source is not an error.
        try
        {
            toCancel?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (finished is not null)
        {
            Announce(finished);
        }
    }

    /// <summary>Re-queues a failed or cancelled transfer. A transfer that had copied bytes resumes from its part file.</summary>
    public void Retry(Guid id)
    {
        Entry? queued = null;

        using (gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            Entry? entry = Find(id);
            if (entry is not { State: TransferState.Failed or TransferState.Cancelled })
            {
                return;
            }

            entry.State = TransferState.Queued;
            entry.Failure = null;
            entry.Resume = entry.Transferred > 0;
            queued = entry;
            EnsurePumping();
        }

        Announce(queued);
    }

    /// <summary>
    /// Drops a finished transfer from the list and removes its part file on the side it was written to.
    /// Returns false unless the transfer has finished; cancel a running one first.
    /// </summary>
    public async Task<bool> DiscardAsync(Guid id, CancellationToken cancellationToken)
    {
        Entry entry;
        using (gate.EnterScope())
        {
            Entry? found = Find(id);
            if (found is null || !IsFinished(found.State))
            {
                return false;
            }

            transfers.Remove(found);
            entry = found;
        }

        await RemovePartFileAsync(entry, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>Removes every transfer that completed. The files on disk are left where they landed.</summary>
    public int ClearCompleted()
    {
        using (gate.EnterScope())
        {
            return transfers.RemoveAll(entry => entry.State is TransferState.Completed);
        }
    }

    /// <summary>
    /// Stops the queue. In-flight transfers are cancelled and waited out; their part files are kept.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task pumping;
        using (gate.EnterScope())
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            pumping = pump;
        }

        await lifetime.CancelAsync().ConfigureAwait(false);

        try
        {
            await pumping.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The queue is going away; whatever stopped the last transfer has nobody left to report to.
        }

        lifetime.Dispose();
    }

    private void EnsurePumping()
    {
        if (pumping || disposed)
        {
            return;
        }

        pumping = true;
        pump = Task.Run(() => PumpAsync(lifetime.Token), lifetime.Token);
    }

    /// <remarks>
    /// <see cref="pumping"/> is cleared here under the gate only if the loop dies abruptly;
    /// <see cref="TakeNext"/> clears it itself in the same gate scope that found no queued row, so an
    /// enqueue cannot slip between "it thinks it is going to" and "it exited".
    /// </remarks>
    private async Task PumpAsync(CancellationToken cancellationToken)
    {
        Boolean drained = false;
        try
        {
            drained = await PumpUntilEmptyAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (!drained)
            {
                using (gate.EnterScope())
                {
                    pumping = false;
                }
            }
        }
    }

    private async Task<Boolean> PumpUntilEmptyAsync(CancellationToken cancellationToken)
    {
        while (TakeNext() is { } entry)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                Stop(entry, TransferState.Cancelled, failure: null);
                continue;
            }

            IRemoteFileStore session;
            try
            {
                session = await sessions(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Stop(entry, TransferState.Cancelled, failure: null);
                continue;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Stop(entry, TransferState.Failed, exception.Message);
                continue;
            }

            await RunAsync(entry, session, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    private Entry? TakeNext()
    {
        Entry entry;
        using (gate.EnterScope())
        {
            // One at a time, in order: a queue is what the interface's order means.
            Entry? next = transfers.Find(entry => entry.State == TransferState.Queued);
            if (next is null)
            {
                pumping = false;
                return null;
            }

            next.State = TransferState.Running;
            next.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            next.BytesPerSecond = 0;
            if (!next.Resume)
            {
                // A transfer that is not resuming counts from zero.
                next.Transferred = 0;
            }
            entry = next;
        }

        Announce(entry);
        return entry;
    }

    private async Task RunAsync(Entry entry, IRemoteFileStore session, CancellationToken cancellationToken)
    {
        // The transfer's own token, so Cancel stops this copy; the pump's token if it has none.
        CancellationToken token = entry.Cancellation?.Token ?? cancellationToken;

        try
        {
            if (entry.Direction == TransferDirection.Download)
            {
                await DownloadAsync(entry, session, token).ConfigureAwait(false);
            }
            else
            {
                await UploadAsync(entry, session, token).ConfigureAwait(false);
            }

            // A note left by the apply steps (the bytes arrived, the attributes did not) stays on the row.
            Stop(entry, TransferState.Completed, entry.Failure);
        }
        catch (OperationCanceledException)
        {
            Stop(entry, TransferState.Cancelled, failure: null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Stop(entry, TransferState.Failed, exception.Message);
        }
        finally
        {
            CancellationTokenSource? disposable;
            using (gate.EnterScope())
            {
                disposable = entry.Cancellation;
                entry.Cancellation = null;
            }

            disposable?.Dispose();
        }
    }

    private async Task DownloadAsync(Entry entry, IRemoteFileStore session, CancellationToken cancellationToken)
    {
        string destination = entry.LocalPath;
        if (File.Exists(destination))
        {
            throw new IOException(
                Path.GetFileName(destination)
                    + " is already in that folder. Rename or remove it first — nothing here overwrites a"
                    + " file you already have.");
        }

        string part = destination + PartSuffix;
        long offset = ResumableLength(entry, new FileInfo(part));
        if (offset == 0 && File.Exists(part))
        {
            // A leftover that cannot be continued is started over.
            File.Delete(part);
        }

        await ReadIntoPartAsync(entry, session, part, offset, cancellationToken).ConfigureAwait(false);
        // Same directory, so this is a rename; never hands a half-copied file to whatever is watching the
        // folder, and never replaces one that appeared since the check above.
        File.Move(part, destination);
        ApplyLocally(entry, destination);
    }

    /// <summary>
    /// Carries across only what the source reported — a transfer that asked for nothing keeps this
    /// computer's defaults. The mode is applied only off Windows.
    /// </summary>
    private static void ApplyLocally(Entry entry, string destination)
    {
        TransferAttributes? preserve = entry.Preserve;
        if (preserve is null)
        {
            return;
        }

        try
        {
            if (preserve.LastWriteTimeUtc is { } written)
            {
                File.SetLastWriteTimeUtc(destination, written.UtcDateTime);
            }

            if (preserve.Mode is { } posix && !OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(destination, PosixModeBits(posix));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The bytes are already in place and usable; failing the whole transfer over metadata would
            // throw away a finished copy. The queue row says what happened.
            entry.Failure = "The file arrived, but its permissions could not be set: " + exception.Message;
        }
    }

    /// <summary>
    /// Only the nine permission bits of a mode; setuid, setgid and sticky are left out.
    /// </summary>
    private static UnixFileMode PosixModeBits(int mode)
    {
        UnixFileMode result = UnixFileMode.None;
        if ((mode & 0x100) != 0) result |= UnixFileMode.UserRead;
        if ((mode & 0x080) != 0) result |= UnixFileMode.UserWrite;
        if ((mode & 0x040) != 0) result |= UnixFileMode.UserExecute;
        if ((mode & 0x020) != 0) result |= UnixFileMode.GroupRead;
        if ((mode & 0x010) != 0) result |= UnixFileMode.GroupWrite;
        if ((mode & 0x008) != 0) result |= UnixFileMode.GroupExecute;
        if ((mode & 0x004) != 0) result |= UnixFileMode.OtherRead;
        if ((mode & 0x002) != 0) result |= UnixFileMode.OtherWrite;
        if ((mode & 0x001) != 0) result |= UnixFileMode.OtherExecute;
        return result;
    }

    private async Task ReadIntoPartAsync(
        Entry entry,
        IRemoteFileStore session,
        string part,
        long offset,
        CancellationToken cancellationToken)
    {
        await using Stream remote = await session.OpenReadAsync(entry.RemotePath, offset, cancellationToken)
            .ConfigureAwait(false);
        await using FileStream local = new(
            part,
            offset == 0 ? FileMode.Create : FileMode.Open,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        local.Seek(offset, SeekOrigin.Begin);
        await CopyAsync(remote, local, entry, offset, cancellationToken).ConfigureAwait(false);
    }

    private async Task UploadAsync(Entry entry, IRemoteFileStore session, CancellationToken cancellationToken)
    {
        string destination = entry.RemotePath;
        if (await session.StatAsync(destination, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new IOException(
                SftpPath.Name(destination)
                    + " is already in that directory on the host. Rename or remove it first — nothing here"
                    + " overwrites a file that is already there.");
        }

        string part = destination + PartSuffix;
        SftpEntry? existing = await session.StatAsync(part, cancellationToken).ConfigureAwait(false);
        // An upload only resumes when the store lets it write at an offset; otherwise the part is started
        // over rather than appended to.
        long offset = session.CanWriteFromAnOffset ? ResumableLength(entry, existing) : 0;
        if (offset == 0 && existing is not null)
        {
            await session.DeleteAsync(part, cancellationToken).ConfigureAwait(false);
        }

        await WriteIntoPartAsync(entry, session, part, offset, cancellationToken).ConfigureAwait(false);
        await session.RenameAsync(part, destination, cancellationToken).ConfigureAwait(false);
        await ApplyRemotelyAsync(entry, session, destination, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The remote half of <see cref="ApplyLocally"/>. A failure is recorded on the row rather than failing
    /// the copy, because the bytes are already in place.
    /// </summary>
    private static async Task ApplyRemotelyAsync(
        Entry entry,
        IRemoteFileStore session,
        string destination,
        CancellationToken cancellationToken)
    {
        TransferAttributes? preserve = entry.Preserve;
        if (preserve is null)
        {
            return;
        }

        try
        {
            if (preserve.Mode is { } mode)
            {
                await session.SetPermissionsAsync(destination, mode, cancellationToken).ConfigureAwait(false);
            }

            if (preserve.LastWriteTimeUtc is { } written)
            {
                await session.SetLastWriteTimeAsync(destination, written, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            entry.Failure = "The file arrived, but its permissions could not be set: " + exception.Message;
        }
    }

    private async Task WriteIntoPartAsync(
        Entry entry,
        IRemoteFileStore session,
        string part,
        long offset,
        CancellationToken cancellationToken)
    {
        await using FileStream local = new(
            entry.LocalPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            useAsync: true);
        await using Stream remote = await session.OpenWriteAsync(part, offset, cancellationToken).ConfigureAwait(false);

        local.Seek(offset, SeekOrigin.Begin);
        await CopyAsync(local, remote, entry, offset, cancellationToken).ConfigureAwait(false);
    }

    private static long ResumableLength(Entry entry, FileInfo part)
    {
        if (!part.Exists)
        {
            return 0;
        }

        return ResumableLength(entry, part.Length);
    }

    private static long ResumableLength(Entry entry, SftpEntry? part)
    {
        if (part is not null)
        {
            return ResumableLength(entry, part.Size);
        }

        return 0;
    }

    /// <summary>
    /// A part file is continued only when <paramref name="entry"/> is resuming and the part holds some but
    /// not all of the file. One at or past the length would copy nothing and then "complete", so it is
    /// started over instead.
    /// </summary>
    private static long ResumableLength(Entry entry, long partLength)
    {
        if (!entry.Resume || partLength <= 0 || partLength >= entry.Length)
        {
            return 0;
        }

        return partLength;
    }

    private async Task CopyAsync(
        Stream source,
        Stream destination,
        Entry entry,
        long startOffset,
        CancellationToken cancellationToken)
    {
        // Pooled rather than allocated: the buffer lives for one copy.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        ProgressMeter meter = new(clock, startOffset);

        try
        {
            long transferred = startOffset;
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                transferred += read;

                if (Record(entry, meter, transferred))
                {
                    Announce(entry);
                }
            }

            // Flushed before the copy counts as done, so a failed write surfaces here.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

            using (gate.EnterScope())
            {
                entry.Transferred = transferred;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private bool Record(Entry entry, ProgressMeter meter, long transferred)
    {
        (double? bytesPerSecond, bool announce) = meter.Read(transferred);
        using (gate.EnterScope())
        {
            entry.Transferred = transferred;
            if (bytesPerSecond is { } rate)
            {
                entry.BytesPerSecond = rate;
            }
        }

        return announce;
    }

    private void Stop(Entry entry, TransferState state, string? failure)
    {
        using (gate.EnterScope())
        {
            entry.State = state;
            entry.Failure = failure;
            entry.BytesPerSecond = 0;
            // Every finish clears it; only Retry sets it again.
            entry.Resume = false;
        }

        Announce(entry);
    }

    /// <summary>
    /// Removes the part on whichever side this transfer wrote it. Best effort and reported nowhere.
    /// </summary>
    private async Task RemovePartFileAsync(Entry entry, CancellationToken cancellationToken)
    {
        try
        {
            if (entry.Direction == TransferDirection.Download)
            {
                File.Delete(entry.LocalPath + PartSuffix);
                return;
            }

            IRemoteFileStore session = await sessions(cancellationToken).ConfigureAwait(false);
            string part = entry.RemotePath + PartSuffix;
            if (await session.StatAsync(part, cancellationToken).ConfigureAwait(false) is not null)
            {
                await session.DeleteAsync(part, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The row is gone either way; a part left behind is started over by the next transfer to the
            // same place.
        }
    }

    private Entry? Find(Guid id) => transfers.Find(entry => entry.Id == id);

    private static bool IsFinished(TransferState state) =>
        state is TransferState.Completed or TransferState.Failed or TransferState.Cancelled;

    private void Announce(Entry entry)
    {
        TransferSnapshot snapshot;
        using (gate.EnterScope())
        {
            snapshot = Describe(entry);
        }

        Changed?.Invoke(this, new TransferChangedEventArgs(snapshot));
    }

    private static TransferSnapshot Describe(Entry entry) => new(
        entry.Id,
        entry.Direction,
        entry.Name,
        entry.LocalPath,
        entry.RemotePath,
        entry.Length,
        entry.Transferred,
        entry.State,
        entry.BytesPerSecond,
        entry.Failure);

    private sealed class ProgressMeter
    {
        private readonly TimeProvider clock;

        // Throughput is over a window rather than a running average: a copy whose speed changes should
        // say so, and a stall between two chunks should not be carried for the rest of the copy.
        private long sampleAt;
        private long sampleBytes;

        // Timestamp, not a DateTime: the clock is injected so a test can move it without waiting.
        private long announcedAt;

        public ProgressMeter(TimeProvider clock, long startOffset)
        {
            this.clock = clock;
            this.sampleAt = clock.GetTimestamp();
            this.sampleBytes = startOffset;
            this.announcedAt = clock.GetTimestamp();
        }

        public (double? BytesPerSecond, bool Announce) Read(long transferred)
        {
            long now = clock.GetTimestamp();
            TimeSpan window = clock.GetElapsedTime(sampleAt, now);

            // No sample until a whole window has passed — a single 64 KiB write between two timestamps is
            // otherwise a wildly high rate. Below the window the previous rate keeps showing.
            double? bytesPerSecond = null;
            if (window >= ThroughputWindow)
            {
                bytesPerSecond = (transferred - sampleBytes) / window.TotalSeconds;
                sampleAt = now;
                sampleBytes = transferred;
            }

            // Announcements are throttled: a large file loops many thousands of times, and every
            // announcement takes a snapshot under the queue's lock.
            bool announce = clock.GetElapsedTime(announcedAt, now) >= ProgressInterval;
            if (announce)
            {
                announcedAt = now;
            }

            return (bytesPerSecond, announce);
        }
    }

    /// <remarks>
    /// Mutable: the copy writes progress into it on the pump's thread and the interface reads it on
    /// another. State and progress are written under <see cref="FileTransferQueue.gate"/>.
    /// </remarks>
    private sealed class Entry
    {
        public required Guid Id { get; init; }

        public required TransferDirection Direction { get; init; }

        /// <summary>For a download the file this computer is writing into; for an upload the file being read.</summary>
        public required string LocalPath { get; init; }

        /// <summary>For a download the file being read on the host; for an upload the file being written.</summary>
        public required string RemotePath { get; init; }

        public required string Name { get; init; }

        /// <summary>The length given when the transfer was queued.</summary>
        public required long Length { get; init; }

        /// <summary>What to carry from the source onto the destination, or none.</summary>
        public TransferAttributes? Preserve { get; init; }

        public required TransferState State { get; set; }

        public long Transferred { get; set; }

        public double BytesPerSecond { get; set; }

        public string? Failure { get; set; }

        /// <summary>Whether the part file left by a previous attempt may still be continued.</summary>
        public bool Resume { get; set; }

        public CancellationTokenSource? Cancellation { get; set; }
    }
}
