/*
 * Builds the visual for one selectable server entry in the import list: a rounded Border holding a
 * six-column Grid with a checkbox, name, address, location, server type and a status chip. Each
 * cell binds by path against whatever DataContext the row inherits, so the same control tree works
 * for any item the list supplies. Text brushes are looked up in this control's resources when the
 * row is built, while the chip's look is left to styles keyed on the classes it carries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraVo.Client.App.Views;

internal sealed partial class HetznerImportScreen : UserControl
{
    /// <summary>
    /// Builds one row with no explicit binding source, so every binding resolves against the row's
    /// inherited DataContext. That item must expose IsSelected, CanImport, Name, Address,
    /// Server.Location, Server.ServerType, IsMeaningNew, IsMeaningExisting, HasWarning and Meaning.
    /// </summary>
    private Control BuildImportRow()
    {
        // The "importrow" class lets styles outside this method supply the row's background and
        // border; only the corner radius is set here.
        var row = new Border
        {
            CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0)
        };
        row.Classes.Add("importrow");

        // The first column is a fixed 24 pixels for the checkbox, and the other five share what is
        // left in the ratio 1 : 1.3 : 0.6 : 1.1 : 1.3. For example, with 554 pixels inside the
        // 12-pixel margins, 530 remain after the checkbox and split into 100, 130, 60, 110 and
        // 130.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(24.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.6, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.3, GridUnitType.Star))
            },
            Margin = new Thickness(12.0, 12.0, 12.0, 12.0),
            MinHeight = 20.0
        };
        row.Child = grid;

        var selectBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectBox, 0);
        selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // Items whose CanImport is false show a disabled checkbox, so they cannot be selected from
        // this row.
        selectBox.Bind(InputElement.IsEnabledProperty, new Binding("CanImport"));
        grid.Children.Add(selectBox);

        // If no Text resource is found, the cast yields null. Trimming keeps a long name on one
        // line inside its column instead of wrapping.
        var nameText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            Foreground = this.FindResource("Text") as IBrush,
            Margin = new Thickness(14.0, 0.0, 10.0, 0.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Classes.Add("mono");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nameText);

        var addressText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = this.FindResource("TextDim") as IBrush,
            Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(addressText, 2);
        addressText.Classes.Add("mono");
        addressText.Bind(TextBlock.TextProperty, new Binding("Address"));
        grid.Children.Add(addressText);

        var locationText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = this.FindResource("TextDim") as IBrush,
            Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(locationText, 3);
        locationText.Classes.Add("mono");
        locationText.Bind(TextBlock.TextProperty, new Binding("Server.Location"));
        grid.Children.Add(locationText);

        var typeText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = this.FindResource("TextDim") as IBrush,
            Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(typeText, 4);
        typeText.Classes.Add("mono");
        typeText.Bind(TextBlock.TextProperty, new Binding("Server.ServerType"));
        grid.Children.Add(typeText);

        // The chip can carry the new, exists and warn classes at the same time, because each class
        // follows its own boolean independently.
        var meaningChip = new Border
        {
            CornerRadius = new CornerRadius(5.0, 5.0, 5.0, 5.0),
            Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(meaningChip, 5);
        meaningChip.Classes.Add("meaningchip");
        meaningChip.BindClass("new", new Binding("IsMeaningNew"), null);
        meaningChip.BindClass("exists", new Binding("IsMeaningExisting"), null);
        meaningChip.BindClass("warn", new Binding("HasWarning"), null);
        // The tooltip shows Meaning in full because the inner text is cut off with an ellipsis at
        // 230 pixels.
        meaningChip.Bind(ToolTip.TipProperty, new Binding("Meaning"));
        grid.Children.Add(meaningChip);

        var meaningText = new TextBlock
        {
            FontSize = 10.0,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 230.0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        meaningText.Bind(TextBlock.TextProperty, new Binding("Meaning"));
        meaningChip.Child = meaningText;

        // The Border is returned rather than the grid, so callers get the styled, rounded
        // container.
        return row;
    }
}
