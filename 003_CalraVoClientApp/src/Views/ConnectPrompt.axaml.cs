using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The connect password prompt: shown while the vault asks for the password of a connection that
/// has none stored. Connect tries again with it; Cancel drops the question.
/// </summary>
internal sealed partial class ConnectPrompt : UserControl
{
    public ConnectPrompt()
    {
        InitializeComponent();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
            {
                Dispatcher.UIThread.Post(() => PasswordBox.Focus(), DispatcherPriority.Loaded);
            }
        };
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { Vault: { } vault })
        {
            vault.ConnectPassword = null;
            vault.IsAskingForConnectPassword = false;
        }
    }
}
