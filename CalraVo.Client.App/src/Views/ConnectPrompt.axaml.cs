using Avalonia.Controls;
using Avalonia.Threading;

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
}
