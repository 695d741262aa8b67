/*
 * Defines the hosts screen control, which loads its XAML on construction, and a helper that builds
 * a stack panel with fixed spacing.
 */
using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

#pragma warning disable CA1515 // Avalonia XAML partial views are internal because only the app compiler consumes their generated InitializeComponent.
internal sealed partial class HostsScreen : UserControl
#pragma warning restore CA1515
{
    public HostsScreen()
    {
        InitializeComponent();
    }

    private static StackPanel BuildSpacedPanel()
    {
        var panel = new StackPanel();
        // Spacing is set inside the BeginInit/EndInit pair, so the panel finishes initializing
        // with it already applied.
        panel.BeginInit();
        panel.Spacing = 22d;
        panel.EndInit();
        return panel;
    }
}
