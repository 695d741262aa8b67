namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// Ctrl and Alt for the payloads the on-screen keyboard sends.
///
/// <para>
/// Cursor keys take xterm's modifier parameter; a single byte takes its control
/// form under Ctrl; Alt puts ESC in front.
/// </para>
/// </summary>
internal static class TerminalModifiers
{
    // xterm's modifier parameter: 1 + Shift + 2·Alt + 4·Ctrl, 7 for both.
    internal static byte[] Apply(byte[] payload, bool control, bool alt)
    {
        // With neither modifier the same array comes back, not a copy.
        ArgumentNullException.ThrowIfNull(payload);

        if (!control && !alt)
        {
            return payload;
        }

        // The arrows, Home and End — `ESC [ X` — carry the modifier as `ESC [ 1 ; m X`.
        if (payload is [0x1B, (byte)'[', var final]
            && final is (byte)'A' or (byte)'B' or (byte)'C' or (byte)'D' or (byte)'F' or (byte)'H')
        {
            // For example, Ctrl+Alt+Up gives 1 + 2 + 4 = 7, sent as "ESC [ 1 ; 7 A".
            int modifier = 1 + (alt ? 2 : 0) + (control ? 4 : 0);

            // The modifier is at most 7, so it always fits in a single digit.
            return [0x1B, (byte)'[', (byte)'1', (byte)';', (byte)('0' + modifier), final];
        }

        var bytes = payload;

        // Ctrl has control forms, letter or not: Ctrl-Space is NUL, and punctuation has
        // forms of its own — Ctrl-[ is ESC, Ctrl-\ is FS, Ctrl-] / Ctrl-^ / Ctrl-_ the rest.
        if (control && payload is [{ } unmodified])
        {
            bytes = [ControlForm(unmodified)];
        }

        // Alt is applied after Ctrl, so Ctrl+Alt+a sends ESC followed by 0x01.
        return alt ? [0x1B, .. bytes] : bytes;
    }

    private static byte ControlForm(byte c)
    {
        if (c == (byte)' ')
        {
            return 0x00; // Ctrl-Space is NUL
        }

        // Bytes with no control form, such as digits, are sent unchanged.
        return c < 0x80 && KeySequence.TryControl((char)c, out var control) ? control : c;
    }
}
