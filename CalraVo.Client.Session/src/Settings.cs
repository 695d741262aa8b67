/*
 * Holds the client's user settings and loads and saves them as JSON in the file named by
 * ClientPaths. Read never throws for a missing, unreadable or malformed file; it falls back to
 * defaults and clamps the font size. Write returns false on I/O or permission failure instead of
 * throwing, and replaces the file through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Session;

public sealed record ClientSettings(
    int TerminalFontSize = ClientSettings.DefaultTerminalFontSize,
    bool AutomaticUpdateChecks = true,
    bool SessionSidebarOpen = true,
    TerminalKeyboardSettings? TerminalKeyboard = null)
{
    public const int DefaultTerminalFontSize = 13;
    public const int MinimumTerminalFontSize = 8;
    public const int MaximumTerminalFontSize = 32;

    /// <summary>
    /// Example: 40 becomes 32, 5 becomes 8, and 13 stays 13.
    /// </summary>
    public static int ClampTerminalFontSize(int pixels)
        => Math.Clamp(pixels, MinimumTerminalFontSize, MaximumTerminalFontSize);
}

public sealed class ClientSettingsStore(ClientPaths paths)
{
    public ClientSettings Read()
    {
        try
        {
            if (!File.Exists(paths.SettingsFile))
                return new ClientSettings();
            // A JSON literal null deserializes to null and yields defaults; otherwise only the
            // font size is corrected, so an out-of-range value saved by hand is pulled into 8 to
            // 32.
            return JsonSerializer.Deserialize(File.ReadAllText(paths.SettingsFile), ClientSettingsJsonContext.Default.ClientSettings) is { } settings
                ? settings with { TerminalFontSize = ClientSettings.ClampTerminalFontSize(settings.TerminalFontSize) }
                : new ClientSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ClientSettings();
        }
    }

    public bool Write(ClientSettings settings)
    {
        // A null argument throws, because the catch below handles only I/O and permission errors.
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            paths.EnsureCreated();
            // Writing to a side file first and then moving it over the old one means a failure
            // partway through writing leaves the previous settings file untouched.
            var temporary = paths.SettingsFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, ClientSettingsJsonContext.Default.ClientSettings));
            File.Move(temporary, paths.SettingsFile, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

// The settings file's JSON: the property names as written, indented so a person can read it.
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ClientSettings))]
internal sealed partial class ClientSettingsJsonContext : JsonSerializerContext;
