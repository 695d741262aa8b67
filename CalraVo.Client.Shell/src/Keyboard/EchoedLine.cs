using System.Globalization;
using System.Text;

namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// Recovers what was typed from what the shell echoed back, including what
/// rubbing out changed.
///
/// <para>
/// The line is kept cell by cell. <c>\r</c> returns the cursor to column zero
/// without ending the row, <c>\n</c> starts a fresh row, and a backspace moves the
/// cursor back one cell. Escape sequences are consumed, and the cursor-movement,
/// erase, delete and insert sequences a line editor redraws with are applied.
/// </para>
/// </summary>
internal static class EchoedLine
{
    /// <summary>
    /// The last line of the echoed bytes, as it stands on screen.
    /// </summary>
    internal static string LastLine(ReadOnlySpan<byte> tail)
    {
        // The tail is decoded as a whole, so a multi-byte character cut off at its start comes out
        // as U+FFFD and is then kept as a cell.
        var text = Encoding.UTF8.GetString(tail);

        var line = new StringBuilder();
        var cursor = 0;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            switch (c)
            {
                // A carriage return keeps the row's text, so what follows overwrites it from
                // column zero rather than starting over.
                case '\r': cursor = 0; continue;
                case '\n': line.Clear(); cursor = 0; continue; // a fresh row of output
                case '\b': cursor = Math.Max(0, cursor - 1); continue; // rubbed out, not a row above
                // Escape returns the index of the sequence's last character, and the loop's
                // increment steps past it.
                case (char)0x1B: i = Escape(text, i, line, ref cursor); continue;
                // DEL in the echo is ignored; rubbing out shows up as backspaces and CSI edits
                // instead.
                case (char)0x7F: continue;
            }

            if (c < ' ')
            {
                continue; // bell, etc.: not part of the line
            }

            // Printable characters overwrite the cell under the cursor, so "abc\rX" gives "Xbc".
            Put(line, ref cursor, c);
        }

        return line.ToString();
    }

    // Write where the cursor is. While cursor < Length the row is rewritten in
    // place.
    private static void Put(StringBuilder line, ref int cursor, char c)
    {
        // Cells are padded only when text is written, so a cursor that moves forward and never
        // writes leaves no trailing blanks.
        while (line.Length < cursor)
        {
            line.Append(' '); // a cursor-forward moved past the end: those cells are blank
        }

        if (cursor < line.Length)
        {
            line[cursor] = c;
        }
        else
        {
            line.Append(c);
        }

        ++cursor;
    }

    // A whole escape sequence, including its body, so none of it reads as ordinary
    // text. Returns the index of the sequence's last character, or the end of input
    // for a sequence that was cut off.
    private static int Escape(string text, int at, StringBuilder line, ref int cursor)
    {
        // A lone ESC at the end is consumed by itself.
        if (at + 1 >= text.Length)
        {
            return at;
        }

        switch (text[at + 1])
        {
            case '[': return ControlSequence(text, at + 2, line, ref cursor);
            case ']':
                {
                    // OSC runs to BEL or to ST.
                    for (var i = at + 2; i < text.Length; i++)
                    {
                        if (text[i] == '\a')
                        {
                            return i;
                        }
                        if (text[i] == '\u001B' && i + 1 < text.Length && text[i + 1] == '\\')
                        {
                            return i + 1;
                        }
                    }

                    // An OSC without its terminator swallows the rest of the input.
                    return text.Length - 1;
                }

            // Character-set designators name a set right after the introducer, and
            // that name is part of the sequence, not text — `ESC ( B` selects ASCII.
            case '(' or ')' or '*' or '+':
                // Clamped so that a designator cut off after its introducer does not point past
                // the end.
                return Math.Min(at + 2, text.Length - 1);

            default:
                // Any other two-character escape is consumed together with the character that
                // follows ESC.
                return at + 1;
        }
    }

    // A CSI: parameters, intermediates and a final byte. Cursor movement, erase in
    // line, delete and insert characters are applied to the line; every other final
    // is consumed.
    private static int ControlSequence(string text, int from, StringBuilder line, ref int cursor)
    {
        var i = from;

        // Up to the final byte.
        while (i < text.Length && text[i] is < '@' or > '~')
        {
            ++i;
        }

        if (i >= text.Length)
        {
            // A CSI without a final byte consumes everything to the end.
            return text.Length - 1;
        }

        // The parameter is a count, 1 when absent or not a plain number.
        var number = text[from..i];
        // Parameters such as "2;5" or "?25" do not parse as a plain number and count as 1.
        var count = int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;

        switch (text[i])
        {
            case 'C': cursor += count; break;
            case 'D': cursor = Math.Max(0, cursor - count); break;
            // CHA is 1-based, so "ESC [ 5 G" puts the cursor at index 4.
            case 'G': cursor = count - 1; break;
            case 'K': EraseInLine(line, cursor, number); break;
            case 'P':
                if (cursor < line.Length)
                {
                    line.Remove(cursor, Math.Min(count, line.Length - cursor));
                }

                break;
            case '@':
                if (cursor < line.Length)
                {
                    // Inserting at or past the end is skipped, since those cells are blank anyway.
                    line.Insert(cursor, new string(' ', count));
                }

                break;
        }

        return i;
    }

    // `CSI K` erases to the end of the line, `CSI 1K` to the start, `CSI 2K` all of
    // it — leaving the cursor where it was in each case.
    private static void EraseInLine(StringBuilder line, int cursor, string parameters)
    {
        switch (parameters)
        {
            case "" or "0":
                if (cursor < line.Length)
                {
                    // Erasing from the cursor shortens the line only when the cursor is inside it,
                    // and the cursor itself is left alone.
                    line.Length = cursor;
                }

                break;
            case "1":
                // The cell under the cursor is erased too, so "ESC [ 1 K" at cursor 2 blanks
                // indices 0 to 2.
                for (var i = 0; i < Math.Min(cursor + 1, line.Length); ++i)
                {
                    line[i] = ' ';
                }

                break;
            case "2":
                line.Clear();
                break;
        }
    }
}
