namespace CalraVo.Client.Ssh;

/// <summary>
/// One name in a remote listing.
/// </summary>
/// <param name="Size">In bytes for a file, zero for anything else.</param>
/// <param name="PermissionsOctal">The mode as octal digits, e.g. "644"; empty where the store has no modes.</param>
public sealed record SftpEntry(
    string Name,
    string FullName,
    SftpEntryKind Kind,
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    string PermissionsOctal);

/// <summary>
/// Remote paths, which are always separated by '/' whatever this machine uses.
/// </summary>
public static class SftpPath
{
    /// <summary>
    /// The last segment of the path, e.g. "b.txt" for "/a/b.txt" and "a" for "/a/".
    /// </summary>
    public static string Name(string remotePath)
    {
        var trimmed = remotePath.TrimEnd('/');
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }
}

/// <summary>
/// The server's answer about one path, worded for the user; connection failures are not this.
/// </summary>
public sealed class SftpPathException(string path, string message, Exception? innerException = null)
    : IOException(message, innerException)
{
    public string Path { get; } = path;
}
