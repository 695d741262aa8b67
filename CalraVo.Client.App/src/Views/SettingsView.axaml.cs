/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
