using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The settings window's own title bar: a back button on the left and the
/// three small window buttons on the right.
/// </summary>
internal sealed partial class SettingsTitleBar : UserControl
{
    private readonly CaptionPresses presses = new();

    public SettingsTitleBar() => InitializeComponent();

    /// <summary>
    /// Null unless the bar sits in a Window; every handler then does nothing.
    /// </summary>
    private Window? Host => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Dragging the bar moves the window, and a second press
    /// maximises/restores it.
    /// </summary>
    private void OnDrag(object? sender, PointerPressedEventArgs e)
    {
        // Buttons in the bar handle their own presses, so clicking one never starts a drag; only
        // left presses move or maximise the window.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (presses.IsSecond(e, this))
        {
            OnToggleMaximised(sender, e);
            // Stops this press bubbling further up to ancestors.
            e.Handled = true;
            return;
        }

        Host?.BeginMoveDrag(e);
    }

    private void OnMinimise(object? sender, RoutedEventArgs e)
    {
        if (Host is { } window) window.WindowState = WindowState.Minimized;
    }

    private void OnToggleMaximised(object? sender, RoutedEventArgs e)
    {
        if (Host is not { } window) return;
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Host?.Close();
}
