using CalraVo.Client.App.Platform;
using CalraVo.Client.App.Views;
using CalraVo.Client.Auth;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.Terminal;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Storage;
using CalraVo.Client.Terminal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Velopack;

namespace CalraVo.Client.App;

internal sealed partial class CalraVoApp : global::Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The monogram converters the views look up by key.
        Resources["MonogramBg"] = MonogramBrushConverter.Background;
        Resources["MonogramFg"] = MonogramBrushConverter.Foreground;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window is what the person waits for, so it is up before the rest
            // is composed.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException +=
                static (_, e) => CrashLog.RecordFromTheUiThread(e.Exception);
            // Subscribed before the splash goes up, so an activation that arrives while composing
            // is kept in waitingLink rather than lost.
            ListenForOpenedLinks();
            ShowSomethingWhileComposing(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// A link the operating system hands over while we are running arrives as an
    /// activation; it is parsed and received on the UI thread.
    /// </summary>
    private void ListenForOpenedLinks()
    {
        if (TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime lifetime)
        {
            return;
        }

        lifetime.Activated += (_, e) =>
        {
            if (e is ProtocolActivatedEventArgs { Kind: ActivationKind.OpenUri, Uri: { } uri }
                && SpelunkLink.TryParse(uri.OriginalString, out var link))
            {
                // Receive always runs on the UI thread, so openLink and waitingLink are only
                // touched there and need no lock.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Receive(link));
            }
        };
    }

    private static Action<SpelunkLink>? openLink;
    private static SpelunkLink? waitingLink;

    // Nothing behind it yet (the window is drawn while the rest is composed), so a link
    // that turns up in that gap waits here. A second one overtakes the first.
    private static void Receive(SpelunkLink link)
    {
        if (openLink is { } open)
        {
            open(link);
        }
        else
        {
            waitingLink = link;
        }
    }

    /// <summary>
    /// A splash window is shown at once, and composing the rest is posted behind it
    /// at background priority.
    /// </summary>
    private static void ShowSomethingWhileComposing(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var splash = new SplashWindow();
        desktop.MainWindow = splash;

        // At background priority the splash gets to render before Compose takes over the UI
        // thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ComposeBehind(desktop, splash),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Either the main window is on screen behind the splash, or the splash is still
    /// the only window and says the app would not start, which is better than an
    /// exception in a console nobody is looking at.
    /// </summary>
    private static void ComposeBehind(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        try
        {
            Compose(desktop);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            splash.CouldNotStart(exception.Message);
            // The splash stays as the main window (Compose may have set its window already), so the
            // app stays open with the message until it is closed.
            desktop.MainWindow = splash;
            return;
        }

        // Compose has made the main window; it is shown and the splash goes.
        desktop.MainWindow?.Show();
        // The main window is shown before the splash closes, so there is never a moment without an
        // open window, which under the default shutdown on last window closed would end the app.
        splash.Close();
    }

    private static Func<string, Task> ClipboardWriter(IClassicDesktopStyleApplicationLifetime desktop) =>
        async text =>
        {
            // The main window is looked up at each call, so this follows the swap from splash to
            // main window. Without a clipboard the text is dropped.
            if (TopLevel.GetTopLevel(desktop.MainWindow)?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text).ConfigureAwait(false);
            }
        };

    private static Func<Task<string?>> ClipboardReader(IClassicDesktopStyleApplicationLifetime desktop) =>
        async () => TopLevel.GetTopLevel(desktop.MainWindow)?.Clipboard is { } clipboard
            ? await clipboard.TryGetTextAsync().ConfigureAwait(false)
            : null;

    /// <summary>
    /// The workspace is started before the shell is built over it.
    /// </summary>
    private static TerminalWorkspace StartedWorkspace(Client.Ssh.SshNetConnectionFactory connections)
    {
        var workspace = new TerminalWorkspace(new AvaloniaTerminalAssetProvider(), connections, TimeProvider.System);
        workspace.Start();
        return workspace;
    }

    private static void Compose(IClassicDesktopStyleApplicationLifetime desktop) =>
        Compose(desktop, ClientPaths.ForChannel(DesktopChannel.Name));

    /// <summary>Composes the window over the data folder <paramref name="paths"/> names.</summary>
    internal static void Compose(IClassicDesktopStyleApplicationLifetime desktop, ClientPaths paths)
    {
        var caches = ClientCacheFactory.ForFile(paths.CacheFile);
        var knownHosts = new VaultKnownHostStore();
        var connections = new Client.Ssh.SshNetConnectionFactory(knownHosts);
        var workspace = StartedWorkspace(connections);

        var browser = new SystemBrowserLauncher();
        // The prompt finds its owner window when a PIN is asked for, not now while the splash is
        // still the main window.
        var deviceKeys = DesktopDeviceKeyStores.ForThisMachine(paths, askForPin: PinPrompt(desktop));
        var updateChannel = UpdateChannels.ForThisMachine();

        var shell = BuildShell(
            desktop,
            paths,
            caches,
            workspace,
            knownHosts: knownHosts,
            deviceKeys,
            connections,
            browser,
            updateChannel);

        // This is the window ComposeBehind shows once Compose returns.
        desktop.MainWindow = new MainWindow { DataContext = shell };

        var ourCopy = SingleInstance.Listen(
            paths,
            comeForward: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => BringToFront(desktop.MainWindow)),
            openLink: link => Avalonia.Threading.Dispatcher.UIThread.Post(() => Receive(link)));

        // Set before the waiting link is drained. Since both happen on the UI thread, any link
        // posted after this goes straight to the shell and none is lost in between.
        openLink = shell.OpenLink;

        // One that reached us before the shell was there: either while composing, or
        // the link this launch was started with.
        var ourHand = waitingLink ?? Program.LaunchLink;
        if (ourHand is not null)
        {
            // Cleared because the field is static and would otherwise be opened again.
            waitingLink = null;
            shell.OpenLink(ourHand);
        }

        // Not awaited, so Compose returns and the splash can close while the shell starts.
        _ = shell.StartAsync(CancellationToken.None);

        WireShutdown(desktop, shell, workspace, caches, ourCopy);
    }

    /// <summary>
    /// Another instance of ours was started; the window already open is restored if
    /// minimized and brought forward.
    /// </summary>
    private static void BringToFront(Avalonia.Controls.Window? window)
    {
        if (window is null)
        {
            return;
        }

        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Asks for the device PIN in a window over the current main window.
    /// </summary>
    private static Func<DevicePinPurpose, CancellationToken, ValueTask<string?>> PinPrompt(
        IClassicDesktopStyleApplicationLifetime desktop) =>
        (purpose, cancellationToken) =>
            DevicePinWindow.AskAsync(() => desktop.MainWindow, purpose, cancellationToken);

    /// <summary>
    /// Watches a single file through its directory and reports any change to it.
    /// </summary>
    /// <remarks>
    /// An editor that saves to a temporary file and moves it into place raises a
    /// create or a rename rather than a change, so all three are listened to.
    /// </remarks>
    private static FileSystemWatcher WatchFile(string path, Action onChanged)
    {
        var watcher = new FileSystemWatcher(
            Path.GetDirectoryName(path)!,
            Path.GetFileName(path))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };

        // These run on a thread-pool thread, and one save can raise several events, so onChanged
        // may run more than once per edit.
        watcher.Changed += (_, _) => onChanged();
        watcher.Created += (_, _) => onChanged();
        watcher.Renamed += (_, _) => onChanged();
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private static void WireShutdown(
        IClassicDesktopStyleApplicationLifetime desktop,
        MainWindowViewModel viewModel,
        TerminalWorkspace workspace,
        ClientCacheFactory caches,
        IAsyncDisposable others)
    {
        var shuttingDown = false;

        // Cancelled and redone rather than allowed to run its own: its own would
        // exit while connections it never told are still open behind it.
        desktop.ShutdownRequested += async (_, e) =>
        {
            // Once the flag is set, any later request returns without cancelling and so goes
            // through.
            if (shuttingDown)
            {
                return;
            }

            shuttingDown = true;
            // This must be set before the first await: the caller reads Cancel as soon as the
            // handler yields.
            e.Cancel = true;

            // ConfigureAwait(true) keeps each step on the UI thread, so Shutdown is called from
            // there. The shell goes first, then the workspace under it, then the listener, and the
            // cache file last.
            await viewModel.DisposeAsync().ConfigureAwait(true);
            await workspace.DisposeAsync().ConfigureAwait(true);
            await others.DisposeAsync().ConfigureAwait(true);
            caches.Dispose();

            desktop.Shutdown();
        };
    }
}

internal static class Program
{
    /// <summary>
    /// The link this launch was started with, read once the app is composed.
    /// </summary>
    internal static SpelunkLink? LaunchLink { get; private set; }

    [global::System.STAThread]
    public static void Main(string[] args)
    {
        // This must be first, because when the installer starts the executable for a hook, the
        // callback runs and the process exits here.
        RunVelopack();
        // Before Avalonia starts, so the variable is in place before any WebView2 reads it.
        KeepTheWebViewProfileOutOfTheInstallDirectory();

        var paths = ClientPaths.ForChannel(DesktopChannel.Name);
        var link = LinkFrom(args);

        // Another instance already running is handed the link, and this one leaves.
        if (SingleInstance.Claim(paths, link: link) is not { } handHeld)
        {
            return;
        }

        try
        {
            LaunchLink = link;

            // Installed before Avalonia starts, so failures during startup are recorded too.
            CrashLog.Install(paths);

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            handHeld.Dispose();
        }
    }

    private static void RunVelopack()
    {
        var host = VelopackApp.Build();

        if (OperatingSystem.IsWindows())
        {
            host = host
                .OnAfterInstallFastCallback(static _ => RegisterUrlScheme())
                .OnAfterUpdateFastCallback(static _ => RegisterUrlScheme())
                .OnBeforeUninstallFastCallback(static _ => UnregisterUrlScheme());
        }

        host.Run();
    }

    private static SpelunkLink? LinkFrom(string[] args)
    {
        // Only the first argument that looks like a link is used. A malformed one means the app
        // starts with no link.
        var candidate = args.FirstOrDefault(SpelunkLink.LooksLikeOne);
        if (candidate is null || !SpelunkLink.TryParse(candidate, out var link))
        {
            return null;
        }

        return link;
    }

    /// <summary>
    /// Points the calravo:// URL scheme at this executable. Best-effort: a registry
    /// write that fails is left for the next hook.
    /// </summary>
    private static void RegisterUrlScheme()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } executable)
        {
            return;
        }

        try
        {
            WindowsUrlScheme.Register(executable);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Best-effort, as registering is.
    /// </summary>
    private static void UnregisterUrlScheme()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } executable)
        {
            return;
        }

        try
        {
            WindowsUrlScheme.Unregister(executable);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Without a user data folder WebView2 puts its profile next to the executable,
    /// inside the install directory that each update replaces. It is put in the data
    /// directory instead, through WEBVIEW2_USER_DATA_FOLDER.
    /// </summary>
    private static void KeepTheWebViewProfileOutOfTheInstallDirectory()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var folder = Path.Combine(ClientPaths.ForChannel(DesktopChannel.Name).DataDirectory, "WebView2");

        try
        {
            Directory.CreateDirectory(folder);
            // This is set for this process only. If it fails, WebView2 keeps its default location.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static global::Avalonia.AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<CalraVoApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions
            {
                // One typeface for the app.
                DefaultFamilyName = "avares://CalraVo.Client.Shell/Assets/Fonts#Montserrat",

                // Only a code point Montserrat does not carry reaches Inter.
                FontFallbacks = [
                    new FontFallback
                    {
                        FontFamily = new FontFamily("avares://Avalonia.Fonts.Inter/Assets#Inter"),
                    },
                ],
            })
            .LogToTrace();
    }
}
