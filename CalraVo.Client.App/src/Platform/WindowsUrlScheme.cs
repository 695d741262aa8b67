using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// Registering the <c>calravo://</c> scheme.
///
/// <para><b>HKCU, not HKLM.</b> It asks for no administration and registers for this user alone.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsUrlScheme
{
    private const string KeyPath = @"Software\Classes\calravo";
    private const string CommandPath = @"shell\open\command";

    /// <summary>
    /// Registers the given executable for the scheme.
    /// </summary>
    internal static void Register(string executable)
    {
        // CreateSubKey opens the key if it already exists, so registering again overwrites values
        // rather than failing.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
        {
            // The default value names the scheme; the URL: prefix marks it as a protocol
            // description.
            key.SetValue(string.Empty, "URL:CalraVo");

            // Without this empty value Windows does not offer the scheme as a launchable one.
            key.SetValue("URL Protocol", string.Empty);

            // The executable's own icon, so the protocol has a face in Windows.
            using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
            {
                // ",0" selects the first icon resource inside the executable.
                icon.SetValue(string.Empty, $"\"{executable}\",0");
            }

            using RegistryKey command = key.CreateSubKey(CommandPath);
            // Written last, so the command exists only once the other values are in place.
            command.SetValue(string.Empty, CommandFor(executable));
        }
    }

    /// <summary>
    /// Removes the registration, but only when it still points at this executable.
    /// </summary>
    internal static void Unregister(string executable)
    {
        string registered = null;
        // Path.Combine uses a backslash on Windows, giving the full command subkey path.
        using (RegistryKey command = Registry.CurrentUser.OpenSubKey(Path.Combine(KeyPath, CommandPath)))
        {
            // A missing key or a non-string value both leave registered null, and null never
            // equals a command, so nothing is deleted.
            registered = command?.GetValue(string.Empty) as string;
        }

        // This leaves a registration written by another install path in place, since the quoted
        // path must match apart from case.
        if (IsOurs(registered, executable))
        {
            // The whole calravo tree goes, including DefaultIcon; an already-missing tree is not an
            // error.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// The open command: the quoted executable followed by the quoted link. The quotes are part of it, because
    /// the executable's path can contain spaces.
    /// </summary>
    internal static string CommandFor(string executable) => $"\"{executable}\" \"%1\"";

    /// <summary>
    /// Ours means the value is the exact <see cref="CommandFor"/> entry point, differing only in case.
    /// </summary>
    internal static bool IsOurs(string registered, string executable)
        => string.Equals(registered, CommandFor(executable), StringComparison.OrdinalIgnoreCase);
}
