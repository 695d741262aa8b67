/*
 * Colors a Windows window frame to match its Avalonia background. It turns on the dark-mode DWM
 * attribute, then, only for a solid background brush, sets the border and caption to that color in
 * COLORREF form.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;

namespace CalraVo.Client.App.Views;

internal static class NativeWindowFrame
{
    private const int BorderColorAttribute = 34;
    private const int CaptionColorAttribute = 35;
    private const int DarkModeAttribute = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window,
        int attribute,
        ref int value,
        int size);

    internal static void MatchTo(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var handle = window.TryGetPlatformHandle()?.Handle;
        if (handle is not { } native || native == nint.Zero)
        {
            return;
        }

        // Dark mode is applied even when the background is not a solid brush.
        Set(native, DarkModeAttribute, 1);
        if (window.Background is not ISolidColorBrush brush)
        {
            return;
        }

        var color = ColorRef(brush.Color);
        Set(native, BorderColorAttribute, color);
        Set(native, CaptionColorAttribute, color);
    }

    private static void Set(nint window, int attribute, int value)
        => DwmSetWindowAttribute(window, attribute, ref value, sizeof(int));

    /// <summary>
    /// Packs red into the low byte, green next and blue above it, and drops alpha; R=0x20, G=0x40,
    /// B=0x60 gives 0x604020.
    /// </summary>
    private static int ColorRef(Color color)
        => color.R | (color.G << 8) | (color.B << 16);
}
