using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The small rows the Hosts board's builder code names: a ticked choice in the group and tag
/// filters, a merge conflict, and a group to file hosts under.
/// </summary>
internal sealed class GroupCheckmarkButton : UserControl
{
    public GroupCheckmarkButton() => Content = CheckmarkRows.Build("ToggleGroupFilterCommand");
}

internal sealed class TagCheckmarkButton : UserControl
{
    public TagCheckmarkButton() => Content = CheckmarkRows.Build("ToggleTagFilterCommand");
}

internal static class CheckmarkRows
{
    /// <summary>A row showing the choice's label with a tick while it is checked; pressing it toggles the choice.</summary>
    internal static Control Build(string toggleCommand)
    {
        return new ToggleButton
        {
            Classes = { "ghost", "chiptoggle" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.OneWay },
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!Button.CommandProperty] = new Binding("DataContext." + toggleCommand)
            {
                // The list of choices, not the screen: the flyout it sits in is a popup outside the screen's tree.
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };
    }
}

internal sealed class ConflictBanner : UserControl
{
    public ConflictBanner()
    {
        Content = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Summary") },
                new TextBlock
                {
                    Classes = { "hint" },
                    [!TextBlock.TextProperty] = new Binding("Detail"),
                    [!Visual.IsVisibleProperty] = new Binding("HasDetail"),
                },
            },
        };
    }
}

internal sealed class GroupProposalRow : UserControl
{
    public GroupProposalRow() => Content = new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") };
}
