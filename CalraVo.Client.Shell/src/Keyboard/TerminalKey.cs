namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// One key of the on-screen keyboard and the bytes it sends.
///
/// <para>
/// Made of the <em>bytes</em> each key sends and not the gesture that produces them,
/// so a user's own key is built the same way as the catalogue's.
/// </para>
/// </summary>
internal sealed record TerminalKey(string Id, string Label, TerminalKeyKind Kind, byte[] Bytes, string Hint)
{
    // A label longer than four characters needs a wider button.
    internal bool IsWide => Label.Length > 4;
    /// <summary>
    /// Control and Alt keys send nothing themselves; they change the next key pressed.
    /// </summary>
    internal bool IsModifier => Kind is TerminalKeyKind.Control or TerminalKeyKind.Alt;

    /// <summary>
    /// Ordinal comparison, so an id counts as custom only with the exact lowercase prefix.
    /// </summary>
    internal bool IsCustom => Id.StartsWith(TerminalKeyCatalog.CustomPrefix, StringComparison.Ordinal);
}

/// <summary>What a key does. <see cref="TerminalKeyKind.Send"/> covers the keys that send fixed bytes.</summary>
internal enum TerminalKeyKind
{
    Send,

    /// <summary>
    /// Holds Ctrl for the next key pressed on the board.
    /// </summary>
    Control,

    /// <summary>
    /// Held like <see cref="Control"/>: the next key is sent with ESC before it,
    /// which is the Alt chords readline runs on — ESC-b, ESC-f, ESC-d.
    /// </summary>
    Alt,

    /// <summary>
    /// The clipboard at the moment the key is pressed, through the terminal's paste.
    /// Every other kind sends <see cref="TerminalKey.Bytes"/>; this one has none of its own.
    /// </summary>
    Paste,
}
