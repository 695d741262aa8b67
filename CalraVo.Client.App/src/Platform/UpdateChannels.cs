using System;
using System.IO;
using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

internal static class UpdateChannels
{
    internal static IUpdateChannel ForThisMachine()
    {
        if (OperatingSystem.IsLinux())
        {
            return LinuxChannel();
        }

        // Only Windows and macOS go through Velopack. Any other OS reports that updates are
        // unavailable.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return new UnavailableUpdateChannel();
        }

        try
        {
            var manager = VelopackUpdateChannel.CreateManager();

            // A portable launch, or a dev run: nothing to update, and saying so
            // beats a dialog that can only fail.
            return manager.IsInstalled
                ? new VelopackUpdateChannel(manager)
                : new UnavailableUpdateChannel();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new UnavailableUpdateChannel();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static IUpdateChannel LinuxChannel()
    {
        // Each channel has its own install prefix, so stable and nightly never swap each other.
        var installPrefix = DesktopChannel.IsNightly ? "/opt/CalraVo.Nightly" : "/opt/CalraVo";

        // Only a copy running from the /opt install prefix can be swapped; one
        // extracted elsewhere has nothing to update.
        return string.Equals(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), installPrefix,
            StringComparison.Ordinal)
            ? LinuxUpdateChannel.ForInstall(DesktopChannel.Name)
            : new UnavailableUpdateChannel();
    }
}
