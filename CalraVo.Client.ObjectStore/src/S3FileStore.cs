using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.ObjectStore;

/// <summary>
/// Files in a bucket. An object cannot be appended to or written in the middle, cannot be
/// renamed without copying its bytes, and has no notion of directories - a directory is just a
/// key that happens to end in a slash. Every limitation above is turned into something the file
/// browser already knows how to say about the other backends.
/// </summary>
internal sealed class S3FileStore : IRemoteFileStore, IAsyncDisposable
{
    /// <summary>
    /// One listing request returns at most this many keys; a folder with more entries shows only
    /// the first page.
    /// </summary>
    private const int PageSize = 1000;

    private readonly IAmazonS3 client;
    private readonly string bucket;
    /// <summary>
    /// 0 while open, 1 once disposed; Interlocked makes the client's disposal happen once even if
    /// dispose races.
    /// </summary>
    private int disposed;

    internal S3FileStore(IAmazonS3 client, string bucket)
    {
        this.client = client;
        this.bucket = bucket;
    }

    /// <summary>
    /// A bucket has no session to lose, so "connected" only means this store has not been disposed.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref this.disposed) == 0;

    public string? TransportFailure => null;

#pragma warning disable CS0067 // A bucket has no connection to drop.
    public event EventHandler? ConnectionLost;
#pragma warning restore CS0067

    public string HomeDirectory => ObjectKeys.Root;

    public async Task<IReadOnlyList<SftpEntry>> ListAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);

        // The root gives an empty prefix and lists the whole bucket; "/a/b" gives "a/b/", so
        // "a/bc" is not caught by it.
        var prefix = ObjectKeys.ToPrefix(path);
        ListObjectsV2Response response;
        try
        {
            // The "/" delimiter folds every deeper key into one common prefix per child folder, so
            // only the direct children come back.
            response = await this.client.ListObjectsV2Async(
                new ListObjectsV2Request { BucketName = this.bucket, Prefix = prefix, Delimiter = "/", MaxKeys = PageSize },
                cancellationToken).ConfigureAwait(false);
        }
        catch (AmazonS3Exception exception)
        {
            throw new SftpPathException(path, Describe(exception), exception);
        }

        return Project(response, prefix);
    }

    /// <summary>
    /// An object store has no directories of its own — a "folder" is nothing but a prefix that
    /// keys share — so what the server answered is turned into the same entries every other
    /// backend gives the browser, directories first and alphabetically after that.
    /// </summary>
    private static IReadOnlyList<SftpEntry> Project(ListObjectsV2Response response, string prefix)
    {
        var entries = new List<SftpEntry>();

        // Either collection may come back null when nothing matched, which is read as an empty
        // folder.
        foreach (var common in response.CommonPrefixes ?? [])
        {
            entries.Add(new SftpEntry(
                ObjectKeys.NameOf(common),
                // Without its trailing slash, as every other path names a folder, so Stat and Delete see a prefix.
                ObjectKeys.ToPath(common.TrimEnd('/')),
                SftpEntryKind.Directory,
                Size: 0,
                LastWriteTimeUtc: default,
                PermissionsOctal: string.Empty));
        }

        foreach (var item in response.S3Objects ?? [])
        {
            // The request's own prefix comes back as a listing of itself: a zero-byte object
            // whose key is that prefix, which is exactly what a created directory looks like.
            if (string.Equals(item.Key, prefix, StringComparison.Ordinal))
                continue;

            entries.Add(new SftpEntry(
                ObjectKeys.NameOf(item.Key),
                ObjectKeys.ToPath(item.Key),
                SftpEntryKind.File,
                item.Size ?? 0,
                Utc(item.LastModified),
                string.Empty));
        }

        // Directories sort first because true orders after false when descending; names then
        // compare without regard to case.
        return [.. entries
            .OrderByDescending(entry => entry.Kind == SftpEntryKind.Directory)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The server hands back when-it-stored-it in the unspecified-kind the SDK was built with
    /// rather than tagging which clock the different services on the other end share, so name
    /// the one it always is instead of handing the unspecified one to
    /// <see cref="DateTimeOffset"/> and having the local clock guessed at.
    /// </summary>
    private static DateTimeOffset Utc(DateTime? moment) => moment is { } stored
        ? new DateTimeOffset(DateTime.SpecifyKind(stored, DateTimeKind.Utc))
        : default;

    public async Task<SftpEntry?> StatAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);

        var key = ObjectKeys.ToKey(path);
        // The root has no key of its own to ask about, so it is reported as a directory without a
        // request.
        if (key.Length == 0)
            return new SftpEntry(string.Empty, ObjectKeys.Root, SftpEntryKind.Directory, 0, default, string.Empty);

        try
        {
            // A HEAD request here only finds an exact key; a folder made of other keys answers 404
            // and falls through to the prefix check.
            var metadata = await this.client.GetObjectMetadataAsync(
                new GetObjectMetadataRequest { BucketName = this.bucket, Key = key },
                cancellationToken).ConfigureAwait(false);

            return new SftpEntry(
                ObjectKeys.NameOf(key),
                ObjectKeys.ToPath(key),
                SftpEntryKind.File,
                metadata.ContentLength,
                Utc(metadata.LastModified),
                string.Empty);
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
        }

        // There is no easier test for whether a prefix "exists" than whether anything is
        // under it, and one key is enough to say so.
        var children = await this.client.ListObjectsV2Async(
            new ListObjectsV2Request { BucketName = this.bucket, Prefix = ObjectKeys.ToPrefix(path), MaxKeys = 1 },
            cancellationToken).ConfigureAwait(false);

        // KeyCount is nullable in the SDK; null is read as nothing under the prefix, so the path
        // does not exist.
        return (children.KeyCount ?? 0) > 0
            ? new SftpEntry(ObjectKeys.NameOf(key), ObjectKeys.ToPath(key), SftpEntryKind.Directory, 0, default, string.Empty)
            : null;
    }

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A negative offset would build a byte range the server cannot satisfy, so it is refused
        // before any request is made.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        var request = new GetObjectRequest { BucketName = this.bucket, Key = ObjectKeys.ToKey(path) };
        // Offset 0 sends no range header, so the whole object is fetched; offset 100 asks for
        // bytes 100 onward with an open end.
        if (offset > 0)
            request.ByteRange = new ByteRange(offset, long.MaxValue);

        try
        {
            var response = await this.client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
            // The caller owns this stream and has to dispose it to release the HTTP connection.
            return response.ResponseStream;
        }
        catch (AmazonS3Exception exception)
        {
            throw new SftpPathException(path, Describe(exception), exception);
        }
    }

    /// <summary>
    /// Tells the transfer engine that an upload here always starts at 0 and never resumes part-way.
    /// </summary>
    public bool CanWriteFromAnOffset => false;

    public Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);

        // An object is replaced whole: there is no "Append" to continue, and no way to overwrite
        // its middle. The transfer engine only ever asks for 0 from a backend that said it
        // could not do better.
        if (offset != 0)
            throw new SftpPathException(path, "An object cannot be written to from the middle, so an interrupted upload to a bucket starts again rather than resuming.");

        // The upload begins as soon as the stream is built and runs until the stream is disposed
        // asynchronously.
        return Task.FromResult<Stream>(new S3UploadStream(this.client, this.bucket, ObjectKeys.ToKey(path), cancellationToken));
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);

        var prefix = ObjectKeys.ToPrefix(path);
        if (prefix.Length == 0)
            throw new SftpPathException(path, "The root of a bucket already exists.");

        try
        {
            // A zero-byte object whose key ends in "/" is what makes an empty folder show up in
            // later listings.
            await this.client.PutObjectAsync(
                new PutObjectRequest { BucketName = this.bucket, Key = prefix, ContentBody = string.Empty },
                cancellationToken).ConfigureAwait(false);
        }
        catch (AmazonS3Exception exception)
        {
            throw new SftpPathException(path, Describe(exception), exception);
        }
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);

        var key = ObjectKeys.ToKey(path);
        if (key.Length == 0)
            throw new SftpPathException(path, "A bucket cannot delete its own root.");

        // Removing a prefix that still has anything under it would be the bucket version of
        // emptying a directory, and is deliberately left for the person to empty first.
        var entry = await StatAsync(path, cancellationToken).ConfigureAwait(false);
        // A path with a real object at its exact key is a file, because StatAsync looks for the
        // object before it looks for a prefix.
        if (entry is { Kind: SftpEntryKind.Directory })
        {
            var prefix = ObjectKeys.ToPrefix(path);
            // Two keys are enough: at most one can be the folder's own placeholder, so any second
            // key is real content.
            var children = await this.client.ListObjectsV2Async(
                new ListObjectsV2Request { BucketName = this.bucket, Prefix = prefix, MaxKeys = 2 },
                cancellationToken).ConfigureAwait(false);

            // The directory's own placeholder object may be in there; any other key means
            // there is something under it.
            if ((children.S3Objects ?? []).Any(child => !string.Equals(child.Key, prefix, StringComparison.Ordinal)))
                throw new SftpPathException(path, "There are still objects under this prefix, so it was not deleted.");

            // The placeholder lives under the slash-ended key, so that is the key that has to be
            // deleted.
            key = ObjectKeys.ToPrefix(path);
        }

        try
        {
            await this.client.DeleteObjectAsync(
                new DeleteObjectRequest { BucketName = this.bucket, Key = key },
                cancellationToken).ConfigureAwait(false);
        }
        catch (AmazonS3Exception exception)
        {
            throw new SftpPathException(path, Describe(exception), exception);
        }
    }

    /// <summary>
    /// There is no mode to set on an object, its visibility is governed by a bucket policy
    /// rather than by anything attached to the object, so the terminal's <c>chmod</c> has
    /// nothing here to do. Refusing says so at the moment it is attempted; finishing with no
    /// error would leave the panel showing the permissions it already had as though they had
    /// been changed.
    /// </summary>
    public Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken)
        => throw new SftpPathException(path, "An object in a bucket has an access policy rather than a POSIX mode, so there is nothing here to set.");

    /// <summary>Refused for the same reason permissions are: the bucket keeps its own bookkeeping.</summary>
    public Task SetLastWriteTimeAsync(string path, DateTimeOffset lastWriteTimeUtc, CancellationToken cancellationToken)
        => throw new SftpPathException(path, "An object's timestamp is when the bucket stored it, and cannot be set to anything else.");

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fromPath);
        ArgumentNullException.ThrowIfNull(toPath);

        // A key cannot be moved, only copied and then its old one deleted, and only singly:
        // a prefix's contents are a key each, and there is no slash to rename it by.
        var entry = await StatAsync(fromPath, cancellationToken).ConfigureAwait(false);
        // A path with nothing at it fails here as well, since a null entry is not a file.
        if (entry is not { Kind: SftpEntryKind.File })
            throw new SftpPathException(fromPath, "Only an object can be renamed in a bucket. A prefix would have to be copied key by key.");

        try
        {
            // Copy comes before delete so a failure partway leaves the source in place; if the
            // delete fails, both keys exist.
            await this.client.CopyObjectAsync(
                new CopyObjectRequest
                {
                    SourceBucket = this.bucket,
                    SourceKey = ObjectKeys.ToKey(fromPath),
                    DestinationBucket = this.bucket,
                    DestinationKey = ObjectKeys.ToKey(toPath),
                },
                cancellationToken).ConfigureAwait(false);

            await this.client.DeleteObjectAsync(
                new DeleteObjectRequest { BucketName = this.bucket, Key = ObjectKeys.ToKey(fromPath) },
                cancellationToken).ConfigureAwait(false);
        }
        catch (AmazonS3Exception exception)
        {
            throw new SftpPathException(fromPath, Describe(exception), exception);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the first caller sees 0, so the client is disposed once however many times this
        // runs.
        if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            this.client.Dispose();

        return ValueTask.CompletedTask;
    }

    private static string Describe(AmazonS3Exception exception) => exception.StatusCode switch
    {
        HttpStatusCode.NotFound => "There is nothing at that key.",
        HttpStatusCode.Forbidden => "The bucket refused that. Check the access key and what it is allowed to do.",
        HttpStatusCode.BadRequest when exception.ErrorCode == "AuthorizationHeaderMalformed"
            => "The bucket is in a different region to the one configured.",
        _ => exception.Message,
    };
}

/// <summary>
/// An object being stored into a bucket, which has no way to append and no way to replace part
/// of what it already holds, and so cannot be resumed at all.
/// </summary>
/// <remarks>
/// Written bytes have to go somewhere while the client is still producing them, so they are
/// handed across a pipe to the request body the SDK is reading rather than buffered in memory
/// until the last byte arrives — which is what a multi-gigabyte copy into a bucket would be.
/// </remarks>
internal sealed class S3UploadStream : Stream
{
    /// <summary>
    /// Writes go into the pipe while the transfer reads from it, so only what the pipe holds is
    /// kept in memory.
    /// </summary>
    private readonly System.IO.Pipelines.Pipe pipe = new();
    private readonly Task upload;
    private readonly CancellationToken cancellationToken;
    private int disposed;

    internal S3UploadStream(IAmazonS3 client, string bucket, string key, CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        // The upload starts at once and waits on the pipe's reader until bytes arrive or the
        // writer completes.
        this.upload = UploadAsync(client, bucket, key);
    }

    public override bool CanRead => false;

    public override bool CanSeek => false;

    public override bool CanWrite => Volatile.Read(ref this.disposed) == 0;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The pipe applies backpressure: this waits while the reader lags, so a slow upload slows
        // down the writer.
        var result = await this.pipe.Writer.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);

        // The reader side has finished before every byte was taken: the upload has already
        // failed, so waiting on the pipe forever would hang the transfer rather than report it.
        if (result.IsCompleted)
            await this.upload.ConfigureAwait(false);
    }

    /// <summary>
    /// A synchronous write would have to block on the pipe, so only asynchronous writes are
    /// accepted.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
        => throw new NotSupportedException("An upload to a bucket is written asynchronously; use WriteAsync.");

    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Finishes the upload. Only an asynchronous dispose can wait for it, which is why the
    /// synchronous one refuses rather than letting the written bytes go missing.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // A second dispose returns at once and does not await the upload again.
        if (Interlocked.Exchange(ref this.disposed, 1) == 1)
            return;

        // Closing the pipe is how the upload learns nothing more is coming; only then is it
        // worth waiting for what it has buffered.
        await this.pipe.Writer.CompleteAsync().ConfigureAwait(false);
        try
        {
            // Any upload failure comes out here, so awaiting the dispose is where the caller finds
            // out the object was not stored.
            await this.upload.ConfigureAwait(false);
        }
        finally
        {
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing synchronously before DisposeAsync has run would drop the upload, so it throws;
        // after DisposeAsync it is a no-op.
        if (disposing && Volatile.Read(ref this.disposed) == 0)
            throw new NotSupportedException("An upload to a bucket finishes asynchronously; use await using rather than using.");

        base.Dispose(disposing);
    }

    private async Task UploadAsync(IAmazonS3 client, string bucket, string key)
    {
        // The transfer utility wraps the client but is disposed here without disposing the client
        // the store owns.
        using var transfer = new TransferUtility(client);
        try
        {
            // The transfer manager chooses between a single request and a multipart upload by
            // how long the body turns out to be, which is not known here - so it reads the pipe
            // to its end whichever it picks.
            await transfer.UploadAsync(
                new TransferUtilityUploadRequest
                {
                    BucketName = bucket,
                    Key = key,
                    InputStream = this.pipe.Reader.AsStream(),
                    AutoCloseStream = false,
                },
                this.cancellationToken).ConfigureAwait(false);

            await this.pipe.Reader.CompleteAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Completing the reader with the exception makes any pending or later write see
            // IsCompleted and await this failed task.
            await this.pipe.Reader.CompleteAsync(exception).ConfigureAwait(false);
            throw;
        }
    }
}
