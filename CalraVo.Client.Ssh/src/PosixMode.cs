namespace CalraVo.Client.Ssh;

/// <summary>
/// POSIX permission bits between their raw form and the forms SSH.NET reads and writes.
/// </summary>
internal static class PosixMode
{
    /// <summary>
    /// Keeps the owner, group and others bits and gives them as SSH.NET's ChangePermissions takes them: the octal
    /// digits read as a decimal number, e.g. 0x1A4 (rw-r--r--) gives 644.
    /// </summary>
    internal static int Sanitise(int mode) => int.Parse(Convert.ToString(mode & 0x1FF, 8), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The three octal digits of a mode, e.g. "755".
    /// </summary>
    internal static string Format(
        SftpEntryKind kind,
        bool ownerRead, bool ownerWrite, bool ownerExecute,
        bool groupRead, bool groupWrite, bool groupExecute,
        bool othersRead, bool othersWrite, bool othersExecute)
    {
        static char Digit(bool read, bool write, bool execute) =>
            (char)('0' + (read ? 4 : 0) + (write ? 2 : 0) + (execute ? 1 : 0));

        return string.Concat(
            Digit(ownerRead, ownerWrite, ownerExecute),
            Digit(groupRead, groupWrite, groupExecute),
            Digit(othersRead, othersWrite, othersExecute));
    }
}
