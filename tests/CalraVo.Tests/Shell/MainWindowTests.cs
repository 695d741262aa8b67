using System.Text;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;
using CalraVo.Client.Terminal;
using CalraVo.Crypto;
using CalraVo.Tests.Session;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Shell;

/// <summary>The window's view model as BuildShell joins it, on a new machine (its own data folder and cache).</summary>
internal sealed class MainWindow : IAsyncDisposable
{
    public const string Passphrase = "correct horse battery staple";

    private readonly string folder = Directory.CreateTempSubdirectory("shell-").FullName;

    public MainWindow(Uri serverUrl, string? account = null)
    {
        Paths = new ClientPaths(folder);
        Caches = ClientCacheFactory.ForMemory("shell-" + Guid.NewGuid().ToString("N"));
        var knownHosts = new VaultKnownHostStore();
        var connections = new SshNetConnectionFactory(knownHosts);
        Workspace = new TerminalWorkspace(new InMemoryTerminalAssetProvider(new Dictionary<string, TerminalAsset>
        {
            [TerminalDataPlane.PagePath] = new("text/plain", Encoding.UTF8.GetBytes(TerminalDataPlane.TokenPlaceholder)),
        }), connections, TimeProvider.System);
        Workspace.Start();
        Shell = new MainWindowViewModel(new ShellServices(
            Paths, Caches, Workspace, knownHosts, new UnavailableDeviceKeyStore(), connections,
            new FollowingBrowser(account ?? Device.NewAccount()), new FoundUpdate(null), new SpelunkTunnel(),
            new SshReachabilityProbe(), text => { Clipboard = text; return Task.CompletedTask; },
            () => Task.FromResult(Clipboard), action => action(), () => { })
        {
            PassphraseProfile = Argon2Profile.PassphraseReduced,
        });
        ServerUrl = serverUrl;
    }

    public Uri ServerUrl { get; }
    public ClientPaths Paths { get; }
    public ClientCacheFactory Caches { get; }
    public TerminalWorkspace Workspace { get; }
    public MainWindowViewModel Shell { get; }
    public string? Clipboard { get; private set; }

    /// <summary>From a new machine to an open keychain: sign in, choose a passphrase, acknowledge the recovery code.</summary>
    public async Task<MainWindow> SetUpAsync(CancellationToken ct)
    {
        await Shell.StartAsync(ct);
        Shell.ServerUrl = ServerUrl.ToString();
        await Shell.SignInCommand.ExecuteAsync(null);
        Shell.NewPassphrase = Shell.ConfirmPassphrase = Passphrase;
        await Shell.CreateVaultCommand.ExecuteAsync(null);
        Shell.HasSavedRecoveryCode = true;
        await Shell.AcknowledgeRecoveryCodeCommand.ExecuteAsync(null);
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        await Shell.DisposeAsync();
        await Workspace.DisposeAsync();
        Caches.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}

/// <summary>An update channel that finds the version it is given (none when null) and downloads at once.</summary>
internal sealed class FoundUpdate(string? version) : IUpdateChannel
{
    public bool IsSupported => true;
    public string CurrentVersion => "1.0.0";
    public bool ApplyingEndsTheProcess => true;
    public AvailableUpdate? Applied { get; private set; }

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken) =>
        Task.FromResult(version is null ? null : new AvailableUpdate(version));

    public Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(100);
        return Task.CompletedTask;
    }

    public void ApplyAndRestart(AvailableUpdate update) => Applied = update;
}

public sealed class MainWindowTests(CalraVoServerFixture server, SshdFixture sshd)
{
    [Fact]
    public async Task ANewMachineSignsInChoosesAPassphraseSeesTheRecoveryCodeAndOpensTheKeychain()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var window = new MainWindow(server.Url);
        var shell = window.Shell;

        await shell.StartAsync(ct);
        Assert.True(shell.IsSetup);
        shell.ServerUrl = server.Url.ToString();
        await shell.SignInCommand.ExecuteAsync(null);
        Assert.True(shell.IsFirstVault, shell.StatusMessage);

        shell.NewPassphrase = MainWindow.Passphrase;
        shell.ConfirmPassphrase = "something else";
        await shell.CreateVaultCommand.ExecuteAsync(null);
        Assert.True(shell.IsFirstVault);
        shell.ConfirmPassphrase = MainWindow.Passphrase;
        await shell.CreateVaultCommand.ExecuteAsync(null);
        Assert.True(shell.IsShowingRecoveryCode, shell.StatusMessage);
        Assert.False(string.IsNullOrEmpty(shell.RecoveryCode));
        Assert.False(shell.AcknowledgeRecoveryCodeCommand.CanExecute(null));

        await shell.CopyRecoveryCodeCommand.ExecuteAsync(null);
        Assert.Equal(shell.RecoveryCode, window.Clipboard);
        shell.HasSavedRecoveryCode = true;
        await shell.AcknowledgeRecoveryCodeCommand.ExecuteAsync(null);

        Assert.True(shell.IsUnlocked, shell.UnlockStatus);
        Assert.True(shell.IsSignedIn);
        Assert.NotNull(shell.Vault);
        Assert.Null(shell.RecoveryCode);
        Assert.Contains(shell.VaultToggles, toggle => toggle.IsPersonal);
    }

    [Fact]
    public async Task LockingClosesTheKeychainAndOnlyTheRightPassphraseOpensItAgain()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;

        await shell.LockCommand.ExecuteAsync(null);
        Assert.True(shell.IsLocked);
        Assert.Null(shell.Vault);

        shell.UnlockPassphraseText = "not the passphrase";
        await shell.UnlockCommand.ExecuteAsync(null);
        Assert.True(shell.IsLocked);
        Assert.Equal("That passphrase did not open the vault.", shell.UnlockStatus);

        shell.UnlockPassphraseText = MainWindow.Passphrase;
        await shell.UnlockCommand.ExecuteAsync(null);
        Assert.True(shell.IsUnlocked, shell.UnlockStatus);
        Assert.True(shell.IsSignedIn, shell.SyncLabel);
    }

    [Fact]
    public async Task SigningOutForgetsThisMachineAndStartsOverAtSetup()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;

        shell.BeginSignOutCommand.Execute(null);
        Assert.True(shell.IsConfirmingSignOut);
        await shell.ConfirmSignOutCommand.ExecuteAsync(null);

        Assert.True(shell.IsSetup);
        Assert.False(shell.IsConfirmingSignOut);
        Assert.Null(shell.Vault);
        Assert.Null(await new SessionOpener(window.Caches, TimeProvider.System).ReadProfileAsync(ct));
    }

    [Fact]
    public async Task ATerminalTabConnectsToAHostAndCloses()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var window = await new MainWindow(server.Url).SetUpAsync(ct);
        var shell = window.Shell;
        var vault = shell.Vault!;

        vault.HostFilter = $"{SshdFixture.User}@{SshdFixture.Host}:{sshd.Port}";
        vault.FilterAddressPassword = SshdFixture.Password;
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.True(shell.IsHostKeyDecisionShowing);
        await vault.TrustHostKeyCommand.ExecuteAsync(null);

        var tab = Assert.Single(shell.SessionTabs);
        Assert.True(tab.IsConnected, tab.FailureMessage);
        Assert.Same(tab, shell.SelectedTab);
        Assert.True(shell.IsTerminalShowing);
        Assert.True(shell.IsSessionShowing);
        Assert.True(shell.HasLiveSessions);
        var sessionId = tab.SessionId!.Value;
        Assert.True(window.Workspace.IsSessionLive(sessionId));

        await shell.CloseTabCommand.ExecuteAsync(tab);

        Assert.Empty(shell.SessionTabs);
        Assert.False(window.Workspace.IsSessionLive(sessionId));
        Assert.True(shell.IsScreenShowing);
    }

    [Fact]
    public async Task TheTerminalFontSizeChangesAndIsKeptInTheSettingsFile()
    {
        await using var window = new MainWindow(server.Url);
        var shell = window.Shell;
        var size = shell.TerminalFontSize;

        shell.EnlargeTerminalFontCommand.Execute(null);
        shell.EnlargeTerminalFontCommand.Execute(null);
        Assert.Equal(size + 2, shell.TerminalFontSize);
        Assert.Equal(size + 2, new ClientSettingsStore(window.Paths).Read().TerminalFontSize);

        shell.ResetTerminalFontCommand.Execute(null);
        Assert.Equal(ClientSettings.DefaultTerminalFontSize, new ClientSettingsStore(window.Paths).Read().TerminalFontSize);

        for (var step = 0; step < 40; step++)
        {
            shell.ShrinkTerminalFontCommand.Execute(null);
        }

        Assert.Equal(ClientSettings.MinimumTerminalFontSize, shell.TerminalFontSize);
        Assert.False(shell.CanShrinkTerminalFont);
    }
}
