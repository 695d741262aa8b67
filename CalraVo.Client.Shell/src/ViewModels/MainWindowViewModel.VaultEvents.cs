namespace CalraVo.Client.Shell.ViewModels;

// What the open vault announces: connections it starts (each a terminal tab), a host's files to
// browse, and text to put on the clipboard.
internal sealed partial class MainWindowViewModel
{
    private void HookVaultEvents(VaultViewModel open)
    {
        open.ConnectionAttempted += OnConnectionAttemptStarted;
        open.ConnectionProgressed += OnConnectionProgressed;
        open.ConnectionFailed += OnConnectionFailed;
        open.SessionOpened += OnVaultSessionOpened;
        open.HostFilesRequested += OnHostFilesRequested;
        open.CopyRequested += OnCopyRequested;
    }

    private void UnhookVaultEvents(VaultViewModel open)
    {
        open.ConnectionAttempted -= OnConnectionAttemptStarted;
        open.ConnectionProgressed -= OnConnectionProgressed;
        open.ConnectionFailed -= OnConnectionFailed;
        open.SessionOpened -= OnVaultSessionOpened;
        open.HostFilesRequested -= OnHostFilesRequested;
        open.CopyRequested -= OnCopyRequested;
    }

    private void OnConnectionAttemptStarted(object? sender, ConnectionAttemptEventArgs e) => services.Post(() =>
        BeginTab(e.AttemptId, e.Label, e.Address, e.HostId,
            e.HostId is { } hostId ? () => RetryHost(hostId) : () => RetryAddress(e.Address)));

    private void OnConnectionProgressed(object? sender, ConnectionProgressEventArgs e) => services.Post(() =>
        TabOf(e.AttemptId)?.Advance(e.Step));

    private void OnConnectionFailed(object? sender, ConnectionFailedEventArgs e) => services.Post(() =>
        TabOf(e.AttemptId)?.Fail(e.Reason));

    private void OnVaultSessionOpened(object? sender, TerminalSessionEventArgs e) => services.Post(() =>
    {
        if (TabOf(e.AttemptId) is { } tab)
        {
            OpenTab(tab, e.SessionId, e.Forwards);
        }
    });

    private void OnHostFilesRequested(object? sender, HostFilesEventArgs e) => services.Post(() =>
    {
        if (Transfers is { } transfers)
        {
            Navigate(ShellScreen.Sftp);
            _ = transfers.BrowseHostAsync(e.Host, path: null, lifetime.Token);
        }
    });

    private void OnCopyRequested(object? sender, string text) => services.Post(() => _ = services.WriteClipboard(text));

    /// <summary>A failed host tab tries again the way it started: the vault connects the host.</summary>
    private void RetryHost(Guid hostId)
    {
        if (Vault is { } open && open.Hosts.FirstOrDefault(host => host.EntityId == hostId) is { } row)
        {
            open.SelectedHost = row;
            open.ConnectCommand.Execute(null);
        }
    }

    /// <summary>A failed or ended address tab connects to the same address again, asking for the password as the first connect did.</summary>
    private void RetryAddress(string address)
    {
        if (Vault is { } open && ManualEndpoint.TryParse(address, out var endpoint, out _))
        {
            _ = open.ConnectAddressAsync(endpoint!, password: null);
        }
    }
}
