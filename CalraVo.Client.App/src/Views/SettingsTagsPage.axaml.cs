/*
 * Avalonia user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

#nullable disable
namespace CalraVo.Client.App.Views
{
    internal sealed partial class SettingsTagsPage : UserControl
    {
        public SettingsTagsPage()
        {
            // Builds the controls declared in the matching .axaml file.
            InitializeComponent();
        }
    }
}
