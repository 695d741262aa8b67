using Avalonia.Controls;
using Avalonia.Input;

namespace CalraVo.Client.App.Views;

/// <summary>
/// Known hosts: every pinned host key, with its fingerprint shown in full, and
/// the means to copy it or to withdraw the pin.
/// </summary>
internal sealed partial class KnownHostsScreen : UserControl
{
    public KnownHostsScreen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The filter text box, set once InitializeComponent has loaded the markup.
    /// </summary>
    internal IInputElement? KeyboardTarget => PinFilter;
}
