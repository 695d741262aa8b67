/*
 * Builds, in code, the item panels and item templates for the transfers screen's two path rows:
 * quick-path chips in a horizontal stack and breadcrumbs in a wrapping row. Every chip and crumb
 * is a button that passes its item's Path to the NavigateCommand on the view model of the
 * enclosing ItemsControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class TransfersScreen : UserControl
{
    internal static readonly FuncTemplate<Panel?> QuickPathsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    /// <summary>
    /// Both template arguments are ignored, so a new button is built for each item. Its bindings
    /// read Label and Path by name from whatever item becomes its data context.
    /// </summary>
    internal static readonly FuncDataTemplate<object> QuickPathTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("panechip");
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, NavigateCommandBinding());
        button.Bind(Button.CommandParameterProperty, new Binding("Path"));
        return button;
    });

    internal static readonly FuncTemplate<Panel?> BreadcrumbPanelTemplate = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    });

    internal static readonly FuncDataTemplate<object> BreadcrumbTemplate = new((_, _) =>
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button { Padding = new Thickness(3, 1, 3, 1) };
        button.Classes.Add("flat");
        button.Bind(Button.CommandProperty, NavigateCommandBinding());
        button.Bind(Button.CommandParameterProperty, new Binding("Path"));

        var label = new TextBlock();
        label.Classes.Add("mono");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11;
        UseBrush(label, "TextDim");
        button.Content = label;
        panel.Children.Add(button);

        // The separator is added after every crumb, including the last, so the row ends with a
        // trailing "›".
        var separator = new TextBlock
        {
            Text = "›",
            FontSize = 11
        };
        separator.Classes.Add("mono");
        UseBrush(separator, "TextFaint");
        separator.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(separator);

        return panel;
    });

    // The command lives on the screen's view model, reached through the hosting items control.
    private static Binding NavigateCommandBinding() => new("DataContext.NavigateCommand")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };

    /// <summary>
    /// Binding to the resource observable, rather than setting the brush once, lets the foreground
    /// follow later changes to the named resource.
    /// </summary>
    private static void UseBrush(TextBlock text, string key) =>
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(key));
}
