/*
 * Builds parts of the keychain screen in code: a horizontal row holding a status dot and a
 * monospaced title, and a separate status text block. Both bind to IsLive, Title and StatusText on
 * the inherited data context.
 */
namespace CalraVo.Client.App.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

internal sealed partial class KeychainScreen : global::Avalonia.Controls.UserControl
{
    private static Control BuildLiveTitleRow(IServiceProvider services)
    {
        var root = new StackPanel();
        root.Orientation = Orientation.Horizontal;
        root.Spacing = 9;
        root.Height = 28;

        var items = root.Children;
        var dot = new Ellipse();
        items.Add(dot);
        dot.Classes.Add("dot");
        // Adds or removes the live class as IsLive changes, so styles that select dot together
        // with live can restyle the dot.
        dot.BindClass("live", new Binding("IsLive"), null);
        dot.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock();
        items.Add(title);
        title.Classes.Add("mono");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 12;
        var foreground = new StaticResourceExtension("TextFaint").ProvideValue(services);
        // If the TextFaint lookup yields null, the foreground stays unset and the title keeps its
        // inherited colour.
        if (foreground is not null)
        {
            title.SetValue(TextBlock.ForegroundProperty, foreground);
        }
        title.VerticalAlignment = VerticalAlignment.Center;

        return root;
    }

    private static Control BuildStatusText(IServiceProvider services)
    {
        var root = new TextBlock();
        root.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        root.FontSize = 12;
        return root;
    }
}
