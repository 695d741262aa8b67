/*
 * Avalonia user control that does nothing beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace CalraVo.Client.App.Views
{
    internal sealed partial class SettingsPreferencesPage : UserControl
    {
        public SettingsPreferencesPage()
        {
            // Builds the controls declared in the paired XAML.
            InitializeComponent();
        }
    }
}
