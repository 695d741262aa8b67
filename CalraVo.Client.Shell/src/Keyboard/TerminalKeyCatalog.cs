using System.Collections.Frozen;
using System.Text;

namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// The keys each group sends, and keys built from a user's own notation.
/// </summary>
internal static class TerminalKeyCatalog
{
    /// <summary>
    /// The ids of user keys begin with this, which keeps them apart from the catalogue ids.
    /// </summary>
    internal const string CustomPrefix = "custom:";

    // The group id under which a user's own keys are listed.
    internal const string CustomGroupId = "custom";

    // The most keys a bar holds.
    internal const int MaximumBarKeys = 16;

    // How many keys a row of the bar holds.
    internal const int BarRowWidth = 8;

    // A key that sends fixed bytes.
    private static TerminalKey Send(string id, string label, string hint, params byte[] bytes) =>
        new(id, label, TerminalKeyKind.Send, bytes, hint);

    // A key that types text, sent as UTF-8.
    private static TerminalKey Text(string id, string label, string hint, string text) =>
        new(id, label, TerminalKeyKind.Send, Encoding.UTF8.GetBytes(text), hint);

    // A CSI sequence: ESC [ and what follows.
    private static byte[] Csi(string tail) => [0x1B, (byte)'[', .. Encoding.ASCII.GetBytes(tail)];

    // SS3 — single shift three — the form F1–F4 arrive in on a VT terminal.
    private static byte[] Ss3(char final) => [0x1B, (byte)'O', (byte)final];

    // tmux's default prefix, Ctrl-B, then a key.
    private static TerminalKey Tmux(string id, string key, string hint) =>
        new(id, $"ctrl+B {key}", TerminalKeyKind.Send, [0x02, .. Encoding.ASCII.GetBytes(key)], hint);

    // Esc to reach normal mode, then the command.
    private static TerminalKey Vim(string id, string label, string command, string hint) =>
        new(id, label, TerminalKeyKind.Send, [0x1B, .. Encoding.ASCII.GetBytes(command)], hint);

    // The letter's control byte, hinted from ControlHints.
    private static TerminalKey Control(char letter) =>
        Send($"ctrl-{char.ToLowerInvariant(letter)}", $"^{letter}", ControlHints.GetValueOrDefault(letter, $"Ctrl+{letter}"), (byte)(letter & 0x1F));

    // A key from a sequence the user wrote in notation — `:w\r`, `!!\r`, `^[`. Null when the
    // notation is malformed or sends nothing.
    internal static TerminalKey? FromCustom(string id, string label, string sequence)
    {
        // An empty sequence is refused as well, since a key that sends nothing would do nothing.
        if (!KeySequence.TryParse(sequence, out var bytes) || bytes.Length == 0)
        {
            return null;
        }

        return new TerminalKey(id, label, TerminalKeyKind.Send, bytes, $"Sends {sequence}");
    }

    // The hints of the control keys.
    private static readonly Dictionary<char, string> ControlHints = new()
    {
        ['C'] = "Interrupt the running command",
        ['D'] = "End of input; logs out at an empty prompt",
        ['Z'] = "Suspend the running command",
        ['L'] = "Clear the screen",
        ['R'] = "Search command history",
        ['A'] = "Start of the line",
        ['E'] = "End of the line",
        ['U'] = "Delete to the start of the line",
        ['W'] = "Delete the word before the cursor",
        ['K'] = "Delete to the end of the line",
    };

    /// <summary>
    /// Ids must be unique across all groups, because ById throws on a duplicate when it is built.
    /// </summary>
    internal static IReadOnlyList<TerminalKeyGroup> Groups { get; } =
    [
        new(
            "essentials",
            "ESSENTIALS",
            [
                Send("esc", "esc", "Escape", 0x1B),
                Send("tab", "tab", "Complete a command or path", 0x09),
                Send("shift-tab", "shift+tab", "Backwards through completions and forms", Csi("Z")),
                new TerminalKey("ctrl", "ctrl", TerminalKeyKind.Control, [], "Hold Ctrl for the next key"),
                new TerminalKey("alt", "alt", TerminalKeyKind.Alt, [], "Hold Alt for the next key"),
                Send("enter", "⏎", "Enter", 0x0D),
                // Paste has no bytes of its own: the clipboard is read when the key is pressed.
                new TerminalKey("paste", "paste", TerminalKeyKind.Paste, [], "Paste the clipboard"),
                Send("ins", "ins", "Insert", Csi("2~")),
                Send("del", "del", "Delete forwards", Csi("3~")),
            ]),
        new(
            "cursor",
            "CURSOR",
            [
                Send("left", "←", "Left", Csi("D")),
                Send("down", "↓", "Down; the next command in history", Csi("B")),
                Send("up", "↑", "Up; the previous command in history", Csi("A")),
                Send("right", "→", "Right", Csi("C")),
                Send("home", "home", "Start of the line", Csi("H")),
                Send("end", "end", "End of the line", Csi("F")),
                Send("pgup", "pgup", "Page up", Csi("5~")),
                Send("pgdn", "pgdn", "Page down", Csi("6~")),
            ]),
        new(
            "control",
            "CONTROL",
            [
                Control('C'), Control('D'), Control('Z'), Control('L'), Control('R'),
                Control('A'), Control('E'), Control('U'), Control('W'), Control('K'),
            ]),
        new(
            "symbols",
            "SYMBOLS",
            [
                // The symbols a command line is written in, which a phone's keyboard
                // hides behind other layers.
                Text("pipe", "|", "Pipe", "|"),
                Text("dash", "-", "Hyphen", "-"),
                Text("underscore", "_", "Underscore", "_"),
                Text("tilde", "~", "Home directory", "~"),
                Text("slash", "/", "Slash", "/"),
                Text("backslash", "\\", "Backslash", "\\"),
                Text("backtick", "`", "Backtick", "`"),
                Text("star", "*", "Asterisk", "*"),
                Text("amp", "&", "Ampersand", "&"),
                Text("dollar", "$", "Dollar", "$"),
                Text("lt", "<", "Less than", "<"),
                Text("gt", ">", "Greater than", ">"),
                Text("lbrace", "{", "Left brace", "{"),
                Text("rbrace", "}", "Right brace", "}"),
                Text("lbracket", "[", "Left bracket", "["),
                Text("rbracket", "]", "Right bracket", "]"),
            ]),
        new(
            "tmux",
            "TMUX",
            [
                Send("tmux-prefix", "^B", "The tmux prefix", 0x02),
                Tmux("tmux-new", "c", "New window"),
                Tmux("tmux-next", "n", "Next window"),
                Tmux("tmux-prev", "p", "Previous window"),
                Tmux("tmux-split-v", "%", "Split side by side"),
                Tmux("tmux-split-h", "\"", "Split top and bottom"),
                Tmux("tmux-other", "o", "Next pane"),
                Tmux("tmux-kill", "x", "Close the pane"),
                Tmux("tmux-detach", "d", "Detach"),
                Tmux("tmux-copy", "[", "Scroll and copy mode"),
            ]),
        new(
            "vim",
            "VIM",
            [
                // Ex commands end on Enter.
                Vim("vim-write", ":w", ":w\r", "Save"),
                Vim("vim-quit", ":q", ":q\r", "Quit"),
                Vim("vim-write-quit", ":wq", ":wq\r", "Save and quit"),
                Vim("vim-force-quit", ":q!", ":q!\r", "Quit without saving"),
                Vim("vim-top", "gg", "gg", "First line"),
                Vim("vim-bottom", "G", "G", "Last line"),
            ]),
        new(
            "function",
            "FUNCTION",
            [
                Send("f1", "F1", "F1", Ss3('P')),
                Send("f2", "F2", "F2", Ss3('Q')),
                Send("f3", "F3", "F3", Ss3('R')),
                Send("f4", "F4", "F4", Ss3('S')),
                Send("f5", "F5", "F5", Csi("15~")),
                Send("f6", "F6", "F6", Csi("17~")),
                Send("f7", "F7", "F7", Csi("18~")),
                Send("f8", "F8", "F8", Csi("19~")),
                Send("f9", "F9", "F9", Csi("20~")),
                Send("f10", "F10", "F10", Csi("21~")),
                Send("f11", "F11", "F11", Csi("23~")),
                Send("f12", "F12", "F12", Csi("24~")),
            ]),
    ];

    // What the bar offers before the user has chosen any keys.
    internal static IReadOnlyList<string> DefaultBar { get; } =
    [
        "esc", "tab", "ctrl", "alt", "pipe", "dash", "slash", "tilde",
        "left", "down", "up", "right", "paste",
    ];

    // Every catalogue key by its id.
    internal static FrozenDictionary<string, TerminalKey> ById { get; } =
        Groups.SelectMany(g => g.Keys).ToFrozenDictionary(k => k.Id, StringComparer.Ordinal);
}
