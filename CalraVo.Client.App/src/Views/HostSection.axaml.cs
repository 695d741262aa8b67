using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// One section of the Hosts board (a HostSectionViewModel): header, group bar and cards. The
/// cards are HostsScreen's tiles, flowing in a wrap panel.
/// </summary>
internal sealed partial class HostSection : UserControl
{
    public HostSection()
    {
        InitializeComponent();
        Cards.ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingWrapPanel());
        Cards.ItemTemplate = new FuncDataTemplate<HostRowViewModel>((_, _) => HostsScreen.BuildTile());
    }
}
