using Avalonia.Controls;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsNav : UserControl
{
    public SettingsNav()
    {
        // Loads the layout, whose compiled bindings expect a MainWindowViewModel data context.
        InitializeComponent();
    }
}
