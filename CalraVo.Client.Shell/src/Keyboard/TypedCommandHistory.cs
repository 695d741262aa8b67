using System.Collections.ObjectModel;
using System.Text;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
///     What the user typed on each tab's shell, recovered from the bytes the app chose to send.
///     <para>
///         Keystrokes arrive one at a time, usually, but a paste or a UTF-8 character straddling a read
///         boundary arrives in pieces, and a line is only decided once a carriage return lands. So bytes
///         accumulate per session and commit when a return arrives.
///     </para>
///     <para>
///         That return is only a candidate, so every line is inspected before it is kept: backspace removes one
///         character, Ctrl+U and Ctrl+C discard the whole line, an escape-led sequence or another control
///         character taints it, and a line whose echo does not show up in the terminal output is not committed.
///     </para>
/// </summary>
internal sealed class TypedCommandHistory
{
    /// <summary>One in-progress line per session.</summary>
    private readonly Dictionary<uint, LineInProgress> lines = new();

    /// <summary>The recorded list, most recent first, <see cref="Capacity" /> at most.</summary>
    internal ObservableCollection<HistoryEntry> Entries { get; } = new();

    /// <summary>
    ///     Folds application input into the per-tab lines, committing any that a carriage return finished.
    ///     <paramref name="recent" /> supplies the output already written to the terminal, sampled when a line
    ///     begins and again when one ends: the prompt identifies the echoed command, and the alternate-screen
    ///     flag excludes full-screen applications.
    /// </summary>
    internal void Observe(uint sessionId, string host, ReadOnlySpan<byte> sent, Func<RecentOutput> recent)
    {
        ArgumentNullException.ThrowIfNull(recent);
        // Lines are created on first input and live until Forget or Clear.
        if (!lines.TryGetValue(sessionId, out var line))
        {
            line = new LineInProgress();
            lines[sessionId] = line;
        }

        var text = Encoding.UTF8.GetString(sent);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\n' or '\r')
            {
                // Once per line, not once per return byte: a paste that arrives as "cd /tmp\rls\r" is two
                // commands, and a CR+LF pair is one.
                Commit(line, host, recent);
                line.Reset();
                continue;
            }

            // The prompt is sampled only at a line's first character, before the shell echoes
            // anything after it.
            if (!line.Started)
            {
                line.Begin(recent());
            }

            switch (c)
            {
                // Backspace and DEL remove the last typed character.
                case '\b' or (char)0x7F:
                    if (line.Typed.Length > 0)
                    {
                        line.Typed.Length--;
                    }

                    break;
                case (char)0x15 or (char)0x03: // ^U / ^C discard the line outright.
                    // Reset clears Started, so the next character samples the prompt again.
                    line.Reset();
                    break;
                case (char)0x1B:
                    // A cursor or functional-key report. Arrow keys are how the shell's line editor recalls an
                    // earlier command, and Delete removes one ahead of the cursor; either way what the echo
                    // later shows is no longer what was typed.
                    line.Tainted = true;
                    // Returning drops the rest of this chunk, so the sequence's own bytes never
                    // reach Typed as text.
                    return;
                default:
                    {
                        // Tab lands here: completion changes what the shell echoes, so the line is
                        // tainted rather than ended.
                        if (c < 0x20)
                {
                    line.Tainted = true;
                }
                else
                {
                    line.Typed.Append(c);
                }

                break;
                        }
            }
        }
    }

    /// <summary>
    ///     A command put on the shell's input by the client rather than typed by the user. Taints the line
    ///     rather than committing directly — the shell will still echo what this put on its input.
    /// </summary>
    internal void NoteInserted(uint sessionId, Func<RecentOutput> recent)
    {
        ArgumentNullException.ThrowIfNull(recent);
        if (!lines.TryGetValue(sessionId, out var line))
        {
            line = new LineInProgress();
            lines[sessionId] = line;
        }

        if (!line.Started)
        {
            // The prompt is sampled before the inserted text is echoed behind it.
            line.Begin(recent());
        }

        line.Tainted = true;
    }

    /// <summary>A tab closed: whatever it had in flight goes with it.</summary>
    internal void Forget(uint sessionId) => lines.Remove(sessionId);

    /// <summary>Drops every entry and every line in progress.</summary>
    internal void Clear()
    {
        Entries.Clear();
        lines.Clear();
    }

    /// <summary>
    ///     Accepts or discards one finished line.
    ///     <para>
    ///         The echoed line is taken from the output's tail (never while the alternate screen is active) and
    ///         the prompt the line began with is stripped from its front, leaving what the shell shows as the
    ///         command. That is compared with what was typed before anything is recorded.
    ///     </para>
    /// </summary>
    private void Commit(LineInProgress line, string host, Func<RecentOutput> recent)
    {
        // A second return byte, such as the LF of a CR+LF pair, finds the line already reset and
        // unstarted, so it commits nothing. The same holds for a return pressed with nothing
        // typed.
        if (!line.Started)
        {
            return;
        }

        var output = recent();
        // While a full-screen application owns the display, its last line is not an echo of the
        // command.
        if (output is not { AlternateScreen: false })
        {
            return;
        }

        var segment = EchoedLine.LastLine(output.Tail);
        var typed = line.Typed.ToString().Trim();
        string? command = null;
        var prompt = line.Prompt;
        // For example, with the prompt "user@h:~$" and the echoed line "user@h:~$ ls -la", edited
        // is "ls -la".
        if (prompt is { Length: > 0 } && segment.StartsWith(prompt, StringComparison.Ordinal)
            && segment[prompt.Length..].Trim() is { Length: > 0 } edited)
        {
            // What follows the prompt is what the shell received. A tainted line takes it as shown; an
            // untainted one only when it agrees with what was typed.
            command = line.Tainted || string.Equals(edited, typed, StringComparison.Ordinal) ? edited : null;
        }
        else
        {
            // No prompt to strip, or nothing after it: accept what was typed when the echoed line ends with it.
            if (!line.Tainted && typed.Length > 0 && segment.TrimEnd().EndsWith(typed, StringComparison.Ordinal))
            {
                command = typed;
            }
        }

        // This rejects both no command and one longer than MaximumLength, so a 513-character
        // command is dropped.
        if (command is not { Length: <= MaximumLength })
        {
            return;
        }

        // A line without a single letter or digit is not worth recalling, and would displace a real entry
        // from the capped list.
        if (!command.Any(char.IsLetterOrDigit))
        {
            return;
        }

        // A repeated command moves to the front instead of appearing twice.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            if (string.Equals(Entries[i].Command, command, StringComparison.Ordinal))
            {
                Entries.RemoveAt(i);
            }
        }

        Entries.Insert(0, new HistoryEntry(command, host));
        // After the insert the count is at most Capacity + 1, so at most one entry, the oldest, is
        // dropped.
        while (Entries.Count > Capacity)
        {
            Entries.RemoveAt(Entries.Count - 1);
        }
    }

    /// <summary>The most entries the list keeps.</summary>
    internal const int Capacity = 100;

    /// <summary>The longest command recorded; anything longer is discarded.</summary>
    internal const int MaximumLength = 512;

    /// <summary>What one tab has typed since its last line ended — and what the prompt looked like then.</summary>
    private sealed class LineInProgress
    {
        /// <summary>
        ///     The last output line when the first keystroke of this line arrived, trailing whitespace removed,
        ///     or null while the alternate screen was active.
        /// </summary>
        internal string? Prompt { get; private set; }

        /// <summary>
        /// Started can be true while Typed is empty, for example after backspacing everything or
        /// after only control characters. Commit still inspects such a line.
        /// </summary>
        internal bool Started { get; private set; }

        /// <summary>Set by an escape sequence, another control character or an inserted command: the echo no longer equals what was typed.</summary>
        internal bool Tainted { get; set; }

        internal StringBuilder Typed { get; } = new();

        /// <summary>Samples the prompt as the first character lands, while the typed text has not yet covered it.</summary>
        internal void Begin(RecentOutput output) =>
            (Started, Prompt) = (true, output is { AlternateScreen: false } ? EchoedLine.LastLine(output.Tail).TrimEnd() : null);

        internal void Reset()
        {
            Typed.Clear();
            (Prompt, Started, Tainted) = (null, false, false);
        }
    }
}
