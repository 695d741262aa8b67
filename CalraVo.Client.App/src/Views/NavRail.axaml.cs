using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The rail down the left edge. All it has to own is the little attached popover under the user
/// chip, because the Button is declared here and its attached flyout is declared here too; the
/// view model never learns how the popover opens.
/// </summary>
internal sealed partial class NavRail : UserControl
{
    public NavRail()
    {
        InitializeComponent();
    }

    /// <summary>Open the popover attached to the chip.</summary>
    private void OnUserChipPressed(object? sender, RoutedEventArgs e)
    {
        if (sender is Control chip)
        {
            FlyoutBase.ShowAttachedFlyout(chip);
        }
    }

    private void ClosePopover()
    {
        // These handlers' sender is a row inside the flyout, so the chip is found by its x:Name.
        // Renaming it in the markup makes the lookup fail, and the popover then stays open.
        if (this.FindControl<Button>("UserChip") is { } chip)
        {
            FlyoutBase.GetAttachedFlyout(chip)?.Hide();
        }
    }

    private void OnPopoverNewVaultPressed(object? sender, RoutedEventArgs e)
    {
        // Clicking a row does not hide the flyout, so it is hidden before the command runs.
        // Without a MainWindowViewModel, only the hiding happens.
        ClosePopover();
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ShowNewVaultCommand.Execute(null);
        }
    }

    private void OnPopoverSettingsPressed(object? sender, RoutedEventArgs e)
    {
        ClosePopover();
        if (DataContext is MainWindowViewModel vm)
        {
            vm.EnterSettingsCommand.Execute(SettingsPage.General);
        }
    }

    private void OnPopoverLogoutPressed(object? sender, RoutedEventArgs e)
    {
        ClosePopover();
        if (DataContext is MainWindowViewModel vm)
        {
            vm.BeginSignOutCommand.Execute(null);
        }
    }
}
