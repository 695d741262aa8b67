/*
 * Declares a partial Avalonia user control whose constructor builds its content from markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CalraVo.Client.Shell.ViewModels;
using Avalonia.Markup.Xaml;

namespace CalraVo.Client.App.Views;

internal sealed partial class HostsScreen : UserControl
{
    /// <summary>
    /// Controls defined in the markup exist only after InitializeComponent returns.
    /// </summary>
    public HostsScreen() { InitializeComponent(); }
}
