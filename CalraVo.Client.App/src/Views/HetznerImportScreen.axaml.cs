using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

internal sealed partial class HetznerImportScreen : UserControl
{
    /// <summary>
    /// Code-behind only; any view model must be assigned from outside.
    /// </summary>
    public HetznerImportScreen()
    {
        // Builds the layout in code (BuildLayout); named controls are unavailable before this.
        BuildLayout();
    }
}
