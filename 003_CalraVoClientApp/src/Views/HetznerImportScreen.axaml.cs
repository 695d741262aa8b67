using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal sealed partial class HetznerImportScreen : UserControl
{
    /// <summary>
    /// Code-behind only; any view model must be assigned from outside.
    /// </summary>
    public HetznerImportScreen()
    {
        // Loads the AXAML layout; named controls are unavailable before this.
        InitializeComponent();
    }
}
