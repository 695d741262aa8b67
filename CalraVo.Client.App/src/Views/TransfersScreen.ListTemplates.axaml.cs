/*
 * Builds in code the templates for a list of entries: a row template, a list control template and
 * an items panel template, each wrapped by a Create method. Rows stack two monospace text blocks
 * bound to the item's Title and Subtitle. The list template puts an items presenter inside a
 * scroll viewer, and the panel template supplies a virtualizing stack panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace CalraVo.Client.App.Views;

internal sealed partial class TransfersScreen : UserControl
{
    private static Control BuildEntryRow(object? item, INameScope scope)
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateMonoText("Title", 12d, "Text"));
        panel.Children.Add(CreateMonoText("Subtitle", 10d, "TextFaint"));
        return panel;
    }

    private static TextBlock CreateMonoText(string path, double fontSize, string foregroundKey)
    {
        var text = new TextBlock();
        text.Classes.Add("mono");
        // Binds by property name against the row's data context.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.FontSize = fontSize;
        // Following the resource keeps the colour in step when the resource changes.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(foregroundKey));
        return text;
    }

    private static Control BuildListScroller(ItemsControl owner, INameScope scope)
    {
        var scroller = new ScrollViewer();
        var presenter = new ItemsPresenter();
        scroller.Content = presenter;
        presenter.Name = "PART_ItemsPresenter";
        // Registering under this name lets the ItemsControl find its presenter in the template
        // scope.
        scope.Register("PART_ItemsPresenter", presenter);
        // Forwards the owner's ItemsPanel, so the panel template sets the layout.
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        return scroller;
    }

    private static Panel BuildListPanel()
    {
        return new VirtualizingStackPanel();
    }

    private static IDataTemplate CreateEntryRowTemplate() =>
        new FuncDataTemplate<object>(BuildEntryRow);

    private static IControlTemplate CreateListScrollerTemplate() =>
        new FuncControlTemplate<ItemsControl>(BuildListScroller);

    private static ITemplate<Panel?> CreateListPanelTemplate() =>
        new FuncTemplate<Panel?>(BuildListPanel);
}
