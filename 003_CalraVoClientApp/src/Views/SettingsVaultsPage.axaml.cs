using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsVaultsPage : UserControl
{
    public SettingsVaultsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not the main window view model.
    /// </summary>
    private MainWindowViewModel? Shell => DataContext as MainWindowViewModel;

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on the backdrop itself count; presses bubbling up from the members panel's
        // own controls must not close it.
        if (e.Source == MembersBackdrop && Shell is { } m)
        {
            m.Vaults.CloseMembersPanelCommand.Execute(null);
            e.Handled = true;
        }
    }
}
