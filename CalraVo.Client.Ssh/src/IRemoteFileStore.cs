namespace CalraVo.Client.Ssh;

/// <summary>
/// A remote tree of files and folders, whether an SFTP server or a bucket, as the transfer queue and the file panels use it.
/// </summary>
public interface IRemoteFileStore
{
    /// <summary>
    /// Whether the store can still be reached.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Why the transport failed, null while it has not.
    /// </summary>
    string? TransportFailure { get; }

    /// <summary>
    /// Raised at most once, when the connection underneath is lost.
    /// </summary>
    event EventHandler? ConnectionLost;

    /// <summary>
    /// Where a listing starts when nothing else says where.
    /// </summary>
    string HomeDirectory { get; }

    /// <summary>
    /// Whether a write can start part way into a file, which is what lets an interrupted upload resume.
    /// </summary>
    bool CanWriteFromAnOffset => true;

    Task<IReadOnlyList<SftpEntry>> ListAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// The entry at the path, or null when there is nothing there.
    /// </summary>
    Task<SftpEntry?> StatAsync(string path, CancellationToken cancellationToken);

    Task<Stream> OpenReadAsync(string path, long offset, CancellationToken cancellationToken);

    Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken cancellationToken);

    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);

    Task DeleteAsync(string path, CancellationToken cancellationToken);

    Task RenameAsync(string fromPath, string toPath, CancellationToken cancellationToken);

    /// <param name="mode">The POSIX permission bits, e.g. 0x1A4 for rw-r--r--.</param>
    Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken);

    Task SetLastWriteTimeAsync(string path, DateTimeOffset lastWriteTimeUtc, CancellationToken cancellationToken);
}
