using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The palette (Ctrl+K): the filter box over the vault's hosts. Typing narrows the hosts (or reads
/// a typed address), Enter connects, Esc closes. The window hands it every key while it is open.
/// </summary>
internal sealed partial class QuickConnect : UserControl
{
    public QuickConnect()
    {
        InitializeComponent();
        // Opening puts the caret in the box, after the layout pass has made it visible.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
            {
                Dispatcher.UIThread.Post(() => Query.Focus(), DispatcherPriority.Loaded);
            }
        };
    }

    private MainWindowViewModel? Shell => DataContext as MainWindowViewModel;

    /// <summary>A key the window did not take while the palette is open.</summary>
    internal void HandleKey(KeyEventArgs e)
    {
        if (Shell is not { } shell)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                shell.ToggleSearchCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Enter:
                Connect(shell);
                e.Handled = true;
                break;
            case Key.Down or Key.Up when Results.ItemCount > 0:
                int step = e.Key == Key.Down ? 1 : -1;
                Results.SelectedIndex = Math.Clamp(Results.SelectedIndex + step, 0, Results.ItemCount - 1);
                Results.ScrollIntoView(Results.SelectedIndex);
                e.Handled = true;
                break;
        }
    }

    private void Connect(MainWindowViewModel shell)
    {
        if (shell.Vault is not { } vault)
        {
            return;
        }

        // The palette closes first, so the terminal it opens takes the keyboard.
        shell.ToggleSearchCommand.Execute(null);
        _ = vault.ConnectCommand.ExecuteAsync(null);
    }

    private void OnResultDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Shell is { } shell)
        {
            Connect(shell);
        }
    }

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on the dimmed backdrop itself closes the palette.
        if (ReferenceEquals(e.Source, sender) && Shell is { } shell)
        {
            shell.ToggleSearchCommand.Execute(null);
            e.Handled = true;
        }
    }
}
