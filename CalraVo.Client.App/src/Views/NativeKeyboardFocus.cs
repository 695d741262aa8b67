/*
 * Returns Win32 keyboard focus to an Avalonia window's native handle through user32 SetFocus,
 * doing nothing off Windows or without a nonzero handle.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal static class NativeKeyboardFocus
{
    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint window);

    internal static void ReturnTo(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var handle = window.TryGetPlatformHandle()?.Handle;
        if (handle is { } native && native != nint.Zero)
        {
            SetFocus(native);
        }
    }
}
