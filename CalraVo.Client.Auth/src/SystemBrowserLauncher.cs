using System.Diagnostics;

namespace CalraVo.Client.Auth;

/// <summary>
/// Opens a URL with the system's own opener: the shell on Windows, <c>open</c> on macOS and
/// <c>xdg-open</c> elsewhere.
/// </summary>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);

        ProcessStartInfo start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { url.AbsoluteUri } };
        using Process? process = Process.Start(start);
        return Task.CompletedTask;
    }
}
