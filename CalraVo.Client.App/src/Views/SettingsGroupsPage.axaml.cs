using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>The Groups page of Settings — create, rename and delete the groups hosts are filed under.</summary>
internal sealed partial class SettingsGroupsPage : UserControl
{
    public SettingsGroupsPage()
    {
        // Builds the controls from the markup; every action binds through Vault.
        InitializeComponent();
    }
}
