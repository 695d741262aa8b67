/*
 * Builds item-list parts in code: text blocks bound to item fields or to warning items, plus a
 * scrolling items template and a virtualizing items panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CalraVo.Contracts;

namespace CalraVo.Client.App.Views;

internal sealed partial class HetznerImportScreen : UserControl
{
    private static TextBlock CreateBoundText(string path)
    {
        var text = new TextBlock { FontSize = 12 };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private TextBlock CreateWarningText()
    {
        var text = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
        // An empty Binding points at the DataContext itself, so each warning item's own value
        // becomes the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        // Without a WarnText resource the foreground stays unset; a found resource that is not an
        // IBrush sets it to null.
        if (this.TryFindResource("WarnText", out var brush))
            text.Foreground = brush as IBrush;
        return text;
    }

    /// <summary>
    /// The presenter takes its ItemsPanel from the owning ItemsControl and is registered in the
    /// template's name scope as PART_ItemsPresenter.
    /// </summary>
    private static FuncControlTemplate<ItemsControl> CreateItemsTemplate() =>
        new((owner, scope) => new ScrollViewer
        {
            Content = new ItemsPresenter
            {
                Name = "PART_ItemsPresenter",
                Margin = new Thickness(12, 8, 12, 8),
                [~ItemsPresenter.ItemsPanelProperty] = owner[~ItemsControl.ItemsPanelProperty],
            }.RegisterInNameScope(scope),
        });

    private static FuncTemplate<Panel?> CreateItemsPanel() =>
        new(() => new VirtualizingStackPanel());
}
