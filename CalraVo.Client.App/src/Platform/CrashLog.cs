using System.Threading;
using System.Threading.Tasks;

namespace CalraVo.Client.App.Platform;

using CalraVo.Client.Session;

/// <summary>
/// Appends unhandled and unobserved exceptions to the client's crash log file,
/// starting it afresh once it grows past <see cref="MaxBytes"/>.
/// </summary>
internal static class CrashLog
{
    /// <summary>
    /// 1 MiB; past this the next entry deletes the file and starts a new one.
    /// </summary>
    const long MaxBytes = 1024 * 1024;
    static readonly Lock Gate = new();
    static string? file;

    /// <summary>
    /// Installed before anything else, so startup crashes land in the file too.
    /// </summary>
    internal static void Install(ClientPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        file = paths.CrashLogFile;

        // ExceptionObject may not be an Exception, in which case the entry records no exception
        // text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("Unhandled", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("Unobserved task", e.Exception);
            // Marks it observed once it is logged, so it does not escalate further.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Dispatcher-level exceptions.
    /// </summary>
    internal static void RecordFromTheUiThread(Exception exception) => Write("UI thread", exception);

    /// <summary>
    /// Appends one entry. Never throws - a logger that can take the program down is worse
    /// than the crash it was asked to record.
    /// </summary>
    internal static void Write(string where, Exception? exception)
    {
        // Entries before Install are dropped.
        if (file is not { } path)
            return;
        var entry = $"{DateTimeOffset.UtcNow:O} {where}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";

        // Serialises writers so that concurrent entries do not interleave or race the size check.
        using var scope = Gate.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                File.Delete(path);
            File.AppendAllText(path, entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }
}
