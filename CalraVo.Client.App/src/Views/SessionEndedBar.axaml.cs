using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The strip under a terminal or file pane whose session has ended: why, and retry or close.
/// </summary>
internal sealed partial class SessionEndedBar : UserControl
{
    public SessionEndedBar()
    {
        InitializeComponent();
    }
}
