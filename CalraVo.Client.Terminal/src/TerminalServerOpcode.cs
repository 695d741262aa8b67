namespace CalraVo.Client.Terminal;

/// <summary>Message kind a host sends to a trusted renderer.</summary>
public enum TerminalServerOpcode : byte
{
    Unspecified = 0,
    Output = 1,
    SessionOpened = 2,

    /// <summary>The session ended. Payload: why, as UTF-8 text.</summary>
    SessionClosed = 3,
    SessionActivated = 4,
    SessionRemoved = 5,

    /// <summary>Paste a payload into the named session's shell. Payload: one flag
    /// byte — 1 executes each delivered line, 0 leaves text pending at the cursor
    /// — followed by the UTF-8 text.</summary>
    Paste = 6,

    /// <summary>The host's font size changed. Payload: one unsigned byte of pixels.</summary>
    FontSize = 7,

    /// <summary>Clipboard text for the named session. Payload: UTF-8 text.</summary>
    Clipboard = 8,

    /// <summary>Output for the named session was dropped. Payload: the dropped byte count,
    /// uint64 big-endian.</summary>
    OutputDropped = 9,
}
