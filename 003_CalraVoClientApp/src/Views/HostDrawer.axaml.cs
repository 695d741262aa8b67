namespace CalraVo.Client.App.Views;

internal sealed partial class HostDrawer : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Builds the drawer's layout at construction, before the control is shown.
    /// </summary>
    public HostDrawer()
    {
        // Loads the paired XAML, so named controls exist only after this.
        InitializeComponent();
        // A host's tags as chips, from the drawer's builder fragments.
        DetailTags.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(
            () => (global::Avalonia.Controls.Panel)XamlClosure_4.Build_1(null!));
        DetailTags.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<string>(
            (_, _) => (global::Avalonia.Controls.Control)XamlClosure_4.Build_2(null!));
    }
}
