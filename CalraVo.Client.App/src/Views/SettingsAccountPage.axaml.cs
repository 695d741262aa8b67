using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The Account view — the account, how it signs in, and signing this machine out.
/// </summary>
internal sealed partial class SettingsAccountPage : UserControl
{
    public SettingsAccountPage()
    {
        InitializeComponent();
    }
}
