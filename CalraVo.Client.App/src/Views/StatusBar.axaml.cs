using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The window's bottom row: whether sync is live, and the last thing the shell said.
/// </summary>
internal sealed partial class StatusBar : UserControl
{
    public StatusBar()
    {
        InitializeComponent();
    }
}
