/*
 * Avalonia settings security view whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsSecurityPage : UserControl
{
    public SettingsSecurityPage()
    {
        InitializeComponent();
    }
}
