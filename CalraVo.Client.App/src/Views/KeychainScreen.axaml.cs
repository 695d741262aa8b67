using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// Code-behind for the Keychain screen. The XAML holds the layout,
/// including the item filter box and the items list.
/// </summary>
internal sealed partial class KeychainScreen : UserControl
{
    public KeychainScreen()
    {
        // Must run first so generated fields like ItemList are bound to the loaded XAML layout.
        InitializeComponent();
    }

    /// <summary>
    /// Exposes the items list, not the filter box above it, as the element that receives keyboard
    /// focus.
    /// </summary>
    internal Avalonia.Input.IInputElement KeyboardTarget => ItemList;

    /// <summary>Leaves the key, password or bucket editor without saving.</summary>
    private void OnCancelEditor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is Shell.ViewModels.VaultViewModel vault)
        {
            vault.IsEditingKey = false;
            vault.IsGeneratingKey = false;
            vault.IsEditingCredential = false;
            vault.IsEditingObjectStore = false;
        }
    }
}
