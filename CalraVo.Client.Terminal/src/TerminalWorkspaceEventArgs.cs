namespace CalraVo.Client.Terminal;

/// <summary>A session ended, and why.</summary>
public sealed class TerminalSessionEndedEventArgs(uint sessionId, TerminalSessionOutcome outcome) : EventArgs
{
    public uint SessionId { get; } = sessionId;

    public TerminalSessionOutcome Outcome { get; } = outcome;
}

/// <summary>The page asked for a font size step: +1, -1, or 0 to restore the preset.</summary>
public sealed class TerminalFontSizeStepEventArgs(int step) : EventArgs
{
    public int Step { get; } = step;
}

/// <summary>The page copied text for the UI clipboard.</summary>
public sealed class TerminalClipboardCopyEventArgs(string text) : EventArgs
{
    public string Text { get; } = text;
}

/// <summary>The page asked to paste the UI clipboard into a session.</summary>
public sealed class TerminalClipboardPasteEventArgs(uint sessionId) : EventArgs
{
    public uint SessionId { get; } = sessionId;
}

/// <summary>The page gave a session's grid a new size.</summary>
public sealed class TerminalSessionResizedEventArgs(uint sessionId, CalraVo.Client.Ssh.TerminalSize size) : EventArgs
{
    public uint SessionId { get; } = sessionId;

    public CalraVo.Client.Ssh.TerminalSize Size { get; } = size;
}
