/*
 * Keeps track of where the window is: the current screen, whether that screen or the terminal is
 * in front, the search palette, settings mode and its page, and an import opened over the
 * settings. Each Is…Showing flag holds only while the screen surface is in front and the matching
 * screen is chosen. The Is…Active flags check only the screen, so the rail keeps its mark while
 * the terminal shows. A settings-page flag holds only in settings mode with no import open.
 * Navigate routes the two import targets into the settings and sends every other target out of the
 * settings and the palette.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalraVo.Client.Shell.ViewModels;

// Where the window is: which screen, the terminal or a screen, the palette, settings and its pages.
internal sealed partial class MainWindowViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHostsShowing), nameof(IsKeychainShowing), nameof(IsKnownHostsShowing),
        nameof(IsSnippetsShowing), nameof(IsLogsShowing), nameof(IsSftpShowing), nameof(IsTransfersShowing),
        nameof(IsSshMode), nameof(IsOnSideScreen))]
    private ShellScreen screen = ShellScreen.Hosts;

    /// <summary>
    /// Switching between screen and terminal changes every Showing flag and the rail's workspace
    /// label and icon.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenShowing), nameof(IsTerminalShowing), nameof(IsHostsShowing),
        nameof(IsKeychainShowing), nameof(IsKnownHostsShowing), nameof(IsSnippetsShowing), nameof(IsLogsShowing),
        nameof(IsSftpShowing), nameof(IsTransfersShowing), nameof(IsSshMode),
        nameof(WorkspaceLabel), nameof(WorkspaceIcon))]
    private ShellSurface surface = ShellSurface.Screen;

    internal bool IsScreenShowing => Surface == ShellSurface.Screen;

    internal bool IsTerminalShowing => Surface == ShellSurface.Terminal;

    internal bool IsHostsShowing => Showing(ShellScreen.Hosts);

    internal bool IsKeychainShowing => Showing(ShellScreen.Keychain);

    internal bool IsKnownHostsShowing => Showing(ShellScreen.KnownHosts);

    internal bool IsSnippetsShowing => Showing(ShellScreen.Snippets);

    internal bool IsLogsShowing => Showing(ShellScreen.Logs);

    internal bool IsSftpShowing => Showing(ShellScreen.Sftp);

    internal bool IsTransfersShowing => Showing(ShellScreen.Transfers);

    /// <summary>The nav rail's mode switch: SSH (hosts and terminals), SFTP (IsSftpShowing), or S3 (IsTransfersShowing).</summary>
    internal bool IsSshMode => !IsSftpShowing && !IsTransfersShowing;

    /// <summary>A screen reached from another (host keys from the keychain) rather than from the rail.</summary>
    internal bool IsOnSideScreen => Screen == ShellScreen.KnownHosts;

    /// <summary>
    /// These flags ignore Surface, so the rail still marks the last screen while the terminal is in
    /// front.
    /// </summary>
    internal bool IsHostsActive => Screen == ShellScreen.Hosts;

    /// <summary>
    /// Host keys are reached from the keychain, so the keychain button stays lit on that side
    /// screen.
    /// </summary>
    internal bool IsKeychainActive => Screen is ShellScreen.Keychain or ShellScreen.KnownHosts;

    internal bool IsSnippetsActive => Screen == ShellScreen.Snippets;

    internal bool IsLogsActive => Screen == ShellScreen.Logs;

    /// <summary>The rail's button back to the terminal tabs.</summary>
    internal string WorkspaceLabel => SessionTabs.Count == 0 ? "TERMINAL" : $"TERMINAL · {SessionTabs.Count}";

    internal string WorkspaceIcon => IsTerminalShowing ? "\uE5CD" : "\uEB8E";

    private bool Showing(ShellScreen which) => Surface == ShellSurface.Screen && Screen == which;

    /// <summary>
    /// The Active flags are not in Screen's notify list, so they are raised here.
    /// </summary>
    partial void OnScreenChanged(ShellScreen value)
    {
        OnPropertyChanged(nameof(IsHostsActive));
        OnPropertyChanged(nameof(IsKeychainActive));
        OnPropertyChanged(nameof(IsSnippetsActive));
        OnPropertyChanged(nameof(IsLogsActive));
    }

    /// <summary>
    /// Shows a screen. The import screens open as pages of the settings (their back goes to
    /// Preferences); the others leave the settings and the terminal.
    /// </summary>
    [RelayCommand]
    private void Navigate(ShellScreen target)
    {
        // An import target leaves Screen and Surface as they were; the import page shows inside
        // the settings instead.
        if (target is ShellScreen.ImportSshConfig or ShellScreen.ImportHetznerCloud)
        {
            OpenImport = target;
            IsSettingsMode = true;
            return;
        }

        IsSettingsMode = false;
        IsSearching = false;
        Screen = target;
        Surface = ShellSurface.Screen;
        if (target == ShellScreen.Logs && Logs is { } logs)
        {
            // The logs reload without being awaited, on the window's lifetime token.
            _ = logs.ReloadAsync(lifetime.Token);
        }
    }

    [RelayCommand]
    private void ShowSsh() => Navigate(ShellScreen.Hosts);

    [RelayCommand]
    private void ShowRemote(RemoteKind kind)
    {
        // Any kind other than SFTP goes to Transfers; only S3 also loads the bucket list.
        Navigate(kind == RemoteKind.Sftp ? ShellScreen.Sftp : ShellScreen.Transfers);
        if (kind == RemoteKind.S3 && Transfers is { } transfers)
        {
            _ = transfers.ShowBucketsAsync(lifetime.Token);
        }
    }

    /// <summary>Back to the terminal tabs, or to the hosts when no tab is open.</summary>
    [RelayCommand]
    private void ShowWorkspace()
    {
        IsSettingsMode = false;
        // Terminal comes forward only when tabs exist and a screen is in front; pressing again
        // while the terminal shows goes back to the screen, so with 2 tabs it alternates.
        Surface = SessionTabs.Count > 0 && IsScreenShowing ? ShellSurface.Terminal : ShellSurface.Screen;
    }

    [ObservableProperty]
    private bool isSearching;

    /// <summary>The palette (Ctrl+K): search hosts or type an address to connect.</summary>
    [RelayCommand]
    private void ToggleSearch() => IsSearching = IsUnlocked && !IsSearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralPage), nameof(IsVaultsPage), nameof(IsAccountPage), nameof(IsSecurityPage),
        nameof(IsPreferencesPage), nameof(IsGroupsPage), nameof(IsTagsPage))]
    private bool isSettingsMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralPage), nameof(IsVaultsPage), nameof(IsAccountPage), nameof(IsSecurityPage),
        nameof(IsPreferencesPage), nameof(IsGroupsPage), nameof(IsTagsPage))]
    private SettingsPage settingsPage = SettingsPage.General;

    /// <summary>The import opened over the settings, if one is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImportPage), nameof(IsHetznerImportPage), nameof(IsImportOpen),
        nameof(IsGeneralPage), nameof(IsVaultsPage), nameof(IsAccountPage), nameof(IsSecurityPage),
        nameof(IsPreferencesPage), nameof(IsGroupsPage), nameof(IsTagsPage))]
    private ShellScreen? openImport;

    internal bool IsGeneralPage => Page(SettingsPage.General);

    internal bool IsVaultsPage => Page(SettingsPage.Vaults);

    internal bool IsAccountPage => Page(SettingsPage.Account);

    internal bool IsSecurityPage => Page(SettingsPage.Security);

    internal bool IsPreferencesPage => Page(SettingsPage.Preferences);

    internal bool IsGroupsPage => Page(SettingsPage.Groups);

    internal bool IsTagsPage => Page(SettingsPage.Tags);

    internal bool IsImportPage => OpenImport == ShellScreen.ImportSshConfig;

    internal bool IsHetznerImportPage => OpenImport == ShellScreen.ImportHetznerCloud;

    internal bool IsImportOpen => OpenImport is not null;

    /// <summary>
    /// With settings mode on and an SSH config import open, every page flag is false and only
    /// IsImportPage holds.
    /// </summary>
    private bool Page(SettingsPage page) => IsSettingsMode && OpenImport is null && SettingsPage == page;

    [RelayCommand]
    private void EnterSettings(SettingsPage page)
    {
        IsSearching = false;
        // Clearing the import first keeps it from covering the chosen page.
        OpenImport = null;
        SettingsPage = page;
        IsSettingsMode = true;
        if (page == SettingsPage.Vaults && Settings is { } vaults)
        {
            // Opening the Vaults page reloads its list without waiting for it.
            _ = vaults.ReloadAsync(lifetime.Token);
        }
    }

    [RelayCommand]
    private void LeaveSettings()
    {
        OpenImport = null;
        IsSettingsMode = false;
    }

    /// <summary>Back from an import page to Preferences.</summary>
    [RelayCommand]
    private void CloseImport() => OpenImport = null;

    [RelayCommand]
    private void ShowNewVault()
    {
        EnterSettings(SettingsPage.Vaults);
        // Settings is null when no vault is open, so then only the Vaults page opens and no add
        // dialog starts.
        Settings?.AddVaultCommand.Execute(null);
    }
}
