/*
 * Builds the page view models for an opened vault session, tears them down again, and keeps the
 * title bar's account, sync and device-unlock facts current. BuildChildrenAsync loads vault
 * visibility first, installs a connection recorder and a reconnect handler, and creates the
 * VaultViewModel that the other pages are built on. It then starts the vault, snippets and Spelunk
 * sign-ins, and builds the vault toggles last. DisposeChildrenAsync unhooks and disposes the vault
 * and transfers, then nulls every page. The account and sync properties are computed from the
 * shared profile, server and session fields, so each change to server or profile is followed by
 * OnServerChanged or OnAccountChanged to raise them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Import;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Session;
using CalraVo.Client.Transfer;

namespace CalraVo.Client.Shell.ViewModels;

// The open keychain's view models, the account and sync facts of the title bar and user popover,
// the vault toggles, and device unlock.
internal sealed partial class MainWindowViewModel
{
    /// <summary>
    /// IsPromptShowing and IsHostKeyDecisionShowing both read Vault, so replacing it raises them
    /// too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPromptShowing), nameof(IsHostKeyDecisionShowing))]
    private VaultViewModel? vault;

    [ObservableProperty]
    private KnownHostsViewModel? knownHosts;

    [ObservableProperty]
    private LogsViewModel? logs;

    [ObservableProperty]
    private ImportViewModel? import;

    [ObservableProperty]
    private SnippetsViewModel? snippets;

    [ObservableProperty]
    private TransfersViewModel? transfers;

    [ObservableProperty]
    private HetznerImportViewModel? hetznerImport;

    [ObservableProperty]
    private SpelunkSignInsViewModel? spelunk;

    /// <summary>The Vaults page: create, rename, delete, members, share, revoke, rekey.</summary>
    [ObservableProperty]
    private VaultAdministrationViewModel? settings;

    internal SyncStatusViewModel Sync { get; }

    /// <summary>
    /// Set in BuildChildrenAsync and read by the toggle rebuild, the reload and the toggle command;
    /// while it is null those do nothing with visibility.
    /// </summary>
    private VaultVisibility? shownVaults;

    internal ObservableCollection<VaultToggleViewModel> VaultToggles { get; } = [];

    /// <summary>
    /// One readable vault leaves nothing to choose between, so the toggles show only from two
    /// vaults up.
    /// </summary>
    internal bool HasVaultToggles => VaultToggles.Count > 1;

    private async Task BuildChildrenAsync(VaultSession opened, CancellationToken cancellationToken)
    {
        // Visibility is loaded before the vault view model, which receives it, and the same
        // instance later backs the toggles.
        var visibility = await VaultVisibility.LoadAsync(opened, cancellationToken);
        shownVaults = visibility;
        // The recorder becomes the workspace's connection log; DisposeChildrenAsync sets that back
        // to null.
        var recorder = new ConnectionRecorder(opened, services.Clock, Environment.MachineName);
        services.Workspace.ConnectionLog = recorder;
        var reconnect = new ServerReconnectHandler(opened, services.Clock);
        // The resumed server is stored through services.Post, and OnServerChanged then re-raises
        // the sign-in and sync labels and tells Sync.
        reconnect.Reconnected += (_, resumed) => services.Post(() =>
        {
            server = resumed;
            OnServerChanged();
        });
        // A single SpelunkAccounts instance is handed to both the vault and the Spelunk sign-ins
        // page.
        var spelunkAccounts = SpelunkAccountsFor(opened);
        var opening = new VaultViewModel(
            opened,
            services.Workspace,
            services.KnownHosts,
            () => server,
            reconnect,
            problem =>
            {
                // A problem the vault reports becomes the status message; nothing further is
                // awaited.
                StatusMessage = problem;
                return Task.CompletedTask;
            },
            recorder,
            visibility,
            services.ReachabilityProbe,
            services.SpelunkTunnel,
            spelunkAccounts,
            (url, token) => services.Browser.OpenAsync(new Uri(url), token));
        Vault = opening;
        // Unsubscribed in DisposeChildrenAsync; the handler relays host-key, password-prompt and
        // sync-failure changes to this window.
        opening.PropertyChanged += OnVaultPropertyChanged;
        HookVaultEvents(opening);

        KnownHosts = new KnownHostsViewModel(opening, () => Navigate(ShellScreen.Keychain));
        Logs = new LogsViewModel(opened, () => recorder.Live);
        // Closing the import clears OpenImport, which takes the settings back from the import
        // page.
        Import = new ImportViewModel(opening, new SshConfigLocator(), () => OpenImport = null);
        Snippets = new SnippetsViewModel(opened, services.Workspace, () => SelectedTab);
        Transfers = new TransfersViewModel(opened, services.Connections, new S3ObjectStoreFactory(), services.Clock);
        // The Hetzner import reads the vault's current hosts through a callback and is given
        // opening.StartAsync to call.
        HetznerImport = new HetznerImportViewModel(opened, new HetznerCloudClient(), () => opening.Hosts, opening.StartAsync,
            () => OpenImport = null);
        Spelunk = new SpelunkSignInsViewModel(opened, spelunkAccounts, () => opening.Hosts);
        // ReloadVaultListAsync is the callback after a vault is created, renamed, deleted or
        // shared in.
        Settings = new VaultAdministrationViewModel(opened, () => server, ReloadVaultListAsync);

        // All pages exist before anything starts; the toggles come last because they read
        // session.ReadableVaults.
        await opening.StartAsync(cancellationToken);
        await Snippets.ReloadAsync(cancellationToken);
        await Spelunk.ReloadAsync(cancellationToken);
        RebuildVaultToggles(visibility);
    }

    private async Task DisposeChildrenAsync()
    {
        // Only an open vault has handlers to remove; they go before DisposeAsync so its disposal
        // raises nothing back here.
        if (Vault is { } open)
        {
            open.PropertyChanged -= OnVaultPropertyChanged;
            UnhookVaultEvents(open);
            KnownHosts?.Detach();
            await open.DisposeAsync();
        }

        if (Transfers is { } transfers)
        {
            await transfers.DisposeAsync();
        }

        services.Workspace.ConnectionLog = null;
        Vault = null;
        KnownHosts = null;
        Logs = null;
        Import = null;
        Snippets = null;
        Transfers = null;
        HetznerImport = null;
        Spelunk = null;
        Settings = null;
        // HasVaultToggles is computed from the count, so it is raised by hand after the clear.
        VaultToggles.Clear();
        OnPropertyChanged(nameof(HasVaultToggles));
    }

    private SpelunkAccounts SpelunkAccountsFor(VaultSession opened) =>
        new(opened.SpelunkSignIns, services.Browser, services.Clock);

    private void OnVaultPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(VaultViewModel.PendingHostKey):
                OnPropertyChanged(nameof(IsHostKeyDecisionShowing));
                break;
            case nameof(VaultViewModel.IsAskingForConnectPassword):
                // The password question stands where the terminal goes; with no tab open it leaves again.
                if (IsPromptShowing)
                {
                    Surface = ShellSurface.Terminal;
                }
                else if (SessionTabs.Count == 0)
                {
                    Surface = ShellSurface.Screen;
                }

                OnPropertyChanged(nameof(IsPromptShowing));
                OnPropertyChanged(nameof(IsSessionShowing));
                break;
            case nameof(VaultViewModel.LastSyncFailed):
                // Any change to LastSyncFailed resets the text: a failure sets it, a success
                // clears it.
                SyncProblem = Vault is { LastSyncFailed: true } ? "the last sync did not go through" : null;
                break;
        }
    }

    /// <summary>The vault list changed (created, renamed, deleted, shared in): the toggles and the hosts follow.</summary>
    private async Task ReloadVaultListAsync(CancellationToken cancellationToken)
    {
        // Signed out or with no vault open there is nothing to reload.
        if (session is null || Vault is null)
        {
            return;
        }

        if (shownVaults is not null)
        {
            RebuildVaultToggles(shownVaults);
        }

        await Vault.StartAsync(cancellationToken);
        if (Snippets is { } snippets)
        {
            await snippets.ReloadAsync(cancellationToken);
        }
    }

    private void RebuildVaultToggles(VaultVisibility visibility)
    {
        VaultToggles.Clear();
        // With no session the toggle list stays empty.
        foreach (var stored in session?.ReadableVaults ?? [])
        {
            // Each toggle starts in the shown state that the loaded visibility records for its
            // vault.
            VaultToggles.Add(new VaultToggleViewModel(stored.VaultId, stored.Name, stored.IsPersonal, visibility.IsShown(stored.VaultId)));
        }

        OnPropertyChanged(nameof(HasVaultToggles));
    }

    /// <summary>Shows or hides one vault's items everywhere; the personal vault always shows.</summary>
    [RelayCommand]
    private async Task ToggleVaultAsync(VaultToggleViewModel? toggle, CancellationToken cancellationToken)
    {
        // Toggles that cannot hide are ignored, as is any toggle made before visibility and the
        // vault exist.
        if (toggle is not { CanHide: true } || shownVaults is null || Vault is null)
        {
            return;
        }

        // The hidden flag is written as the current IsShown: a shown vault (IsShown true) becomes
        // hidden, and a hidden one becomes shown again.
        await shownVaults.SetHiddenAsync(toggle.VaultId, toggle.IsShown, cancellationToken);
        // Restarting the vault makes its items follow the new visibility.
        await Vault.StartAsync(cancellationToken);
        var index = VaultToggles.IndexOf(toggle);
        // The toggle is a record, so a flipped copy replaces it at the same index and the
        // collection notifies the view.
        VaultToggles[index] = toggle with { IsShown = !toggle.IsShown };
    }

    // The account, for the title bar, the user popover and the Account page.

    internal string AccountEmail => profile?.Email ?? string.Empty;

    /// <summary>
    /// An empty display name falls back to the email.
    /// </summary>
    internal string AccountDisplayName => profile is { DisplayName: { Length: > 0 } name } ? name : AccountEmail;

    internal string AccountInitials
    {
        get
        {
            // Splitting on space, dot and @ turns "dev.team" into "dev" and "team", giving "DT"; a
            // single word "ops" gives "O", and an empty name gives "?".
            var words = AccountDisplayName.Split([' ', '.', '@'], StringSplitOptions.RemoveEmptyEntries);
            var initials = words.Length >= 2 ? $"{words[0][0]}{words[1][0]}" : AccountDisplayName.Length > 0 ? AccountDisplayName[..1] : "?";
            return initials.ToUpperInvariant();
        }
    }

    /// <summary>The identity provider, by its host name.</summary>
    internal string? SignInProvider =>
        profile is not null && Uri.TryCreate(profile.Issuer, UriKind.Absolute, out var issuer) ? issuer.Host : null;

    internal bool IsSignedIn => server is not null;

    internal bool IsSyncLive => server is not null && SyncProblem is null;

    /// <summary>
    /// Four labels: with no server and the problem "x" the label is "OFFLINE · x"; with a server
    /// and no problem it is "SYNCED".
    /// </summary>
    internal string SyncLabel => server is null
        ? SyncProblem is null ? "OFFLINE" : "OFFLINE · " + SyncProblem
        : SyncProblem is null ? "SYNCED" : "SYNC FAILED · " + SyncProblem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSyncLive), nameof(SyncLabel))]
    private string? syncProblem;

    private void OnAccountChanged()
    {
        OnPropertyChanged(nameof(AccountEmail));
        OnPropertyChanged(nameof(AccountDisplayName));
        OnPropertyChanged(nameof(AccountInitials));
        OnPropertyChanged(nameof(SignInProvider));
        OnPropertyChanged(nameof(IsDeviceRegistered));
        OnPropertyChanged(nameof(CanRegisterDevice));
    }

    private void OnServerChanged()
    {
        // A server clears the problem; losing the server keeps any problem text in the OFFLINE
        // label.
        if (server is not null)
        {
            SyncProblem = null;
        }

        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSyncLive));
        OnPropertyChanged(nameof(SyncLabel));
        OnPropertyChanged(nameof(CanRegisterDevice));
        Sync.OnServerChanged(server is not null);
    }

    // Device unlock (Security page): a key this machine's keystore holds opens the keychain without the passphrase.

    internal DeviceUnlockWording DeviceUnlock => DeviceUnlockWording.ForThisPlatform;

    /// <summary>
    /// The profile counts as registered once it carries a device-wrapped private key.
    /// </summary>
    internal bool IsDeviceRegistered => profile?.DeviceWrappedPrivateKey is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRegisterDevice))]
    private bool isDeviceUnlockUnavailable;

    /// <summary>
    /// Registering needs an unlocked keychain, a server, no key yet, and no earlier report that
    /// this machine cannot hold one.
    /// </summary>
    internal bool CanRegisterDevice => IsUnlocked && server is not null && !IsDeviceRegistered && !IsDeviceUnlockUnavailable;

    [RelayCommand]
    private async Task RegisterDeviceAsync(CancellationToken cancellationToken)
    {
        if (session is null || server is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A false result marks device unlock unavailable, which turns CanRegisterDevice off;
            // the profile is then read again so IsDeviceRegistered follows.
            IsDeviceUnlockUnavailable = !await session.RegisterDeviceAsync(
                server.Account, services.DeviceKeys, Environment.MachineName, cancellationToken);
            profile = await opener.ReadProfileAsync(cancellationToken);
            OnAccountChanged();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure ends in the status message, and
            // finally always clears IsBusy.
            StatusMessage = "This machine could not be registered: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevokeDeviceAsync(CancellationToken cancellationToken)
    {
        if (session is null)
        {
            return;
        }

        // This also runs while signed out, passing a null account; the profile is then read again
        // and the account facts are raised.
        await session.ForgetDeviceAsync(server?.Account, services.DeviceKeys, cancellationToken);
        profile = await opener.ReadProfileAsync(cancellationToken);
        OnAccountChanged();
    }
}
