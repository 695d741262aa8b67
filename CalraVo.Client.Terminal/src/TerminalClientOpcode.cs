namespace CalraVo.Client.Terminal;

/// <summary>Message kind a trusted renderer requests from its host.</summary>
public enum TerminalClientOpcode : byte
{
    Unspecified = 0,
    Input = 1,
    Acknowledge = 2,
    Resize = 3,

    /// <summary>The guest changed its logical font size (Ctrl + =/-/0).
    /// Payload: one signed byte; +1 or -1 steps, 0 restores the preset.</summary>
    FontSizeStep = 4,

    /// <summary>Copy the named session's visible text to the host UI clipboard.</summary>
    ClipboardCopy = 5,

    /// <summary>Paste the host UI clipboard into the named session.</summary>
    ClipboardPaste = 6,
}
