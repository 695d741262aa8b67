namespace CalraVo.Client.Session;

// The terminal keyboard preferences: the key bar, group order and visibility, the user's own keys,
// the quick-access tab and the panel toggles. The lists stay actual arrays.
public sealed record TerminalKeyboardSettings(
    string[]? Bar = null,
    string[]? GroupOrder = null,
    string[]? HiddenGroups = null,
    CustomTerminalKey[]? CustomKeys = null,
    string? QuickAccessTab = null,
    bool SidePanelOpen = true,
    bool CursorGestures = true);

// One user-defined key.
public sealed record CustomTerminalKey(string Id, string Label, string Sequence);
