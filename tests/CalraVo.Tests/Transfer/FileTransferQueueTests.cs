/*
 * Drives FileTransferQueue against two remote stores: an S3 bucket from MotoFixture and an SFTP
 * folder on the SshdFixture server. Each test enqueues transfers, then polls Snapshot until the
 * transfer reports it is finished. In the resume tests a Changed handler cancels the first attempt
 * mid-way. Retry then runs it again, and marked bytes show whether it resumed from the kept
 * ".calravo-part" file or started over. The other tests check that a completed upload carries a
 * note about unset attributes and that existing files on either side fail the transfer.
 */
using CalraVo.Client.Ssh;
using CalraVo.Client.Transfer;
using CalraVo.Tests.ObjectStore;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Transfer;

public sealed class FileTransferQueueTests(MotoFixture s3, SshdFixture sshd) : IClassFixture<MotoFixture>, IAsyncDisposable
{
    /// <summary>
    /// A fresh bucket store for each test instance, released in DisposeAsync.
    /// </summary>
    private readonly IRemoteFileStore bucket = S3FileStoreTests.Open(s3);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public ValueTask DisposeAsync() => ((IAsyncDisposable)bucket).DisposeAsync();

    private async Task<(ISftpSession Sftp, string Folder)> OpenSftpAsync()
    {
        var known = new InMemoryKnownHostStore();
        // Trusts the fixture's host key up front, so the connection needs no unknown-key round
        // trip.
        await known.TrustAsync(new HostKeyPresentation(SshdFixture.Host, sshd.Port, SshdFixture.HostKeyAlgorithm, sshd.HostKeyFingerprint), Ct);
        var request = new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password));
        var sftp = await new SshNetConnectionFactory(known).OpenSftpAsync(request, Ct);
        // A folder unique to each call, so tests sharing the server's home directory do not
        // collide.
        string folder = $"{sftp.HomeDirectory}/transfer-{Guid.NewGuid():N}";
        await sftp.CreateDirectoryAsync(folder, Ct);
        return (sftp, folder);
    }

    [Fact]
    public async Task Uploads_and_resumes_a_download_over_SFTP()
    {
        var (sftp, folder) = await OpenSftpAsync();
        // The SFTP session is disposed after the run, whether it succeeds or throws.
        await using (sftp)
            await UploadThenResumeDownload(sftp, folder);
    }

    [Fact]
    public async Task Uploads_and_resumes_a_download_over_S3()
    {
        await UploadThenResumeDownload(bucket, "/transfer");
    }

    [Fact]
    public async Task A_completed_upload_keeps_the_note_that_its_attributes_were_not_set()
    {
        string source = Path.Combine(Directory.CreateTempSubdirectory("transfer-").FullName, "mode.txt");
        File.WriteAllText(source, "kept");
        await using var queue = new FileTransferQueue(_ => Task.FromResult(bucket), new SteppingClock());

        // Asks for mode 0x1A4 on the S3 store; the test expects the upload to complete anyway and
        // to say in Failure that the permissions were not applied.
        Guid id = queue.Enqueue(TransferDirection.Upload, source, "/attributes/mode.txt", 4, new TransferAttributes(0x1A4, null));

        var done = await Finished(queue, id);
        Assert.Equal(TransferState.Completed, done.State);
        // A completed transfer can still carry Failure text, here as a note rather than an error.
        Assert.StartsWith("The file arrived, but its permissions could not be set", done.Failure);
    }

    [Fact]
    public async Task Neither_side_is_overwritten()
    {
        string local = Directory.CreateTempSubdirectory("transfer-").FullName;
        string existing = Path.Combine(local, "here.txt");
        File.WriteAllText(existing, "mine");
        await using var queue = new FileTransferQueue(_ => Task.FromResult(bucket), new SteppingClock());
        // The first upload creates the remote file, so each of the next two transfers finds its
        // target already there.
        Guid first = queue.Enqueue(TransferDirection.Upload, existing, "/overwrite/here.txt", 4);
        Assert.Equal(TransferState.Completed, (await Finished(queue, first)).State);

        // An upload onto the existing remote file and a download onto the existing local file must
        // both fail.
        Guid up = queue.Enqueue(TransferDirection.Upload, existing, "/overwrite/here.txt", 4);
        Guid down = queue.Enqueue(TransferDirection.Download, existing, "/overwrite/here.txt", 4);

        Assert.Equal(TransferState.Failed, (await Finished(queue, up)).State);
        Assert.Equal(TransferState.Failed, (await Finished(queue, down)).State);
        // The failed download left the local file's content untouched.
        Assert.Equal("mine", File.ReadAllText(existing));
    }

    /// <summary>
    /// Uploads a file, then downloads it, cancelled after its first chunk and retried. The kept part is
    /// overwritten with zeros before the retry, so a download that started over instead of resuming shows.
    /// </summary>
    private static async Task UploadThenResumeDownload(IRemoteFileStore store, string remoteFolder)
    {
        string local = Directory.CreateTempSubdirectory("transfer-").FullName;
        // 2 MiB of random data, more than one chunk, so a cancel after the first chunk leaves a
        // partial file behind.
        byte[] bytes = new byte[2 * 1024 * 1024];
        Random.Shared.NextBytes(bytes);
        string source = Path.Combine(local, "up.bin");
        File.WriteAllBytes(source, bytes);
        string remote = remoteFolder + "/up.bin";
        await using var queue = new FileTransferQueue(_ => Task.FromResult(store), new SteppingClock());

        Guid up = queue.Enqueue(TransferDirection.Upload, source, remote, bytes.Length);
        Assert.Equal(TransferState.Completed, (await Finished(queue, up)).State);

        string target = Path.Combine(local, "down.bin");
        bool retried = false;
        // Cancels only the first attempt; retried is set before Retry so that the second attempt
        // runs to the end.
        CancelAfterFirstChunk(queue, () => !retried);
        Guid down = queue.Enqueue(TransferDirection.Download, target, remote, bytes.Length);
        Assert.Equal(TransferState.Cancelled, (await Finished(queue, down)).State);

        string part = target + ".calravo-part";
        int kept = (int)new FileInfo(part).Length;
        // The part must hold some but not all of the bytes, or there would be nothing kept to
        // resume from, or nothing left to fetch.
        Assert.InRange(kept, 1, bytes.Length - 1);
        // Zeroing the kept bytes marks them: a resumed download leaves them zero, while a
        // restarted one would bring back the random data.
        File.WriteAllBytes(part, new byte[kept]);
        retried = true;
        queue.Retry(down);

        Assert.Equal(TransferState.Completed, (await Finished(queue, down)).State);
        byte[] result = File.ReadAllBytes(target);
        // With kept at 65536, for example, bytes 0 to 65535 must be zero and the rest must match
        // the source from offset 65536 on.
        Assert.Equal(new byte[kept], result[..kept]);
        Assert.Equal(bytes[kept..], result[kept..]);
    }

    [Fact]
    public async Task An_upload_over_SFTP_resumes_from_the_part_the_host_kept()
    {
        var (sftp, folder) = await OpenSftpAsync();
        await using var _ = sftp;
        byte[] bytes = new byte[2 * 1024 * 1024];
        Random.Shared.NextBytes(bytes);
        string source = Path.Combine(Directory.CreateTempSubdirectory("transfer-").FullName, "up.bin");
        File.WriteAllBytes(source, bytes);
        await using var queue = new FileTransferQueue(_ => Task.FromResult<IRemoteFileStore>(sftp), new SteppingClock());
        bool retried = false;
        CancelAfterFirstChunk(queue, () => !retried);

        Guid up = queue.Enqueue(TransferDirection.Upload, source, folder + "/up.bin", bytes.Length);
        Assert.Equal(TransferState.Cancelled, (await Finished(queue, up)).State);
        string part = folder + "/up.bin.calravo-part";
        // Size of the partial file the host holds after the cancelled upload.
        int kept = (int)(await sftp.StatAsync(part, Ct))!.Size;
        Assert.InRange(kept, 1, bytes.Length - 1);
        // Opens the part at offset 0 and overwrites the kept bytes with zeros, the same marking as
        // in the download test.
        await using (var zeros = await sftp.OpenWriteAsync(part, 0, Ct))
            await zeros.WriteAsync(new byte[kept], Ct);
        retried = true;
        queue.Retry(up);

        Assert.Equal(TransferState.Completed, (await Finished(queue, up)).State);
        using var result = new MemoryStream();
        await using (var read = await sftp.OpenReadAsync(folder + "/up.bin", 0, Ct))
            await read.CopyToAsync(result, Ct);
        // A resumed upload sends only the source from offset kept onward, so the remote file is
        // zeros up to kept and the source after that.
        Assert.Equal([.. new byte[kept], .. bytes[kept..]], result.ToArray());
    }

    /// <summary>Cancels a running transfer once its first chunk has moved, while <paramref name="active"/> says so.</summary>
    private static void CancelAfterFirstChunk(FileTransferQueue queue, Func<bool> active) => queue.Changed += (_, e) =>
    {
        // Transferred below Length skips the final progress event, so a transfer that finishes in
        // its first chunk is never cancelled.
        if (e.Transfer is { State: TransferState.Running, Transferred: > 0 } t && t.Transferred < t.Length && active())
            queue.Cancel(t.Id);
    };

    private static async Task<TransferSnapshot> Finished(FileTransferQueue queue, Guid id)
    {
        // Polls every 20 ms for up to 60 s of wall-clock time; the stepping clock given to the
        // queue has no effect on this deadline.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(20, Ct))
        {
            if (queue.Snapshot().Single(transfer => transfer.Id == id) is { IsFinished: true } done)
                return done;
        }

        throw new TimeoutException("The transfer did not finish.");
    }

    /// <summary>A clock a second further on each time it is read, so every chunk is announced.</summary>
    private sealed class SteppingClock : TimeProvider
    {
        private long now;

        /// <summary>
        /// Each read adds TimestampFrequency ticks, one second, and Interlocked keeps the count
        /// consistent when several threads read it.
        /// </summary>
        public override long GetTimestamp() => Interlocked.Add(ref now, TimestampFrequency);
    }
}
