using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

// The terminal tabs, the session sidebar and status bar beside them, the terminal font size, and
// the terminal page's clipboard.
internal sealed partial class MainWindowViewModel
{
    /// <summary>Asked when a session has opened, or a tab was chosen, so the window hands the keyboard to the terminal page.</summary>
    internal event EventHandler? TerminalSessionOpened;

    internal event EventHandler? TerminalFocusRequested;

    internal ObservableCollection<TerminalTabViewModel> SessionTabs { get; } = [];

    /// <summary>The page every tab paints into, served by the workspace on loopback.</summary>
    internal Uri TerminalPageUrl => services.Workspace.PageUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetry), nameof(IsConnecting), nameof(IsSessionShowing), nameof(QuickAccessPaths))]
    [NotifyPropertyChangedFor(nameof(ConnectionLabel), nameof(IsConnected), nameof(IsDropped), nameof(IsDisconnected),
        nameof(StatusDetail), nameof(HostLabel), nameof(ProtocolLabel), nameof(LatencyLabel), nameof(Terminal))]
    private TerminalTabViewModel? selectedTab;

    /// <summary>The terminal the status bar describes: the selected tab.</summary>
    internal TerminalTabViewModel? Terminal => SelectedTab;

    /// <summary>A tab that failed to connect, or whose session dropped, can connect again.</summary>
    internal bool CanRetry => SelectedTab is { IsFailed: true } or { IsDropped: true };

    /// <summary>The connecting card: the chosen tab is still connecting, or stopped at a step.</summary>
    internal bool IsConnecting => SelectedTab is { IsConnecting: true } or { IsFailed: true };

    /// <summary>The connect-password question stands in front of the terminal.</summary>
    internal bool IsPromptShowing => Vault is { IsAskingForConnectPassword: true };

    /// <summary>The terminal view: a session is on the chosen tab, and no password question stands where it goes.</summary>
    internal bool IsSessionShowing => !IsPromptShowing && SelectedTab is { IsConnected: true } or { IsDropped: true } or { IsClosed: true };

    internal bool IsHostKeyDecisionShowing => Vault?.PendingHostKey is not null;

    [ObservableProperty]
    private bool isSidebarOpen;

    partial void OnIsSidebarOpenChanged(bool value) => WriteSettings(preferences with { SessionSidebarOpen = value });

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarOpen = !IsSidebarOpen;

    internal string SwitchSurfaceLabel => IsSftpShowing ? "TERMINAL" : "FILES";

    /// <summary>The sidebar's switch between the tab's terminal and its files.</summary>
    [RelayCommand]
    private Task SwitchSurfaceAsync()
    {
        if (IsSftpShowing)
        {
            Surface = ShellSurface.Terminal;
            return Task.CompletedTask;
        }

        return SelectedTab is { } tab ? BrowseTabAsync(tab, path: null) : Task.CompletedTask;
    }

    // The status bar's facts about the chosen tab.
    internal string? ConnectionLabel => SelectedTab?.State switch
    {
        TabState.Connected => "CONNECTED",
        TabState.Connecting => "CONNECTING",
        TabState.Dropped => "DROPPED",
        TabState.Failed => "FAILED",
        TabState.Closed => "CLOSED",
        _ => null,
    };

    internal bool IsConnected => SelectedTab is { IsConnected: true };

    internal bool IsDropped => SelectedTab is { IsDropped: true };

    /// <summary>The chosen tab's session has ended (the ended bar); a failed attempt shows on the connecting card instead.</summary>
    internal bool IsDisconnected => SelectedTab is { IsDropped: true } or { IsClosed: true };

    internal string? StatusDetail => SelectedTab?.FailureMessage;

    internal string? HostLabel => SelectedTab?.Subtitle;

    internal string? ProtocolLabel => SelectedTab?.Protocol;

    /// <summary>No round-trip is measured yet, so nothing is shown.</summary>
    internal string? LatencyLabel => null;

    internal string? ActiveTabTitle => SelectedTab?.Title;

    [RelayCommand]
    private void SelectTab(TerminalTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }

        foreach (var each in SessionTabs)
        {
            each.IsActive = each == tab;
        }

        SelectedTab = tab;
        IsSettingsMode = false;
        Surface = ShellSurface.Terminal;
        if (tab.SessionId is { } id)
        {
            _ = services.Workspace.ActivateSessionAsync(id, lifetime.Token).AsTask();
        }

        TerminalFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>In SFTP mode a tab opens its host's files.</summary>
    [RelayCommand]
    private Task SelectSftpTabAsync(TerminalTabViewModel? tab)
    {
        if (tab is null)
        {
            return Task.CompletedTask;
        }

        foreach (var each in SessionTabs)
        {
            each.IsActive = each == tab;
        }

        SelectedTab = tab;
        return BrowseTabAsync(tab, path: null);
    }

    /// <summary>A new tab starts from the palette: a host or a typed address.</summary>
    [RelayCommand]
    private void NewTab() => IsSearching = IsUnlocked;

    [RelayCommand]
    private async Task CloseTabAsync(TerminalTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }

        if (tab.SessionId is { } id)
        {
            await services.Workspace.CloseSessionAsync(id);
        }

        var index = SessionTabs.IndexOf(tab);
        SessionTabs.Remove(tab);
        OnTabsChanged();
        if (SelectedTab == tab)
        {
            if (SessionTabs.Count == 0)
            {
                SelectedTab = null;
                Surface = ShellSurface.Screen;
            }
            else
            {
                SelectTab(SessionTabs[Math.Min(index, SessionTabs.Count - 1)]);
            }
        }
    }

    /// <summary>Tries the failed tab's connection again.</summary>
    [RelayCommand]
    private void Retry(TerminalTabViewModel? tab)
    {
        if ((tab ?? SelectedTab) is { } ended && (ended.IsFailed || ended.IsDropped) && retries.TryGetValue(ended, out var again))
        {
            again();
        }
    }

    private readonly Dictionary<TerminalTabViewModel, Action> retries = [];

    private async Task CloseAllTabsAsync()
    {
        foreach (var tab in SessionTabs.ToList())
        {
            await CloseTabAsync(tab);
        }
    }

    private void OnTabsChanged()
    {
        OnPropertyChanged(nameof(WorkspaceLabel));
        OnPropertyChanged(nameof(HasLiveSessions));
        OnPropertyChanged(nameof(LiveSessionsSummary));
        OnPropertyChanged(nameof(QuitInfo));
    }

    private void OnTabStateChanged(TerminalTabViewModel tab)
    {
        OnTabsChanged();
        if (tab == SelectedTab)
        {
            OnSelectedTabChanged(tab);
        }
    }

    partial void OnSelectedTabChanged(TerminalTabViewModel? value)
    {
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsSessionShowing));
        OnPropertyChanged(nameof(ConnectionLabel));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsDropped));
        OnPropertyChanged(nameof(IsDisconnected));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(ActiveTabTitle));
        RetryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A connection attempt has started: a tab shows it. The failed or dropped tab of the same host and
    /// address is reused, so an attempt made again (after a host-key question, or a retry) stays in its tab.
    /// </summary>
    private TerminalTabViewModel BeginTab(Guid attemptId, string title, string address, Guid? hostId, Action? retry)
    {
        var tab = SessionTabs.FirstOrDefault(each => (each.IsFailed || each.IsDropped) && each.HostId == hostId && each.Subtitle == address);
        if (tab is null)
        {
            tab = new TerminalTabViewModel(attemptId, title, address, hostId);
            tab.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TerminalTabViewModel.State))
                {
                    OnTabStateChanged(tab);
                }
            };
            SessionTabs.Add(tab);
        }
        else
        {
            tab.Restart(attemptId);
        }

        if (retry is not null)
        {
            retries[tab] = retry;
        }

        OnTabsChanged();
        SelectTab(tab);
        return tab;
    }

    private TerminalTabViewModel? TabOf(Guid attemptId) => SessionTabs.FirstOrDefault(tab => tab.AttemptId == attemptId);

    /// <summary>The shell is open: the tab shows it, with the host's forwards ready to start over it.</summary>
    private void OpenTab(TerminalTabViewModel tab, uint sessionId, PortForwardList forwards)
    {
        tab.Open(sessionId, services.Workspace.GetSessionFacts(sessionId));
        tab.Forwards.Clear();
        foreach (var rule in forwards)
        {
            tab.Forwards.Add(new PortForwardViewModel(
                rule,
                (spec, cancellationToken) => services.Workspace.StartForwardAsync(sessionId, spec, cancellationToken),
                services.Post));
        }

        OnPropertyChanged(nameof(ProtocolLabel));
        _ = services.Workspace.SetFontSizeAsync(TerminalFontSize, lifetime.Token).AsTask();
        TerminalSessionOpened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens a session in a new tab, reporting each step on it; a failure stays on the tab to retry.</summary>
    internal async Task<TerminalTabViewModel> OpenTerminalAsync(
        string title, string address, Guid? hostId, Func<CancellationToken, Task<SshConnectionRequest>> request,
        PortForwardList forwards, CancellationToken cancellationToken)
    {
        var tab = BeginTab(Guid.NewGuid(), title, address, hostId,
            () => _ = OpenTerminalAsync(title, address, hostId, request, forwards, lifetime.Token));
        var attempt = tab.AttemptId;
        var progress = new Progress<SshConnectionPhase>(phase =>
        {
            if (tab.AttemptId == attempt)
            {
                tab.Advance(phase);
            }
        });
        try
        {
            tab.Advance(SshConnectionPhase.Reaching);
            var sessionId = await services.Workspace.OpenSessionAsync(
                await request(cancellationToken), new TerminalSize(120, 32), progress, cancellationToken);
            OpenTab(tab, sessionId, forwards);
        }
        catch (SshHostKeyUnknownException unknown) when (Vault is { } open)
        {
            // The host-key card asks; once the key is trusted, the tab's retry connects.
            open.AskAboutHostKey(unknown.Presentation, () => Retry(tab));
            tab.Fail("The host presented a key this vault has not seen.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            tab.Fail(exception.Message);
        }

        return tab;
    }

    /// <summary>A Spelunk link: its server, reached through the Spelunk tunnel with this device's Spelunk sign-in.</summary>
    private Task OpenSpelunkTabAsync(SpelunkLink link, CancellationToken cancellationToken) =>
        OpenTerminalAsync(link.Name, link.Hostname + " · Spelunk", hostId: null, async token =>
        {
            var signIns = session!.SpelunkSignIns;
            var account = await signIns.FindAsync(link.ApiBase, token)
                ?? await SpelunkAccountsFor(session).SignInAsync(link.ApiBase, token);
            var key = SpelunkSignIn.Create();
            var route = await services.SpelunkTunnel.OpenAsync(link.ApiBase, link.ServerId, account.Token, HostSecret.DefaultPort, key, token);
            return new SshConnectionRequest(link.Hostname, HostSecret.DefaultPort, route.User ?? SpelunkSignIn.DefaultUser, key.Credential)
            {
                Proxy = route.Proxy,
            };
        }, PortForwardList.Empty, cancellationToken);

    /// <summary>Where a workspace session ended, its tab says so.</summary>
    private void OnSessionEnded(object? sender, TerminalSessionEndedEventArgs e) => services.Post(() =>
    {
        if (SessionTabs.FirstOrDefault(tab => tab.SessionId == e.SessionId) is { } tab)
        {
            tab.End(e.Outcome);
        }
    });

    // The session sidebar.

    /// <summary>The chosen tab's host's pinned folders.</summary>
    internal IReadOnlyList<string> QuickAccessPaths => HostOf(SelectedTab)?.Host.PinnedPaths.ToList() ?? [];

    private HostRowViewModel? HostOf(TerminalTabViewModel? tab) =>
        tab?.HostId is { } id ? Vault?.Hosts.FirstOrDefault(host => host.EntityId == id) : null;

    [RelayCommand]
    private Task OpenQuickAccessAsync(string? path) =>
        SelectedTab is { } tab ? BrowseTabAsync(tab, path) : Task.CompletedTask;

    /// <summary>Quick access and forwards are saved on the host: both open its editor.</summary>
    [RelayCommand]
    private void EditQuickAccess() => EditTabHost();

    [RelayCommand]
    private void AddForward() => EditTabHost();

    private void EditTabHost()
    {
        if (HostOf(SelectedTab) is { } host && Vault is { } vault)
        {
            Navigate(ShellScreen.Hosts);
            vault.SelectedHost = host;
            vault.EditSelectedHostCommand.Execute(null);
        }
    }

    [RelayCommand]
    private Task RunSnipAsync(SnippetRowViewModel? row) =>
        row is not null && Snippets is { } snippets && SelectedTab?.SessionId is { } id
            ? snippets.InsertIntoAsync(id, row.Snippet, row.RunImmediately, lifetime.Token)
            : Task.CompletedTask;

    [RelayCommand]
    private void AddSnip()
    {
        Navigate(ShellScreen.Snippets);
        Snippets?.NewSnippetCommand.Execute(null);
    }

    private async Task BrowseTabAsync(TerminalTabViewModel tab, string? path)
    {
        if (HostOf(tab) is not { } host || Transfers is not { } transfers)
        {
            return;
        }

        Navigate(ShellScreen.Sftp);
        await transfers.BrowseHostAsync(host, path, lifetime.Token);
    }

    // The terminal font size: Ctrl +/−/0, the page's own zoom keys and the Preferences page, kept in the settings file.

    internal int TerminalFontSize => preferences.TerminalFontSize;

    internal bool CanEnlargeTerminalFont => TerminalFontSize < ClientSettings.MaximumTerminalFontSize;

    internal bool CanShrinkTerminalFont => TerminalFontSize > ClientSettings.MinimumTerminalFontSize;

    [RelayCommand]
    private void EnlargeTerminalFont() => SetTerminalFontSize(TerminalFontSize + 1);

    [RelayCommand]
    private void ShrinkTerminalFont() => SetTerminalFontSize(TerminalFontSize - 1);

    [RelayCommand]
    private void ResetTerminalFont() => SetTerminalFontSize(ClientSettings.DefaultTerminalFontSize);

    private void SetTerminalFontSize(int pixels)
    {
        pixels = ClientSettings.ClampTerminalFontSize(pixels);
        if (pixels != TerminalFontSize)
        {
            WriteSettings(preferences with { TerminalFontSize = pixels });
        }

        OnFontSizeChanged();
    }

    /// <summary>The settings file changed on disk (another copy, or a hand edit): its font size is taken up.</summary>
    internal void ReloadSettings()
    {
        preferences = settingsStore.Read();
        OnFontSizeChanged();
    }

    private void OnFontSizeChanged()
    {
        OnPropertyChanged(nameof(TerminalFontSize));
        OnPropertyChanged(nameof(CanEnlargeTerminalFont));
        OnPropertyChanged(nameof(CanShrinkTerminalFont));
        _ = services.Workspace.SetFontSizeAsync(TerminalFontSize, lifetime.Token).AsTask();
    }

    private void WireWorkspace()
    {
        var workspace = services.Workspace;
        workspace.SessionEnded += OnSessionEnded;
        workspace.SessionResized += (_, e) => services.Post(() =>
        {
            if (SessionTabs.FirstOrDefault(tab => tab.SessionId == e.SessionId) is { } tab)
                tab.SizeText = $"{e.Size.Columns}×{e.Size.Rows}";
        });
        workspace.FontSizeStepRequested += (_, e) => services.Post(() =>
            SetTerminalFontSize(e.Step == 0 ? ClientSettings.DefaultTerminalFontSize : TerminalFontSize + Math.Sign(e.Step)));
        workspace.RendererReattached += (_, _) => _ = workspace.SetFontSizeAsync(TerminalFontSize, lifetime.Token).AsTask();
        workspace.ClipboardCopyRequested += (_, e) => services.Post(() => _ = services.WriteClipboard(e.Text));
        workspace.ClipboardPasteRequested += (_, e) => services.Post(async () =>
        {
            if (await services.ReadClipboard() is { Length: > 0 } text)
            {
                await workspace.SendClipboardAsync(e.SessionId, text, lifetime.Token);
            }
        });
    }
}
