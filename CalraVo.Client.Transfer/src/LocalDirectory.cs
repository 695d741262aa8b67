using System.Runtime.Versioning;

namespace CalraVo.Client.Transfer;

/// <summary>
/// Owns local directory browsing so the transfer page can stay about file rows
/// instead of process environment and platform drive details.
/// </summary>
public static class LocalDirectory
{
    /// <summary>
    /// Current interactive user's profile directory. This is local desktop context, not
    /// credential or server state.
    /// </summary>
    public static string Home => Environment.GetFolderPath(
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolderOption.None);

    /// <summary>
    /// Reads one directory and only throws for the directory itself being unavailable;
    /// individual unreadable children must not make the whole browser useless.
    /// </summary>
    public static IReadOnlyList<LocalEntry> List(string path)
    {
        var directory = new DirectoryInfo(path);
        var entries = new List<LocalEntry>();
        foreach (var item in directory.EnumerateFileSystemInfos())
        {
            try
            {
                var isDirectory = item.Attributes.HasFlag(FileAttributes.Directory);
                entries.Add(new LocalEntry(
                    item.Name,
                    item.FullName,
                    isDirectory,
                    isDirectory ? 0 : ((FileInfo)item).Length,
                    new DateTimeOffset(item.LastWriteTimeUtc, TimeSpan.Zero)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Safe: one unreadable sibling should not hide all other files here.
            }
        }

        entries.Sort((left, right) =>
        {
            if (left.IsDirectory != right.IsDirectory)
            {
                // Comparing right against left puts folders first, because true sorts after false.
                return right.IsDirectory.CompareTo(left.IsDirectory);
            }
            // Within each group the order is by name in the current culture, ignoring case.
            return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
        });
        return entries;
    }

    /// <summary>
    /// Trimming first means "/a/b/" gives "/a" rather than "/a/b"; a root gives null.
    /// </summary>
    public static string? Parent(string path) =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));

    /// <summary>
    /// Resolves one local directory-entry name back to an absolute child path.
    /// Keeping this here protects the UI from rejected absolute or traversing names.
    /// </summary>
    public static string? ChildPath(string directory, string name)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(name);

        // Each invalid file-name character becomes an underscore, so "a/b" turns into "a_b";
        // separators never survive into the combined path.
        var leaf = string.Join('_', name.Split(Path.GetInvalidFileNameChars()));
        // Blank, "." and ".." would point at the directory itself or above it, so they are
        // rejected before any path is built.
        if (leaf.Trim() is "" or "." or "..")
        {
            return null;
        }

        // Trimming the trailing separator makes the parent comparable with what GetDirectoryName
        // returns for the child.
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var child = Path.GetFullPath(Path.Combine(parent, leaf));
        // The containment check needs both conditions: the child's parent must equal the trimmed
        // parent exactly, and the child must not be the parent itself, so a name that resolves
        // elsewhere yields null.
        return string.Equals(Path.GetDirectoryName(child), parent, StringComparison.Ordinal)
            && !string.Equals(child, parent, StringComparison.Ordinal)
            ? child
            : null;
    }

    /// <summary>
    /// Platform root choices for "jump to start". Windows drives are roots; other
    /// platforms expose the local filesystem root, home, then common mounted-volume
    /// parents once each actually exists.
    /// </summary>
    public static IReadOnlyList<string> Roots()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // Only drives that report ready are offered as roots.
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady)
                    {
                        roots.Add(drive.RootDirectory.FullName);
                    }
                }
                catch (IOException)
                {
                    // Safe: a drive that disappeared between enumeration and readiness is not a usable root.
                }
            }
            return roots;
        }

        // On non-Windows platforms "/" always comes first, then home, then each mounted volume
        // found.
        roots.Add("/");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
        {
            roots.Add(home);
        }
        foreach (var parent in new[]
                 {
                     $"/run/media/{Environment.UserName}",
                     "/media",
                     "/mnt",
                     "/Volumes",
                 })
        {
            try
            {
                if (Directory.Exists(parent))
                {
                    // This lists the volumes under each parent, not the parent folder itself.
                    roots.AddRange(Directory.EnumerateDirectories(parent));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Safe: a filesystem mount race does not invalidate the local browser roots.
            }
        }
        return roots;
    }
}
