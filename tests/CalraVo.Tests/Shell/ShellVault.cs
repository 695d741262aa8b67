/*
 * Builds a VaultViewModel for tests, wired to a freshly signed-in Device, a started
 * TerminalWorkspace and a ConnectionRecorder that the view model writes its connection events to.
 * One VaultKnownHostStore is handed both to the workspace's SSH factory and to the view model, so
 * a key trusted through the view model is the pin the factory checks on the next connection.
 * StartAsync builds the bundle in order: it signs in, starts the workspace, then starts the view
 * model. The helper methods fill and save the view model's editors the way a user would.
 * DisposeAsync tears down the view model first, then the workspace, then the device.
 */
using System.Text;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;
using CalraVo.Tests.Session;

namespace CalraVo.Tests.Shell;

/// <summary>
/// A VaultViewModel over a device signed in to the server stand-in, joined as the program joins it: the vault's
/// known-host pins behind the SSH factory of a terminal workspace, whose connection log is a ConnectionRecorder.
/// Offline unless <c>online</c>: then the view model syncs through the device's server connection.
/// </summary>
internal sealed class ShellVault : IAsyncDisposable
{
    private ShellVault(Device device, TerminalWorkspace workspace, ConnectionRecorder recorder, VaultViewModel vault)
    {
        Device = device;
        Workspace = workspace;
        Recorder = recorder;
        Vault = vault;
    }

    public Device Device { get; }
    public TerminalWorkspace Workspace { get; }
    public ConnectionRecorder Recorder { get; }
    public VaultViewModel Vault { get; }

    public static async Task<ShellVault> StartAsync(Uri serverUrl, bool online, CancellationToken ct, string? account = null)
    {
        // With no account given, each call signs in to a new account, so tests see only their own
        // data; passing one account to two callers lets them share a vault.
        var device = await Device.SignInAsync(serverUrl, account ?? Device.NewAccount(), ct);
        var knownHosts = new VaultKnownHostStore();
        // The workspace's asset provider holds a single asset: the data-plane page path mapped to
        // the token placeholder as plain UTF-8 text.
        var assets = new InMemoryTerminalAssetProvider(new Dictionary<string, TerminalAsset>
        {
            [TerminalDataPlane.PagePath] = new("text/plain", Encoding.UTF8.GetBytes(TerminalDataPlane.TokenPlaceholder)),
        });
        var workspace = new TerminalWorkspace(assets, new SshNetConnectionFactory(knownHosts), TimeProvider.System);
        workspace.Start();
        var recorder = new ConnectionRecorder(device.Session, TimeProvider.System, "test device");
        // The server delegate is evaluated on each call, not at construction, and yields null when
        // offline, so an offline view model has no server connection to sync through.
        var vault = new VaultViewModel(
            device.Session,
            workspace,
            knownHosts,
            () => online ? device.Server : null,
            new ServerReconnectHandler(device.Session, TimeProvider.System),
            _ => Task.CompletedTask,
            recorder,
            await VaultVisibility.LoadAsync(device.Session, ct),
            new SshReachabilityProbe(),
            new SpelunkTunnel(),
            new SpelunkAccounts(device.Session.SpelunkSignIns, new FollowingBrowser(), TimeProvider.System),
            (_, _) => Task.CompletedTask);
        // The view model is started before the bundle is returned, so callers can drive its
        // commands right away.
        await vault.StartAsync(ct);
        return new ShellVault(device, workspace, recorder, vault);
    }

    /// <summary>
    /// Single throws when no row, or more than one row, has the label; after a host is copied to a
    /// second vault two rows share a label, so those callers filter with Where instead.
    /// </summary>
    public HostRowViewModel Host(string label) => Vault.Hosts.Single(row => row.Label == label);

    /// <summary>Adds a host through the host editor.</summary>
    public async Task AddHostAsync(string label, string hostname, int? port = null, string? user = null, string? group = null)
    {
        Vault.NewHostCommand.Execute(null);
        Vault.EditorLabel = label;
        Vault.EditorHostname = hostname;
        Vault.EditorPort = port;
        Vault.EditorUsername = user;
        // A null group picks the "No group" choice; Single throws if no choice carries the
        // requested label.
        Vault.EditorSelectedGroup = Vault.GroupChoices.Single(choice => choice.Label == (group ?? "No group"));
        // The save's outcome is not checked here; a refused save leaves the editor open, and the
        // caller has to read Status and cancel the edit.
        await Vault.SaveHostCommand.ExecuteAsync(null);
    }

    /// <summary>Adds a group through the group editor.</summary>
    public async Task AddGroupAsync(string label, int? port = null, string? user = null)
    {
        Vault.NewGroupCommand.Execute(null);
        Vault.GroupEditorLabel = label;
        Vault.GroupEditorDefaultPort = port;
        Vault.GroupEditorDefaultUsername = user;
        await Vault.SaveGroupCommand.ExecuteAsync(null);
    }

    /// <summary>Waits until the condition holds, or fails after 20 s.</summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition, CancellationToken ct)
    {
        // The condition runs before each deadline check, so a result that turns true on the last
        // poll still passes; between polls the loop waits 100 ms, and cancelling ct ends the wait
        // with an exception. The deadline uses the wall clock, not a TimeProvider.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !await condition(); await Task.Delay(100, ct))
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not come true within 20 seconds.");
    }

    /// <summary>
    /// The view model goes first because it holds the workspace and the device's session; the
    /// recorder is not disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Vault.DisposeAsync();
        await Workspace.DisposeAsync();
        await Device.DisposeAsync();
    }
}
