/*
 * Hosts a user control whose keyboard target follows the bound view model's ShowsActivity flag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class LogsScreen : UserControl
{
    public LogsScreen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null DataContext, a non-LogsViewModel, or ShowsActivity false all yield ConnectionList.
    /// </summary>
    internal IInputElement KeyboardTarget =>
        DataContext is LogsViewModel { ShowsActivity: true } ? ActivityList : ConnectionList;
}
