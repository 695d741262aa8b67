using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CalraVo.Client.App.Views;

/// <summary>The bar at the top of every page, which also stands in for the window's caption.
///
/// It carries the mark, the name (suffixed on a nightly build), the command palette button that
/// lives in the middle of it, the sync dot with its label, and the minimise, maximise and close
/// buttons. Pressing on the bar drags the window; a second press toggles maximised.</summary>
internal sealed partial class TitleBar : UserControl
{
    private readonly CaptionPresses presses = new CaptionPresses();

    public TitleBar()
    {
        InitializeComponent();

        if (Platform.DesktopChannel.IsNightly)
        {
            ProductName.Text = "CalraVo Nightly";
        }
    }

    /// <summary>
    /// Null while the bar is not inside a Window; every caption action then does nothing.
    /// </summary>
    private Window? Host
        => TopLevel.GetTopLevel(this) as Window;

    private void OnDrag(object? sender, PointerPressedEventArgs e)
    {
        // Presses a child button has already handled, and presses without the left button, neither
        // drag the window nor count towards a second press.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A second press toggles maximised instead of starting a move, and is marked handled so it
        // goes no further.
        if (presses.IsSecond(e, this))
        {
            OnToggleMaximised(sender, e);
            e.Handled = true;

            return;
        }

        Host?.BeginMoveDrag(e);
    }

    private void OnMinimise(object? sender, RoutedEventArgs e)
    {
        if (Host is { } host)
        {
            host.WindowState = WindowState.Minimized;
        }
    }

    private void OnToggleMaximised(object? sender, RoutedEventArgs e)
    {
        if (Host is not { } host)
        {
            return;
        }

        host.WindowState = host.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
        => Host?.Close();
}
