namespace CalraVo.Client.Ssh;

/// <summary>
/// What one remote name turned out to be.
/// </summary>
public enum SftpEntryKind
{
    /// <summary>
    /// An ordinary file.
    /// </summary>
    File,

    /// <summary>
    /// A directory.
    /// </summary>
    Directory,

    /// <summary>
    /// A symbolic link.
    /// </summary>
    SymbolicLink,

    /// <summary>
    /// Any other object kind, including one whose type the server did not say.
    /// </summary>
    Other,
}
