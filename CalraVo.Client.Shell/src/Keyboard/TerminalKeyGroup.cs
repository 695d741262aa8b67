namespace CalraVo.Client.Shell.Keyboard;

/// <summary>A titled page of keys: Essentials, Cursor, ….</summary>
internal sealed record TerminalKeyGroup(
    string Id,
    string Title,
    IReadOnlyList<TerminalKey> Keys);
