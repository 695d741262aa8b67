using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The non-modal "update ready" notice: a strip that offers to restart now to apply an already
/// downloaded update, or to hide itself until the next launch.
/// </summary>
internal sealed partial class UpdateBanner : UserControl
{
    public UpdateBanner()
    {
        // Loads the markup; without it the strip stays empty and its bindings to UpdatesViewModel
        // are never created.
        InitializeComponent();
    }
}
