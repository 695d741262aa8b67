/*
 * Builds two header pieces for the host drawer in code: a horizontal row with the host alias
 * beside a smaller description, and a single details text line. Both read their values by property
 * name from the DataContext they inherit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace CalraVo.Client.App.Views;

internal sealed partial class HostDrawer : UserControl
{
    private static Control BuildHostHeader()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        var alias = new TextBlock();
        panel.Children.Add(alias);
        alias.Bind(TextBlock.TextProperty, new Binding("HostAlias"));

        var description = new TextBlock();
        panel.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("HostDescription"));
        description.Classes.Add("hint");
        description.FontSize = 11;
        description.VerticalAlignment = VerticalAlignment.Center;
        // Binds visibility to the same HostDescription value, so the description is hidden
        // whenever it is null or empty and the alias stands alone.
        description.Bind(Visual.IsVisibleProperty, new Binding("HostDescription")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });

        return panel;
    }

    private static Control BuildDetailsLine()
    {
        var details = new TextBlock();
        // Its text comes from DetailsLine on the inherited DataContext.
        details.Bind(TextBlock.TextProperty, new Binding("DetailsLine"));
        details.FontSize = 12;
        return details;
    }
}
