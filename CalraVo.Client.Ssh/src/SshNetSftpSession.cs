using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace CalraVo.Client.Ssh;

/// <summary>SFTP through SSH.NET, behind the file-store contract.</summary>
internal sealed class SshNetSftpSession : ISftpSession, IRemoteFileStore
{
    private readonly SftpClient client;
    private readonly IAsyncDisposable? proxyLifetime;

    // Captured here, where it already exists, and read from whichever thread
    // needs it; it never changes once this is constructed.
    internal SshNetSftpSession(SftpClient client, HostKeyPresentation hostKey, string homeDirectory, IAsyncDisposable? proxyLifetime = null)
    {
        this.client = client;
        this.proxyLifetime = proxyLifetime;

        HostKey = hostKey;
        HomeDirectory = homeDirectory;
        // Empty rather than null when the library reports no cipher, so callers can display it as
        // it is.
        Cipher = client.ConnectionInfo.CurrentServerEncryption ?? "";

        // Subscribed for the whole life of the connection from here, not from the
        // first request onwards: an operation that is already waiting for a reply
        // when the transport dies throws that transport's exception, so looking
        // for an error only at the start of *new* operations would miss it exactly
        // when it happens.
        client.ErrorOccurred += OnTransportError;
    }

    public bool IsConnected => client.IsConnected;

    private string? transportFailure;

    /// <remarks>SSH.NET speaks from its own receive thread, not this one's.</remarks>
    public string? TransportFailure => Volatile.Read(ref transportFailure);

    /// <summary>Set once the loss has been announced, so it is announced at most once.</summary>
    private int announced;

    public event EventHandler? ConnectionLost;

    public HostKeyPresentation HostKey { get; }

    public string Cipher { get; }

    public string HomeDirectory { get; }

    private void OnTransportError(object? sender, Renci.SshNet.Common.ExceptionEventArgs e)
    {
        // Only the first failure is kept; errors that follow the loss are usually its
        // consequences.
        Interlocked.CompareExchange(ref transportFailure, e.Exception.Message, null);

        // Subscribers hear of the loss at most once, however many errors the library raises.
        if (Interlocked.Exchange(ref announced, 1) == 0)
        {
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task<IReadOnlyList<SftpEntry>> ListAsync(string path, CancellationToken cancellationToken)
    {
        var entries = new List<SftpEntry>();

        try
        {
            await foreach (var file in client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false))
            {
                // Servers include these entries in a listing; they are not children of the path.
                if (file.Name is "." or "..")
                {
                    continue;
                }

                entries.Add(Describe(file));
            }
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }

        // Directories first, then by name, as every file manager lists them.
        entries.Sort(static (left, right) =>
        {
            if (left.Kind != right.Kind)
            {
                return Rank(left.Kind).CompareTo(Rank(right.Kind));
            }

            // Ordinal comparison, so "B" sorts before "a" and the order stays the same whatever
            // the culture.
            return string.CompareOrdinal(left.Name, right.Name);
        });

        return entries;
    }

    public async Task<SftpEntry?> StatAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var file = await client.GetAsync(path, cancellationToken).ConfigureAwait(false);

            return Describe(file);
        }
        catch (Renci.SshNet.Common.SftpPathNotFoundException)
        {
            return null;
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }
    }

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken cancellationToken) =>
        OpenAsync(path, FileMode.Open, FileAccess.Read, offset, cancellationToken);

    public Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken cancellationToken) =>
        // OpenOrCreate, not Create: a resumed transfer writes on after the
        // prefix already there, which Create would truncate.
        OpenAsync(path, FileMode.OpenOrCreate, FileAccess.Write, offset, cancellationToken);

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await client.CreateDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await client.DeleteAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }
    }

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken cancellationToken)
    {
        try
        {
            await client.RenameFileAsync(fromPath, toPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            // Reported against the destination, which is the path the user was placing the file
            // at.
            throw Translate(toPath, exception);
        }
    }

    public async Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken)
    {
        // Mode bits are cleaned before the cast to short, the type SSH.NET expects.
        var bits = (short)PosixMode.Sanitise(mode);

        try
        {
            // Synchronous in SSH.NET; the cancellation cannot reach it, but a
            // request that was waiting its turn does not send itself late.
            await Task.Run(() => client.ChangePermissions(path, bits), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }
    }

    public async Task SetLastWriteTimeAsync(string path, DateTimeOffset lastWriteTimeUtc, CancellationToken cancellationToken)
    {
        var when = lastWriteTimeUtc.UtcDateTime;

        try
        {
            await Task.Run(() => client.SetLastWriteTimeUtc(path, when), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Stop *before* closing: the library reports the channel it is about to
        // close as the path's failure, which would announce a loss this is
        // causing rather than one that happened.
        Interlocked.Exchange(ref announced, 1);

        client.ErrorOccurred -= OnTransportError;

        client.Dispose();

        // The proxy is closed after the client, since the client's connection still runs through
        // it.
        return proxyLifetime?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    private async Task<Stream> OpenAsync(string path, FileMode mode, FileAccess access, long offset, CancellationToken cancellationToken)
    {
        // Checked before opening, so a negative offset never leaves a remote handle open.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        SftpFileStream stream;
        try
        {
            stream = await client.OpenAsync(path, mode, access, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPathFailure(exception))
        {
            throw Translate(path, exception);
        }

        // A zero offset means a fresh read, or a write from the start of a file that OpenOrCreate
        // does not truncate.
        if (offset == 0)
        {
            return stream;
        }

        // Resuming: the file holds a prefix we already wrote, so the bytes the
        // caller can still give us start where that prefix ends.
        try
        {
            stream.Seek(offset, SeekOrigin.Begin);
        }
        catch
        {
            // The stream is already open, and nobody else holds it to close it if the seek fails.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return stream;
    }

    private static int Rank(SftpEntryKind kind) => kind switch
    {
        SftpEntryKind.Directory => 0,
        SftpEntryKind.SymbolicLink => 1,
        _ => 2,
    };

    /// <summary>
    /// Precedence matters: a link to a directory is reported as a link, and its length is reported
    /// as 0.
    /// </summary>
    private static SftpEntry Describe(ISftpFile? file)
    {
        var kind = file switch
        {
            _ when file?.IsSymbolicLink == true => SftpEntryKind.SymbolicLink,
            _ when file?.IsDirectory == true => SftpEntryKind.Directory,
            _ when file?.IsRegularFile == true => SftpEntryKind.File,
            _ => SftpEntryKind.Other,
        };

        return new SftpEntry(
            file!.Name,
            file.FullName,
            kind,
            kind == SftpEntryKind.File ? file.Length : 0,
            new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
            PosixMode.Format(
                kind,
                file.OwnerCanRead, file.OwnerCanWrite, file.OwnerCanExecute,
                file.GroupCanRead, file.GroupCanWrite, file.GroupCanExecute,
                file.OthersCanRead, file.OthersCanWrite, file.OthersCanExecute));
    }

    // Only what the server said about a *path*. Anything about the connection
    // itself (timeouts, a dropped pipe, cancellation) propagates untranslated:
    // the caller's reconnection logic has to be able to see it.
    private static bool IsPathFailure(Exception exception) =>
        exception is (Renci.SshNet.Common.SshException
            and not Renci.SshNet.Common.SshConnectionException
            and not Renci.SshNet.Common.SshOperationTimeoutException)
            or IOException or UnauthorizedAccessException;

    /// <summary>
    /// The original exception is kept as inner so its details survive the friendlier message.
    /// </summary>
    private static SftpPathException Translate(string path, Exception exception) => exception switch
    {
        Renci.SshNet.Common.SftpPathNotFoundException => new(path, $"{path} is not there.", exception),
        Renci.SshNet.Common.SftpPermissionDeniedException => new(path, $"The server refused access to {path}.", exception),
        _ => new(path, $"{path}: {exception.Message}", exception),
    };
}
