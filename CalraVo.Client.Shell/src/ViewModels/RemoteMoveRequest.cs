namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// The caller's wish underneath a remote rename or move.
/// A host-applied rename or move of a file or directory needs no local copy,
/// so it is not a transfer and must not be modeled as one: the caller names
/// the entry and what shape the operation has.
/// </summary>
internal sealed record RemoteMoveRequest(
    string Name,
    string FullPath,
    bool IsDirectory,
    RemoteMoveKind Kind)
{
    /// <summary>Whether this is a rename rather than a move.</summary>
    internal bool IsRename => Kind == RemoteMoveKind.Rename;

    /// <summary>
    /// The question this confirmation asks.
    /// </summary>
    internal string Question => IsRename
        ? $"Rename '{Name}' on the host"
        : $"Move '{Name}' to another directory";

    /// <summary>
    /// The hint inside the field the human answers the question with.
    /// A rename takes the new name and is limited to the entry's own
    /// directory; a move takes the host path of the new directory, and the
    /// entry keeps its name.
    /// </summary>
    internal string FieldHint =>
        IsRename ? "new name" : "/path/to/directory";

    /// <summary>
    /// The label the confirmation applies under.
    /// </summary>
    internal string ConfirmLabel => IsRename ? "RENAME" : "MOVE";

    /// <summary>
    /// The note shown with this confirmation.
    /// </summary>
    internal string Note => IsRename
        ? "A name already taken is refused, not overwritten."
        : "Relative to the directory showing. A name already taken is refused, not overwritten.";
}
