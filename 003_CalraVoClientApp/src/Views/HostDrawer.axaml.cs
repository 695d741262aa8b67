namespace CalraVo.Client.App.Views;

internal sealed partial class HostDrawer : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Builds the drawer's layout at construction, before the control is shown.
    /// </summary>
    public HostDrawer()
    {
        // Loads the paired XAML, so named controls exist only after this.
        InitializeComponent();
    }
}
