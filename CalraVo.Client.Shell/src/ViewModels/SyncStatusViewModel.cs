/*
 * Shows the server connection state as text and runs the vault-list refresh through an injected
 * delegate, showing the message that delegate returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>The sync line of the settings: whether the server is reached, and fetching the vault list again.</summary>
internal sealed partial class SyncStatusViewModel(Func<CancellationToken, Task<string>> refreshVaults) : ObservableObject
{
    [ObservableProperty]
    private string statusText = "Not connected to the server.";

    internal void OnServerChanged(bool connected) =>
        StatusText = connected ? "Connected. Changes sync as they are made." : "Not connected to the server.";

    [RelayCommand]
    private async Task RefreshVaultsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The delegate supplies the whole status line on success.
            StatusText = await refreshVaults(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusText = "The vault list could not be fetched: " + exception.Message;
        }
    }
}
