using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsGeneralPage : UserControl
{
    /// <summary>
    /// DataContext must be a MainWindowViewModel; the bindings are compiled against it.
    /// </summary>
    public SettingsGeneralPage()
    {
        InitializeComponent();
    }
}
