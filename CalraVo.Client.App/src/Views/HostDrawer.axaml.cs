/*
 * Sets up the host drawer control: once its markup loads, the constructor gives the detail tag
 * list and three editor lists their panels and item templates from DrawerTemplates builders, then
 * fills the header and details line with built content.
 */
namespace CalraVo.Client.App.Views;

internal sealed partial class HostDrawer : global::Avalonia.Controls.UserControl
{
    public HostDrawer()
    {
        // Named controls such as DetailTags are wired up by InitializeComponent, so every
        // assignment below needs it to run first.
        InitializeComponent();
        // A host's tags as chips, from the drawer's builder fragments.
        DetailTags.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(
            () => (global::Avalonia.Controls.Panel)DrawerTemplates.BuildTagChipPanel(null!));
        // Typed to string, this template matches only string items; items of other types are not
        // matched by it.
        DetailTags.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<string>(
            (_, _) => (global::Avalonia.Controls.Control)DrawerTemplates.BuildTagChip(null!));
        // The header and details line are each built once here, not once per item.
        DetailHeader.Content = BuildHostHeader();
        DetailLine.Content = BuildDetailsLine();
        // The editor's tag toggles, pinned folders and forwards.
        EditorTagList.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(
            () => (global::Avalonia.Controls.Panel)DrawerTemplates.BuildTagTogglePanel(null!));
        // Typed to object, this template and the forward one match any item, unlike the
        // string-typed templates.
        EditorTagList.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<object>(
            (_, _) => (global::Avalonia.Controls.Control)DrawerTemplates.BuildTagToggle(null!));
        EditorPinList.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(
            () => (global::Avalonia.Controls.Panel)DrawerTemplates.BuildRowStack(null!));
        EditorPinList.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<string>(
            (_, _) => (global::Avalonia.Controls.Control)DrawerTemplates.BuildPinnedPathRow(null!));
        EditorForwardList.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(
            () => (global::Avalonia.Controls.Panel)DrawerTemplates.BuildRowStack(null!));
        EditorForwardList.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<object>(
            (_, _) => (global::Avalonia.Controls.Control)DrawerTemplates.BuildForwardRow(null!));
    }
}
