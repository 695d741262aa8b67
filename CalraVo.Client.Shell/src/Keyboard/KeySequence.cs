using System.Globalization;
using System.Text;

namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// Turns a key's notation into the bytes it sends — <c>^C</c>, <c>\x1b[Z</c>,
/// <c>:w\r</c> — kept apart from the keys so the parsing is testable without
/// building the catalogue.
/// </summary>
internal static class KeySequence
{
    /// <summary>
    /// <c>^</c> is the control prefix and <c>\</c> the escape, C-style. Literal
    /// characters pass through as UTF-8.
    ///
    /// <para><paramref name="bytes"/> is what the string amounts to; <c>false</c> when an
    /// escape is malformed — a trailing <c>\</c> or a <c>\x</c> without two hex digits.
    /// A <c>^</c> not followed by a control letter is kept as text. <c>null</c> is
    /// rejected.</para>
    /// </summary>
    internal static bool TryParse(string notation, out byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(notation);

        // Plain characters collect in the literal buffer and are encoded as UTF-8 in one go, so a
        // surrogate pair is never split.
        var output = new List<byte>(notation.Length);
        var literal = new StringBuilder();

        for (var i = 0; i < notation.Length; ++i)
        {
            var c = notation[i];

            if (c == '\\')
            {
                if (!TryEscape(notation, ref i, output, literal))
                {
                    bytes = [];
                    return false;
                }

                continue;
            }

            // A trailing ^, or one before a character with no control form, falls through and is
            // kept as text.
            if (c == '^' && i + 1 < notation.Length && TryControl(notation[i + 1], out var control))
            {
                FlushLiteral(output, literal);
                output.Add(control);
                // Skips the letter that was just consumed.
                ++i;
                continue;
            }

            literal.Append(c);
        }

        FlushLiteral(output, literal);

        bytes = [.. output];
        return true;
    }

    private static bool TryEscape(
        string notation,
        ref int i,
        List<byte> output,
        StringBuilder literal)
    {
        // Moves past the backslash; a backslash at the very end is malformed.
        if (++i >= notation.Length)
        {
            return false;
        }

        switch (notation[i])
        {
            case 'x' or 'X':
                // Exactly two hex digits are read, so "\x1b5" is ESC followed by the text "5".
                if (notation.Length - i - 1 < 2
                    || !byte.TryParse(
                        notation.AsSpan(i + 1, 2),
                        NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture,
                        out var hex))
                {
                    return false;
                }

                FlushLiteral(output, literal);
                output.Add(hex);
                // The loop's own increment then steps past the second digit.
                i += 2;
                break;

            case 'E' or 'e':
            case 'r':
            case 'n':
            case 't':
            case 'b':
            case 'a':
            case '0':
                var mapped = notation[i] switch
                {
                    'E' or 'e' => (byte)0x1B,
                    'r' => (byte)0x0D,
                    'n' => (byte)0x0A,
                    't' => (byte)0x09,
                    'b' => (byte)0x08,
                    'a' => (byte)0x07,
                    _ => (byte)0x00,
                };

                FlushLiteral(output, literal);
                output.Add(mapped);
                break;

            default:
                // Any other escaped character stands for itself; the backslash is dropped.
                literal.Append(notation[i]);
                break;
        }

        return true;
    }

    private static void FlushLiteral(List<byte> output, StringBuilder literal)
    {
        if (literal.Length > 0)
        {
            output.AddRange(Encoding.UTF8.GetBytes(literal.ToString()));
            literal.Clear();
        }
    }

    // The characters that have a control form: `@` through `_`, either case, and `?`.
    internal static bool TryControl(char c, out byte control)
    {
        // `^?` is DEL: the one control that is not a letter mapped to its low five bits.
        if (c == '?')
        {
            control = 0x7F;
            return true;
        }

        // Lower case gives the same control byte, so ^c and ^C both send 0x03.
        var upper = char.ToUpperInvariant(c);
        if (upper is >= '@' and <= '_')
        {
            // For example, ^[ is 0x5B & 0x1F = 0x1B (ESC) and ^@ is NUL.
            control = (byte)(upper & 0x1F);
            return true;
        }

        control = 0;
        return false;
    }
}
