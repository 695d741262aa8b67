using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsVaultsPage : UserControl
{
    public SettingsVaultsPage()
    {
        InitializeComponent();
    }

    private Border MembersBackdrop = null!;

    /// <summary>
    /// Builds the page with BuildLayout (the page itself is offered to the row builders) and
    /// picks up the backdrop it names.
    /// </summary>
    private void InitializeComponent()
    {
        var services = new System.ComponentModel.Design.ServiceContainer();
        services.AddService(typeof(SettingsVaultsPage), this);
        BuildLayout(services, this);
        MembersBackdrop = NameScope.GetNameScope(this)!.Find<Border>("MembersBackdrop")!;
    }

    /// <summary>
    /// The item builders BuildLayout names: the vaults panel, a vault card, a member row and a
    /// key-holder row.
    /// </summary>
    private static class ListTemplates
    {
        public static object VaultsPanel(IServiceProvider serviceProvider) => BuildVaultsPanel();

        public static object VaultCard(IServiceProvider serviceProvider) =>
            ((SettingsVaultsPage)serviceProvider.GetService(typeof(SettingsVaultsPage))!).BuildVaultCard();

        public static object MemberRow(IServiceProvider serviceProvider) => RowTemplates.BuildMemberRow();

        public static object KeyHolderRow(IServiceProvider serviceProvider)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 4) };
            var name = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name") };
            var state = new TextBlock { Classes = { "mono", "hint" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("State") };
            Grid.SetColumn(state, 1);
            row.Children.Add(name);
            row.Children.Add(state);
            return row;
        }
    }

    /// <summary>
    /// Null when the DataContext is not the main window view model.
    /// </summary>
    private MainWindowViewModel? Shell => DataContext as MainWindowViewModel;

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on the backdrop itself count; presses bubbling up from the members panel's
        // own controls must not close it.
        if (e.Source == MembersBackdrop && Shell is { } m)
        {
            m.Settings?.CloseMembersCommand.Execute(null);
            e.Handled = true;
        }
    }
}
