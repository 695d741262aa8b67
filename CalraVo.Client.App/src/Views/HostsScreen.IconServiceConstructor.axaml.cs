using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CalraVo.Client.App.Services;
using CalraVo.Client.App.ViewModels;
using CalraVo.Client.Import;

namespace CalraVo.Client.App.Views;

internal sealed partial class HostsScreen : UserControl
{
    /// <summary>
    /// Each screen instance creates and keeps its own icon service.
    /// </summary>
    private readonly HostIconService _iconService;

    public HostsScreen()
    {
        // Loads the XAML markup; named controls stay null until this call, so any code touching
        // them must come after it.
        InitializeComponent();
        _iconService = new HostIconService();
    }

    // Items panel of the host list: hosts flow into a virtualizing wrap panel.
    private static ITemplate<Panel?> HostsItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new VirtualizingWrapPanel());
}
