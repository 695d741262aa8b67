/*
 * Builds, in code, the control tree for one host tile, with nearly every shown value bound by name
 * to properties of the tile's DataContext item rather than set once. BuildHostTile places a
 * three-row grid and an edit button in one Panel. The grid holds a header with the monogram,
 * title, marks, address and summary, and a footer with group and tag chips and the last-connected
 * text. Brushes, fonts and converters come through StaticResource, which reads application
 * resources once, when the tile is built. The tag list hands its panel and item controls to two
 * sibling builders in the same class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
namespace CalraVo.Client.App.Views;
internal sealed partial class HostsScreen : UserControl
{
    private partial class TileTemplates
    {
        /// <summary>
        /// Returns a new Border on each call, so every host item gets its own tree. The
        /// serviceProvider goes only to StaticResource and the tag builders, and StaticResource
        /// reads Application.Current rather than the provider.
        /// </summary>
        public static object BuildHostTile(IServiceProvider serviceProvider)
        {
            var tile = new Border();
            tile.Classes.Add("tile");
            // With a null converter, the "chosen" class is present exactly while IsChosen is
            // true.
            tile.BindClass("chosen", new Binding("IsChosen"), null);
            tile.MinHeight = 104;
            tile.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            // A Panel lays its children over the same space, so the rows grid and the edit button
            // added later overlap, with the button drawn on top.
            var layers = new Panel();
            tile.Child = layers;

            // Row 1 is star-sized and left empty: it takes the spare height, so with MinHeight 104
            // the header stays at the top and the footer in row 2 is pushed to the bottom.
            var rows = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            layers.Children.Add(rows);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetRow(header, 0);
            rows.Children.Add(header);

            // The converter lookups below cast the resource to IValueConverter, so the MonogramBg
            // and MonogramFg keys must resolve to converters, or the cast throws while the tile is
            // built.
            var monogram = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(9, 9, 9, 9)
            };
            Grid.SetColumn(monogram, 0);
            header.Children.Add(monogram);
            // Both the background and the text foreground come from MonogramHue. They use
            // different converters, so one colour yields both shades.
            monogram.Bind(Border.BackgroundProperty, new Binding("MonogramHue")
            {
                Converter = (IValueConverter)StaticResource(serviceProvider, "MonogramBg")
            });

            var monogramText = new TextBlock();
            monogram.Child = monogramText;
            monogramText.Classes.Add("mono");
            monogramText.Bind(TextBlock.TextProperty, new Binding("Monogram"));
            monogramText.FontWeight = FontWeight.Bold;
            monogramText.FontSize = 12.5;
            monogramText.HorizontalAlignment = HorizontalAlignment.Center;
            monogramText.VerticalAlignment = VerticalAlignment.Center;
            monogramText.Bind(TextBlock.ForegroundProperty, new Binding("MonogramHue")
            {
                Converter = (IValueConverter)StaticResource(serviceProvider, "MonogramFg")
            });

            // The 10 left margin keeps the text column apart from the monogram, and Spacing 3
            // separates the title row, address row and summary line stacked inside it.
            var info = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 3
            };
            Grid.SetColumn(info, 1);
            header.Children.Add(info);

            // The title takes the star column and the marks the Auto column, so the marks keep
            // their width and a long label is cut with an ellipsis instead of pushing the tick and
            // dot out.
            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            info.Children.Add(titleRow);

            var title = new TextBlock();
            Grid.SetColumn(title, 0);
            titleRow.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.FontSize = 17;
            title.FontWeight = FontWeight.Bold;
            // A missing key passes AvaloniaProperty.UnsetValue here rather than null, and the
            // brush is assigned once rather than bound.
            title.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "Text"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var marks = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(marks, 1);
            titleRow.Children.Add(marks);

            // The tick shows only while IsChosen is true, in step with the tile's "chosen" class.
            var tick = new TextBlock { Text = "✓", FontSize = 11 };
            marks.Children.Add(tick);
            tick.Bind(Visual.IsVisibleProperty, new Binding("IsChosen"));
            tick.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "AccentText"));

            var dot = new Ellipse();
            marks.Children.Add(dot);
            dot.Classes.Add("dot");
            // The dot itself always shows; only its "live" class follows IsConnected, so any
            // difference in its look comes from styles that match that class.
            dot.BindClass("live", new Binding("IsConnected"), null);
            dot.Width = 9;
            dot.Height = 9;

            // Uses the same star and Auto split as the title row: the address is trimmed before
            // the warning chip loses any room.
            var addressRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            info.Children.Add(addressRow);

            var address = new TextBlock();
            Grid.SetColumn(address, 0);
            addressRow.Children.Add(address);
            address.Classes.Add("mono");
            address.Bind(TextBlock.TextProperty, new Binding("Address"));
            address.FontSize = 12.5;
            address.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "TextGhost"));
            address.TextTrimming = TextTrimming.CharacterEllipsis;

            var warning = new Border();
            Grid.SetColumn(warning, 1);
            addressRow.Children.Add(warning);
            warning.Classes.Add("chip");
            warning.Classes.Add("warn");
            warning.Padding = new Thickness(4, 0, 4, 0);
            warning.Margin = new Thickness(6, 0, 0, 0);
            warning.VerticalAlignment = VerticalAlignment.Center;
            // The chip hides when Badge is null or empty, so an empty string shows no blank
            // chip.
            warning.Bind(Visual.IsVisibleProperty, new Binding("Badge")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            var warningText = new TextBlock();
            warning.Child = warningText;
            warningText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            warningText.FontSize = 9.5;

            // The summary is the third line of the info stack and is hidden when Summary is null
            // or empty, leaving only the title and address lines.
            var detail = new TextBlock();
            info.Children.Add(detail);
            detail.Classes.Add("mono");
            detail.Bind(TextBlock.TextProperty, new Binding("Summary"));
            detail.FontSize = 10;
            detail.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "TextFaint"));
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            detail.Bind(Visual.IsVisibleProperty, new Binding("Summary") { Converter = StringConverters.IsNotNullOrEmpty });

            // The footer sits in the last Auto row, and its 8 top margin keeps a gap above it when
            // the tile is at its minimum height.
            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(footer, 2);
            rows.Children.Add(footer);
            footer.VerticalAlignment = VerticalAlignment.Bottom;
            footer.Margin = new Thickness(0, 8, 0, 0);

            // The group chip is docked left, and the tags control, as the last child, fills the
            // remaining width under DockPanel's default LastChildFill.
            var chips = new DockPanel();
            Grid.SetColumn(chips, 0);
            footer.Children.Add(chips);
            chips.VerticalAlignment = VerticalAlignment.Bottom;

            var group = new Border();
            DockPanel.SetDock(group, Dock.Left);
            chips.Children.Add(group);
            group.Classes.Add("chip");
            group.Height = 19;
            group.CornerRadius = new CornerRadius(5, 5, 5, 5);
            group.Padding = new Thickness(6, 2, 6, 2);
            group.Margin = new Thickness(0, 0, 4, 4);
            // HasGroup, not GroupLabel, decides whether the chip shows, so the item alone controls
            // whether a chip with an empty label can appear.
            group.Bind(Visual.IsVisibleProperty, new Binding("HasGroup"));

            var groupContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            group.Child = groupContent;

            // The escape is a glyph code meant for the IconFont resource set just below, so it
            // depends on that font to render as the intended icon.
            var groupIcon = new TextBlock { Text = "\uF10D" };
            groupContent.Children.Add(groupIcon);
            groupIcon.SetValue(TextBlock.FontFamilyProperty, StaticResource(serviceProvider, "IconFont"));
            groupIcon.FontSize = 11;
            groupIcon.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "TextFaint"));

            var groupName = new TextBlock();
            groupContent.Children.Add(groupName);
            groupName.Classes.Add("mono");
            groupName.Bind(TextBlock.TextProperty, new Binding("GroupLabel"));
            groupName.FontSize = 10.5;
            groupName.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "TextFaint"));

            // ItemsSource and visibility are bound to separate properties, so TagLabels and
            // HasTags must agree for an empty list to be hidden.
            var tags = new ItemsControl();
            chips.Children.Add(tags);
            tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagLabels"));
            tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
            // Each tags control gets its panel from BuildTagChipPanel, and each tag item gets a
            // control from BuildTagChip, built with the same service provider.
            tags.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildTagChipPanel(serviceProvider));
            // The data template discards both lambda arguments, so no item value reaches
            // BuildTagChip; each chip can show item data only through its own bindings.
            tags.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildTagChip(serviceProvider));

            // The last-connected text takes the Auto column on the right and, like the chips,
            // aligns to the bottom of the footer, and it hides when the text is null or empty.
            var lastUsed = new TextBlock();
            Grid.SetColumn(lastUsed, 1);
            footer.Children.Add(lastUsed);
            lastUsed.Bind(TextBlock.TextProperty, new Binding("LastConnectedText"));
            lastUsed.FontSize = 12;
            lastUsed.SetValue(TextBlock.ForegroundProperty, StaticResource(serviceProvider, "TextGhost"));
            lastUsed.VerticalAlignment = VerticalAlignment.Bottom;
            lastUsed.Bind(Visual.IsVisibleProperty, new Binding("LastConnectedText")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            // Added to the layers Panel after the rows grid, the button sits over the tile's
            // bottom-right corner, on top of the footer text there.
            var edit = new Button();
            layers.Children.Add(edit);
            edit.Classes.Add("flat");
            edit.Classes.Add("rowedit");
            edit.Content = "✎";
            edit.HorizontalAlignment = HorizontalAlignment.Right;
            edit.VerticalAlignment = VerticalAlignment.Bottom;
            // The button's own DataContext is the host item, but the edit command lives on the
            // DataContext of the screen, so the binding reaches up to it.
            var command = new Binding("DataContext.OpenHostPaneCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HostsScreen) }
            };
            edit.Bind(Button.CommandProperty, command);
            // A Binding with no path binds to the DataContext itself, so the command receives the
            // host item that this tile shows.
            edit.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(edit, "Opens this host's pane beside the board");

            return tile;
        }

        /// <summary>
        /// Each resource is resolved once, when the tile is built, from the application's
        /// resources. A later change to that resource does not reach controls set with it.
        /// </summary>
        private static object StaticResource(IServiceProvider serviceProvider, string key)
        {
            // Any null from either step becomes AvaloniaProperty.UnsetValue, so callers never get
            // null back, and a missing key or missing application leaves that value.
            return Application.Current?.FindResource(key) ?? AvaloniaProperty.UnsetValue;
        }
    }
}
