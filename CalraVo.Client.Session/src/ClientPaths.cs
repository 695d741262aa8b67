namespace CalraVo.Client.Session;

/// <summary>
/// Where one client keeps its state. The nightly channel gets its own directory so it can sit next to a stable install.
/// </summary>
public sealed record ClientPaths(string DataDirectory)
{
    private const string WindowsFolderName = "CalraVo";
    private const string UnixFolderName = "calravo";

    private const string NightlyChannelName = "nightly";
    private const string NightlySuffix = ".Nightly";

    /// <summary>
    /// Computed once, the first time the type is used. Later changes to the environment are not
    /// picked up.
    /// </summary>
    public static ClientPaths Default { get; } = new(ResolveDataDirectory(suffix: null));

    /// <summary>
    /// Exact, case-sensitive match: "Nightly" or any unknown channel gets the default directory.
    /// </summary>
    public static ClientPaths ForChannel(string channel) => string.Equals(channel, NightlyChannelName, StringComparison.Ordinal)
        ? new ClientPaths(ResolveDataDirectory(NightlySuffix))
        : Default;

    public string CacheFile => Path.Combine(DataDirectory, "cache.db");
    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string DeviceKeyFile => Path.Combine(DataDirectory, "device.key");
    public string InstanceLockFile => Path.Combine(DataDirectory, "instance.lock");
    public string CrashLogFile => Path.Combine(DataDirectory, "crash.log");

    public void EnsureCreated() => Directory.CreateDirectory(DataDirectory);

    /// <param name="suffix">Appended to the folder name, lower-cased for the Unix folder. Null means the default directory.</param>
    private static string ResolveDataDirectory(string? suffix)
    {
        // A null suffix adds nothing, giving "CalraVo" and "calravo". The nightly suffix gives
        // "CalraVo.Nightly" and "calravo.nightly".
        var windowsFolder = WindowsFolderName + suffix;
        var unixFolder = UnixFolderName + suffix?.ToLowerInvariant();

        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, windowsFolder);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // macOS uses the capitalised Windows folder name, not the lower-case Unix one.
        if (OperatingSystem.IsMacOS()) return Path.Combine(home, "Library", "Application Support", windowsFolder);

        // Linux / other Unix: $XDG_DATA_HOME when set, else ~/.local/share.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An XDG_DATA_HOME made only of whitespace counts as unset.
        var root = string.IsNullOrWhiteSpace(xdg) ? Path.Combine(home, ".local", "share") : xdg;
        return Path.Combine(root, unixFolder);
    }
}
