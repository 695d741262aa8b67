using CalraVo.Client.Auth;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;
using CalraVo.Client.Terminal;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace CalraVo.Client.App;

internal sealed partial class CalraVoApp
{
    /// <summary>
    /// Builds the window's view model over the parts Compose has made, with the clipboard of the
    /// main window, the UI thread to post to, and a watch on the settings file.
    /// </summary>
    private static MainWindowViewModel BuildShell(
        IClassicDesktopStyleApplicationLifetime desktop,
        ClientPaths paths,
        ClientCacheFactory caches,
        TerminalWorkspace workspace,
        VaultKnownHostStore knownHosts,
        IDeviceKeyStore deviceKeys,
        SshNetConnectionFactory connections,
        IBrowserLauncher browser,
        IUpdateChannel updateChannel)
    {
        var shell = new MainWindowViewModel(new ShellServices(
            paths,
            caches,
            workspace,
            knownHosts,
            deviceKeys,
            connections,
            browser,
            updateChannel,
            new SpelunkTunnel(),
            new SshReachabilityProbe(),
            ClipboardWriter(desktop),
            ClipboardReader(desktop),
            action => Dispatcher.UIThread.Post(action),
            () => desktop.TryShutdown()));

        // The watcher lives as long as the app: a settings file changed by hand or by another
        // copy of the app is read again on the UI thread.
        paths.EnsureCreated();
        settingsWatcher = WatchFile(paths.SettingsFile, () => Dispatcher.UIThread.Post(shell.ReloadSettings));
        return shell;
    }

    private static FileSystemWatcher? settingsWatcher;
}
