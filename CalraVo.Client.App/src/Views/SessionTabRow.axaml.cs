using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>The browser-style tab strip. Each session tab shows a connection-state dot, the tab's label and a close button;
/// a trailing "+" tab opens a new connection. Clicking a tab runs <see cref="TabCommand"/> with the tab's view model as its
/// parameter, and middle-clicking a tab closes it.</summary>
internal sealed partial class SessionTabRow : UserControl
{
    /// <summary>
    /// Registered as a styled property so the item template can bind each tab's Command to it
    /// through ElementName=Root.
    /// </summary>
    internal static readonly StyledProperty<ICommand?> TabCommandProperty = AvaloniaProperty.Register<SessionTabRow, ICommand?>(nameof(TabCommand));

    public SessionTabRow()
    {
        InitializeComponent();
    }

    internal ICommand? TabCommand
    {
        get => GetValue(TabCommandProperty);
        set => SetValue(TabCommandProperty, value);
    }

    private void OnTabPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The sender's DataContext is the tab from the item template, while this control's is the
        // window view model; a press from anything else is ignored.
        if (sender is not Visual v || v.DataContext is not TerminalTabViewModel tab || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Only a middle-button press counts as "close this tab" — left-clicks fall through so the tab's own
        // Button.Command/CommandParameter activate it normally.
        if (e.GetCurrentPoint(v).Properties.PointerUpdateKind != PointerUpdateKind.MiddleButtonPressed)
        {
            return;
        }

        e.Handled = true;

        vm.CloseTabCommand.Execute(tab);
    }
}
