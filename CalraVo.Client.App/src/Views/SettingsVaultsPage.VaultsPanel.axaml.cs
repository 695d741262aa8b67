/*
 * Builds a vertical stack panel with 10-unit spacing between its children and returns it as a
 * plain object.
 */
namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsVaultsPage : Avalonia.Controls.UserControl
{
    private static object BuildVaultsPanel()
    {
        var panel = new global::Avalonia.Controls.StackPanel();
        panel.BeginInit();
        // The spacing is set at template priority, so a local value on the panel overrides it.
        panel.SetValue(
            global::Avalonia.Controls.StackPanel.SpacingProperty,
            10d,
            global::Avalonia.Data.BindingPriority.Template
        );
        panel.EndInit();
        return panel;
    }
}
