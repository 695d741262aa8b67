/*
 * Drives MainWindowViewModel from start to finish, as the window does, on a fresh machine for each
 * test, against the test server and the sshd fixture. MainWindow builds ShellServices from a
 * temporary data folder, an in-memory cache, a started TerminalWorkspace and test doubles such as
 * FollowingBrowser, FoundUpdate and a captured clipboard, then disposes them in reverse order.
 * UiThread is a single-threaded SynchronizationContext: RunAsync posts the test to it and waits
 * for the outcome, and MainWindow captures it to post view-model callbacks back onto that thread.
 * The tests cover setup and the recovery code, lock and unlock, device keys, sync, vault toggles,
 * sign-out and reset, terminal tabs, font size, snippets, forwards and links.
 */
using System.Text;
using CalraVo.Client.App.Platform;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;
using CalraVo.Client.Terminal;
using CalraVo.Contracts;
using CalraVo.Crypto;
using CalraVo.Tests.Session;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Shell;

/// <summary>The window's view model as BuildShell joins it, on a new machine (its own data folder and cache).</summary>
internal sealed class MainWindow : IAsyncDisposable
{
    /// <summary>
    /// SetUpAsync chooses this passphrase, and the tests that lock type it again to unlock.
    /// </summary>
    public const string Passphrase = "correct horse battery staple";

    /// <summary>
    /// Each window gets its own temp folder, which is deleted on dispose, so machines never share a
    /// settings file.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("shell-").FullName;

    /// <summary>
    /// When account is given, FollowingBrowser asks for it, so a second device can sign in as the
    /// same user. If deviceKeys is null, UnavailableDeviceKeyStore is used.
    /// </summary>
    public MainWindow(Uri serverUrl, string? account = null, IDeviceKeyStore? deviceKeys = null)
    {
        Paths = new ClientPaths(folder);
        Caches = ClientCacheFactory.ForMemory("shell-" + Guid.NewGuid().ToString("N"));
        var knownHosts = new VaultKnownHostStore();
        var connections = new SshNetConnectionFactory(knownHosts);
        // The workspace's only asset is its page, served as plain text that holds the token
        // placeholder.
        Workspace = new TerminalWorkspace(new InMemoryTerminalAssetProvider(new Dictionary<string, TerminalAsset>
        {
            [TerminalDataPlane.PagePath] = new("text/plain", Encoding.UTF8.GetBytes(TerminalDataPlane.TokenPlaceholder)),
        }), connections, TimeProvider.System);
        Workspace.Start();
        // Clipboard writes land in Clipboard and reads return it, so tests can check what was
        // copied. Post is how the services reach the UI thread.
        Services = new ShellServices(
            Paths, Caches, Workspace, knownHosts, deviceKeys ?? new UnavailableDeviceKeyStore(), connections,
            new FollowingBrowser(account ?? Device.NewAccount()), new FoundUpdate(null), new SpelunkTunnel(),
            new SshReachabilityProbe(), text => { Clipboard = text; return Task.CompletedTask; },
            () => Task.FromResult(Clipboard), Post, () => { })
        {
            // Passphrase derivation uses the PassphraseReduced Argon2 profile.
            PassphraseProfile = Argon2Profile.PassphraseReduced,
        };
        Shell = new MainWindowViewModel(Services);
        ServerUrl = serverUrl;
    }

    /// <summary>
    /// Captured when the window is built. Inside UiThread.RunAsync this is the UiThread, and
    /// outside it the value may be null. Field initializers run before the constructor body, so it
    /// is set before Post is ever handed out.
    /// </summary>
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;

    /// <summary>
    /// With no context the action runs inline on the caller. Otherwise it is queued on the captured
    /// thread and runs only after Post returns.
    /// </summary>
    private void Post(Action action)
    {
        if (ui is null)
            action();
        else
            ui.Post(_ => action(), null);
    }

    public Uri ServerUrl { get; }
    public ShellServices Services { get; }
    public ClientPaths Paths { get; }
    public ClientCacheFactory Caches { get; }
    public TerminalWorkspace Workspace { get; }
    public MainWindowViewModel Shell { get; }
    public string? Clipboard { get; private set; }

    /// <summary>From a new machine to an open keychain: sign in, choose a passphrase, acknowledge the recovery code.</summary>
    public async Task<MainWindow> SetUpAsync(CancellationToken ct)
    {
        // The sequence starts the shell, enters the server address and signs in, as the setup card
        // asks.
        await Shell.StartAsync(ct);
        Shell.ServerUrl = ServerUrl.ToString();
        await Shell.SignInCommand.ExecuteAsync(null);
        // Both boxes get the same passphrase, so CreateVaultCommand accepts it.
        Shell.NewPassphrase = Shell.ConfirmPassphrase = Passphrase;
        await Shell.CreateVaultCommand.ExecuteAsync(null);
        // The recovery code can only be acknowledged once it is marked as saved.
        Shell.HasSavedRecoveryCode = true;
        await Shell.AcknowledgeRecoveryCodeCommand.ExecuteAsync(null);
        return this;
    }

    /// <summary>Connects a tab to sshd by a typed user@host:port, trusting its key when asked.</summary>
    public async Task<TerminalTabViewModel> ConnectAsync(SshdFixture sshd)
    {
        // Needs a window that is set up and unlocked, because Vault is null while the window is
        // locked.
        var vault = Shell.Vault!;
        // A user@host:port typed into the filter is connected to directly with the filter
        // password.
        vault.HostFilter = $"{SshdFixture.User}@{SshdFixture.Host}:{sshd.Port}";
        vault.FilterAddressPassword = SshdFixture.Password;
        await vault.ConnectCommand.ExecuteAsync(null);
        // The first connect stops at the unknown host key. Trusting the key retries the
        // connection, and the tab that results is the selected one.
        await vault.TrustHostKeyCommand.ExecuteAsync(null);
        return Shell.SelectedTab!;
    }

    /// <summary>
    /// Polls the same way as the child tests but with a 20,000 ms limit, which allows 400 waits of
    /// 50 ms.
    /// </summary>
    public static async Task Until(Func<bool> done, CancellationToken ct)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 20_000, "timed out");
            await Task.Delay(50, ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The shell is disposed before the workspace it uses, and the cache is disposed before its
        // folder is deleted.
        await Shell.DisposeAsync();
        await Workspace.DisposeAsync();
        Caches.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}

/// <summary>
/// The program's UI thread, as the tests' stand-in for Avalonia's: one thread that runs what is posted to it, so the
/// view models' continuations and background loops take turns as they do in the window.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    /// <summary>
    /// Holds the posted callbacks. The thread drains the queue until CompleteAdding ends the
    /// enumeration.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue = [];

    private UiThread()
    {
        var thread = new Thread(() =>
        {
            // With itself set as the thread's context, awaits on this thread resume through Post,
            // back onto the same thread.
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
                callback(state);
        }) { IsBackground = true };
        thread.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public static async Task RunAsync(Func<CancellationToken, Task> test)
    {
        var ct = TestContext.Current.CancellationToken;
        var ui = new UiThread();
        // RunContinuationsAsynchronously keeps SetResult from running the awaiting caller's code
        // inline on the UI thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda is posted as a callback that returns void, so its exceptions are caught
        // inside it and passed to done, and the awaiting caller rethrows them.
        ui.Post(async _ =>
        {
            try
            {
                await test(ct);
                done.SetResult();
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        try
        {
            await done.Task;
        }
        finally
        {
            // Completing the queue in finally ends the thread's loop, whether the test passed or
            // threw.
            ui.queue.CompleteAdding();
        }
    }
}

/// <summary>A device key store that keeps the key in memory, as a machine with a keystore does.</summary>
internal sealed class MemoryDeviceKeys : IDeviceKeyStore
{
    /// <summary>
    /// The key is null until SaveAsync is called, and ForgetAsync clears it again.
    /// </summary>
    private byte[]? key;

    public ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken) => ValueTask.FromResult(true);

    public ValueTask SaveAsync(ReadOnlyMemory<byte> devicePrivateKey, CancellationToken cancellationToken)
    {
        // The key is copied on save and again on load, so callers never hold the stored array
        // itself.
        key = devicePrivateKey.ToArray();
        return ValueTask.CompletedTask;
    }

    public ValueTask<byte[]?> TryLoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(key?.ToArray());

    public ValueTask ForgetAsync(CancellationToken cancellationToken)
    {
        key = null;
        return ValueTask.CompletedTask;
    }
}

/// <summary>An update channel that finds the version it is given (none when null) and downloads at once.</summary>
internal sealed class FoundUpdate(string? version) : IUpdateChannel
{
    /// <summary>
    /// ApplyingEndsTheProcess says true, yet ApplyAndRestart only records the update, so tests can
    /// read it afterwards.
    /// </summary>
    public bool IsSupported => true;
    public string CurrentVersion => "1.0.0";
    public bool ApplyingEndsTheProcess => true;
    public AvailableUpdate? Applied { get; private set; }

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken) =>
        Task.FromResult(version is null ? null : new AvailableUpdate(version));

    public Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // Reports completion at once and downloads nothing.
        progress?.Report(100);
        return Task.CompletedTask;
    }

    public void ApplyAndRestart(AvailableUpdate update) => Applied = update;
}

public sealed class MainWindowTests(CalraVoServerFixture server, SshdFixture sshd)
{
    [Fact]
    public Task ANewMachineSignsInChoosesAPassphraseSeesTheRecoveryCodeAndOpensTheKeychain() => UiThread.RunAsync(async ct =>
    {
        await using var window = new MainWindow(server.Url);
        var shell = window.Shell;

        await shell.StartAsync(ct);
        // A new machine starts at setup.
        Assert.True(shell.IsSetup);
        shell.ServerUrl = server.Url.ToString();
        await shell.SignInCommand.ExecuteAsync(null);
        // Signing in leads to creating the first vault, and StatusMessage explains any failure.
        Assert.True(shell.IsFirstVault, shell.StatusMessage);

        shell.NewPassphrase = MainWindow.Passphrase;
        // A confirmation that doesn't match is refused, and the shell stays at first-vault
        // creation.
        shell.ConfirmPassphrase = "something else";
        await shell.CreateVaultCommand.ExecuteAsync(null);
        Assert.True(shell.IsFirstVault);
        shell.ConfirmPassphrase = MainWindow.Passphrase;
        await shell.CreateVaultCommand.ExecuteAsync(null);
        Assert.True(shell.IsShowingRecoveryCode, shell.StatusMessage);
        Assert.False(string.IsNullOrEmpty(shell.RecoveryCode));
        // The acknowledge command stays disabled until HasSavedRecoveryCode is set.
        Assert.False(shell.AcknowledgeRecoveryCodeCommand.CanExecute(null));

        await shell.CopyRecoveryCodeCommand.ExecuteAsync(null);
        // Copying goes through the clipboard delegate into window.Clipboard.
        Assert.Equal(shell.RecoveryCode, window.Clipboard);
        shell.HasSavedRecoveryCode = true;
        await shell.AcknowledgeRecoveryCodeCommand.ExecuteAsync(null);

        Assert.True(shell.IsUnlocked, shell.UnlockStatus);
        Assert.True(shell.IsSignedIn);
        Assert.NotNull(shell.Vault);
        // Once acknowledged, the recovery code is cleared from the view model, and the personal
        // vault has a toggle.
        Assert.Null(shell.RecoveryCode);
        Assert.Contains(shell.VaultToggles, toggle => toggle.IsPersonal);
    });

    [Fact]
    public Task LockingClosesTheKeychainAndOnlyTheRightPassphraseOpensItAgain() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;

        // Locking drops the vault view model.
        await shell.LockCommand.ExecuteAsync(null);
        Assert.True(shell.IsLocked);
        Assert.Null(shell.Vault);

        shell.UnlockPassphraseText = "not the passphrase";
        await shell.UnlockCommand.ExecuteAsync(null);
        Assert.True(shell.IsLocked);
        // A wrong passphrase keeps the keychain locked and sets this message.
        Assert.Equal("That passphrase did not open the vault.", shell.UnlockStatus);

        shell.UnlockPassphraseText = MainWindow.Passphrase;
        await shell.UnlockCommand.ExecuteAsync(null);
        Assert.True(shell.IsUnlocked, shell.UnlockStatus);
        // Unlocking with the right passphrase also signs back in.
        Assert.True(shell.IsSignedIn, shell.SyncLabel);
    });

    [Fact]
    public Task ARegisteredDeviceOpensTheKeychainAtStartWithoutThePassphrase() => UiThread.RunAsync(async ct =>
    {
        await using var window = new MainWindow(server.Url, deviceKeys: new MemoryDeviceKeys());
        // offered keeps the latest CanRegisterDevice value raised during setup, and other property
        // changes leave it as it was.
        bool? offered = null;
        window.Shell.PropertyChanged += (_, e) =>
            offered = e.PropertyName == nameof(MainWindowViewModel.CanRegisterDevice) ? window.Shell.CanRegisterDevice : offered;
        await window.SetUpAsync(ct);
        // Setup with a key store that is available offers registration.
        Assert.True(offered);
        await window.Shell.RegisterDeviceCommand.ExecuteAsync(null);
        Assert.True(window.Shell.IsDeviceRegistered, window.Shell.StatusMessage);
        // The window is locked after registering, so on restart only the stored device key can
        // open the keychain.
        await window.Shell.LockCommand.ExecuteAsync(null);

        // A second view model over the same services stands for restarting on this machine, with
        // the same cache, paths and MemoryDeviceKeys.
        await using var restarted = new MainWindowViewModel(window.Services);
        await restarted.StartAsync(ct);

        // It starts unlocked and signed in without being given a passphrase.
        Assert.True(restarted.IsUnlocked, restarted.UnlockStatus);
        Assert.True(restarted.IsSignedIn, restarted.SyncLabel);
    });

    [Fact]
    public Task RegisteringOnThisMachineWithoutATpmSaysDeviceUnlockIsUnavailable() => UiThread.RunAsync(async ct =>
    {
        // Uses the machine's own desktop key store, with a fixed answer supplied for its prompt.
        var deviceKeys = DesktopDeviceKeyStores.ForThisMachine(new ClientPaths(Path.GetTempPath()), (_, _) => ValueTask.FromResult("1234"));
        await using var window = await new MainWindow(server.Url, deviceKeys: deviceKeys).SetUpAsync(ct);

        await window.Shell.RegisterDeviceCommand.ExecuteAsync(null);

        // Registration reports that device unlock is unavailable and stops offering itself.
        Assert.True(window.Shell.IsDeviceUnlockUnavailable, window.Shell.StatusMessage);
        Assert.False(window.Shell.IsDeviceRegistered);
        Assert.False(window.Shell.CanRegisterDevice);
    });

    [Fact]
    public Task SyncNowBringsAnotherDevicesEditAndAVaultSharedSince() => UiThread.RunAsync(async ct =>
    {
        // The window and other sign in as the same account, so the other device's host reaches the
        // window's vault.
        var account = Device.NewAccount();
        await using var window = await new MainWindow(server.Url, account).SetUpAsync(ct);
        await using var other = await Device.SignInAsync(server.Url, account, ct);
        await using var colleague = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var team = await colleague.Server.Teams.CreateTeamAsync(
            new CreateTeamRequest(Guid.NewGuid(), "Ops", "ops-" + Guid.NewGuid().ToString("N")[..8], null), ct);
        var ops = await colleague.Session.CreateTeamVaultAsync(colleague.Server.Teams, team.TeamId, "Ops", ct);
        await colleague.Session.Hosts.CreateAsync(ops.VaultId, new HostSecret { Label = "db", Hostname = "db.internal" }, ct);
        await colleague.Session.SyncAsync(colleague.Server.Sync, ops.VaultId, ct);
        // The colleague shares Ops with this account after the window has been set up, so only a
        // refresh brings it in.
        await colleague.Session.ShareVaultAsync(colleague.Server.Grants, colleague.Server.Directory, ops.VaultId, other.Session.Profile.UserId, ct);
        await other.Session.Hosts.CreateAsync(other.Session.ActiveVaultId, new HostSecret { Label = "web", Hostname = "web.internal" }, ct);
        await other.Session.SyncAllAsync(other.Server.Sync, ct);

        // One RefreshVaultsCommand both finds the newly shared vault and syncs hosts. The list
        // then holds db from Ops and web from the other device.
        await window.Shell.Sync.RefreshVaultsCommand.ExecuteAsync(null);

        Assert.Equal("1 more vault(s) can be read now.", window.Shell.Sync.StatusText);
        Assert.Equal(["db", "web"], window.Shell.Vault!.Hosts.Select(row => row.Label).Order());
        Assert.Contains(window.Shell.VaultToggles, toggle => toggle.Name == "Ops");
        Assert.Contains(window.Shell.Settings!.Vaults, row => row.Name == "Ops");
    });

    [Fact]
    public Task AVaultIsHiddenAndShownFromItsToggle() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        // ShowNewVaultCommand opens the vaults page, where Settings creates the new vault.
        shell.ShowNewVaultCommand.Execute(null);
        Assert.True(shell.IsVaultsPage);
        shell.Settings!.NewVaultName = "Team";
        await shell.Settings.ConfirmCreateVaultCommand.ExecuteAsync(null);
        Assert.True(shell.HasVaultToggles, shell.Settings.VaultMessage);
        var team = Assert.Single(shell.VaultToggles, toggle => toggle.Name == "Team");

        // Toggling hides the team vault, both in its toggle and in the vault view.
        await shell.ToggleVaultCommand.ExecuteAsync(team);
        Assert.False(shell.VaultToggles.Single(toggle => toggle.VaultId == team.VaultId).IsShown);
        Assert.False(shell.Vault!.IsVaultShown(team.VaultId));

        // Toggling again shows the vault once more.
        await shell.ToggleVaultCommand.ExecuteAsync(shell.VaultToggles.Single(toggle => toggle.VaultId == team.VaultId));
        Assert.True(shell.Vault.IsVaultShown(team.VaultId));
        // The personal vault stays shown after its toggle is pressed.
        await shell.ToggleVaultCommand.ExecuteAsync(shell.VaultToggles.Single(toggle => toggle.IsPersonal));
        Assert.True(shell.VaultToggles.Single(toggle => toggle.IsPersonal).IsShown);
    });

    [Fact]
    public Task SigningOutForgetsThisMachineAndStartsOverAtSetup() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;

        // Signing out first asks for confirmation on the account page.
        shell.BeginSignOutCommand.Execute(null);
        Assert.True(shell.IsConfirmingSignOut);
        Assert.True(shell.IsAccountPage);
        await shell.ConfirmSignOutCommand.ExecuteAsync(null);

        Assert.True(shell.IsSetup);
        Assert.False(shell.IsConfirmingSignOut);
        Assert.Null(shell.Vault);
        // A fresh SessionOpener over the same cache finds no stored profile, so the machine's
        // sign-in has been forgotten.
        Assert.Null(await new SessionOpener(window.Caches, TimeProvider.System).ReadProfileAsync(ct));
    });

    [Fact]
    public Task ResettingFromTheUnlockCardStartsOverAtSetupWithAnEmptyPassphraseBox() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        await shell.LockCommand.ExecuteAsync(null);

        // Text typed in the unlock box before resetting is cleared along with the machine.
        shell.UnlockPassphraseText = "typed before resetting";
        await shell.ResetMachineCommand.ExecuteAsync(null);

        Assert.True(shell.IsSetup);
        Assert.Empty(shell.UnlockPassphraseText);
    });

    [Fact]
    public Task ATerminalTabConnectsToAHostAndCloses() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        var vault = shell.Vault!;

        vault.HostFilter = $"{SshdFixture.User}@{SshdFixture.Host}:{sshd.Port}";
        vault.FilterAddressPassword = SshdFixture.Password;
        await vault.ConnectCommand.ExecuteAsync(null);
        // Before the key is trusted, the tab shows as failed with the host-key decision on top.
        Assert.True(shell.IsHostKeyDecisionShowing);
        Assert.True(shell.SelectedTab?.IsFailed);
        await vault.TrustHostKeyCommand.ExecuteAsync(null);

        var tab = Assert.Single(shell.SessionTabs);
        Assert.True(tab.IsConnected, tab.FailureMessage);
        Assert.Same(tab, shell.SelectedTab);
        Assert.True(shell.IsTerminalShowing);
        Assert.True(shell.IsSessionShowing);
        Assert.True(shell.HasLiveSessions);
        var sessionId = tab.SessionId!.Value;
        // The session id links the tab to the workspace, which reports the session as live until
        // the tab closes.
        Assert.True(window.Workspace.IsSessionLive(sessionId));

        await shell.CloseTabCommand.ExecuteAsync(tab);

        Assert.Empty(shell.SessionTabs);
        Assert.False(window.Workspace.IsSessionLive(sessionId));
        // With no tabs left, the screen view comes back.
        Assert.True(shell.IsScreenShowing);
    });

    [Fact]
    public Task ASessionEndedFromTheFarSideLeavesItsTabDropped() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        var tab = await window.ConnectAsync(sshd);
        // A second connect as root with no password stops at a password prompt and leaves the
        // session view hidden. Cancelling leaves the first tab as the only one.
        shell.Vault!.HostFilter = $"root@{SshdFixture.Host}:{sshd.Port}";
        shell.Vault.FilterAddressPassword = null;
        await shell.Vault.ConnectCommand.ExecuteAsync(null);
        Assert.True(shell.IsPromptShowing);
        Assert.False(shell.IsSessionShowing);
        Assert.Equal($"root@{SshdFixture.Host}:{sshd.Port}", shell.Vault.ConnectPasswordFor);
        shell.Vault.CancelConnectPasswordCommand.Execute(null);

        // Typing exit ends the shell from the far side. The tab notices later, so the test polls
        // for it.
        await window.Workspace.SendInputAsync(tab.SessionId!.Value, Encoding.ASCII.GetBytes("exit\n"), ct);
        await MainWindow.Until(() => !tab.IsConnected, ct);

        Assert.True(tab.IsDropped);
        Assert.True(shell.IsDisconnected);
        Assert.False(shell.HasLiveSessions);
        // The dropped tab stays in the list instead of closing.
        Assert.Same(tab, Assert.Single(shell.SessionTabs));

        // Retry asks for a password again, and submitting it reconnects the same tab.
        shell.RetryCommand.Execute(null);
        Assert.True(shell.IsPromptShowing);
        Assert.False(shell.IsSessionShowing);
        shell.Vault!.ConnectPassword = SshdFixture.Password;
        await shell.Vault.SubmitConnectPasswordCommand.ExecuteAsync(null);
        Assert.Same(tab, Assert.Single(shell.SessionTabs));
        Assert.True(tab.IsConnected, tab.FailureMessage);
        Assert.True(shell.IsSessionShowing);
    });

    [Fact]
    public Task TheTerminalFontSizeChangesAndIsKeptInTheSettingsFile() => UiThread.RunAsync(async ct =>
    {
        await using var window = new MainWindow(server.Url);
        var shell = window.Shell;
        var size = shell.TerminalFontSize;

        shell.EnlargeTerminalFontCommand.Execute(null);
        shell.EnlargeTerminalFontCommand.Execute(null);
        Assert.Equal(size + 2, shell.TerminalFontSize);
        // Each enlarge step adds one point and is written to the settings file at once.
        Assert.Equal(size + 2, new ClientSettingsStore(window.Paths).Read().TerminalFontSize);

        shell.ResetTerminalFontCommand.Execute(null);
        // Reset restores the default size and saves it.
        Assert.Equal(ClientSettings.DefaultTerminalFontSize, new ClientSettingsStore(window.Paths).Read().TerminalFontSize);

        // Forty shrinks reach the minimum, where the size stops dropping and the shrink command is
        // disabled.
        for (var step = 0; step < 40; step++)
        {
            shell.ShrinkTerminalFontCommand.Execute(null);
        }

        Assert.Equal(ClientSettings.MinimumTerminalFontSize, shell.TerminalFontSize);
        Assert.False(shell.CanShrinkTerminalFont);
    });

    [Fact]
    public Task ASavedSnippetIsInsertedIntoTheTab() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        var tab = await window.ConnectAsync(sshd);
        var snippets = shell.Snippets!;

        // AddSnip opens the snippets panel for a new snippet.
        shell.AddSnipCommand.Execute(null);
        Assert.True(shell.IsSnippetsShowing);
        snippets.EditName = "who";
        await snippets.SaveCommand.ExecuteAsync(null);
        // A snippet that has a name but no text is refused.
        Assert.Equal("A snippet needs something to insert.", snippets.Status);
        snippets.EditText = "whoami";
        await snippets.SaveCommand.ExecuteAsync(null);
        var row = Assert.Single(snippets.Rows);

        // Running the snippet into the live tab leaves no status.
        await shell.RunSnipCommand.ExecuteAsync(row);
        Assert.Null(snippets.Status);

        await shell.CloseTabCommand.ExecuteAsync(tab);
        // After the tab closes, inserting into its session id reports that the session has ended.
        await snippets.InsertIntoAsync(tab.SessionId!.Value, row.Snippet, run: false, ct);
        Assert.Equal("That session has ended.", snippets.Status);

        // With a second vault present, the snippet can be moved, and confirming moves the selected
        // snippet into Team.
        shell.Settings!.NewVaultName = "Team";
        await shell.Settings.ConfirmCreateVaultCommand.ExecuteAsync(null);
        Assert.True(snippets.CanMove);
        snippets.BeginMoveCommand.Execute(null);
        await snippets.ConfirmMoveCommand.ExecuteAsync(null);
        Assert.Equal("Team", snippets.SelectedSnippet?.ScopeLabel);
    });

    [Fact]
    public Task ALocalForwardIsStartedFromTheTab() => UiThread.RunAsync(async ct =>
    {
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        await window.ConnectAsync(sshd);
        // A free port is taken for the listener.
        var bindPort = ServerProcessFixture.FreePort();
        var forwards = Client.Domain.PortForwardList.Create([new Client.Domain.PortForwardRule
        {
            Id = Guid.NewGuid(), Kind = Client.Domain.PortForwardKind.Local, BindPort = bindPort,
            TargetHost = SshdFixture.Host, TargetPort = sshd.Port,
        }]);

        // The connection request comes from a delegate, which here always gives the fixture's
        // password login. The forward list is attached to the new tab.
        var tab = await window.Shell.OpenTerminalAsync("sshd", "forwarding", null, _ => Task.FromResult(
            new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password))),
            forwards, ct);
        var forward = Assert.Single(tab.Forwards);
        // Toggling the forward starts it listening on bindPort.
        await forward.ToggleCommand.ExecuteAsync(null);

        Assert.True(forward.IsListening, forward.Detail);
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(SshdFixture.Host, bindPort, ct);
        // The first seven bytes read through the forward are the start of the SSH version line,
        // which shows the forward reaches sshd.
        var banner = new byte[7];
        await client.GetStream().ReadExactlyAsync(banner, ct);
        Assert.Equal("SSH-2.0", Encoding.ASCII.GetString(banner));
    });

    [Fact]
    public Task ASpelunkLinkOpensASessionThroughTheSpelunkStandIn() => UiThread.RunAsync(async ct =>
    {
        var serverId = Guid.NewGuid();
        await using var spelunk = await Spelunk.StandIn.SpelunkStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", $"--SshPort={sshd.Port}", $"--SignInUser={SshdFixture.User}", $"--Servers={serverId}"],
            sshd.Authorize);
        Assert.True(SpelunkLink.TryParse(
            $"calravo://spelunk/connect?api={Uri.EscapeDataString(spelunk.Urls.First())}&server={serverId}&name=box", out var link));
        await using var window = new MainWindow(server.Url);
        var shell = window.Shell;

        // A link opened before setup makes no tab. It is kept and taken up once setup finishes.
        shell.OpenLink(link);
        Assert.Empty(shell.SessionTabs);
        await window.SetUpAsync(ct);
        await MainWindow.Until(() => shell.IsHostKeyDecisionShowing, ct);
        await shell.Vault!.TrustHostKeyCommand.ExecuteAsync(null);

        var tab = Assert.Single(shell.SessionTabs);
        // The test waits until the tab is past connecting, then checks that it is connected and
        // titled from the link's name.
        await MainWindow.Until(() => !tab.IsConnecting, ct);
        Assert.True(tab.IsConnected, tab.FailureMessage);
        Assert.Equal("box", tab.Title);
    });
}
