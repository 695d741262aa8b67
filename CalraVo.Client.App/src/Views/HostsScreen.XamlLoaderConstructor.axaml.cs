using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The Hosts screen: the hosts of the vault as cards, grouped in sections under their
/// group's header, with the group's own actions (edit, move, delete) and a context menu
/// on the cards for what can be done to the selected hosts.
/// </summary>
internal sealed partial class HostsScreen : UserControl
{
    /// <summary>
    /// Builds the screen from its markup; bindings in the markup reach the view model through the
    /// "Board" name, so the DataContext must be a VaultViewModel.
    /// </summary>
    public HostsScreen()
    {
        // Without this load the control stays empty and none of the named elements or bindings
        // exist.
        AvaloniaXamlLoader.Load(this);
    }
}
