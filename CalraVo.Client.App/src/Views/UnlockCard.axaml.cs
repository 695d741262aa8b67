using Avalonia.Controls;
using Avalonia.Input;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The passphrase field on its own.
///
/// This card needs to work with no network: the salt and the wrapped key are
/// already on this machine.
/// </summary>
internal sealed partial class UnlockCard : UserControl
{
    public UnlockCard() => InitializeComponent();

    /// <summary>
    /// Exposes the markup's UnlockPassphrase box, so renaming it in the markup breaks this.
    /// </summary>
    internal TextBox PassphraseBox => UnlockPassphrase;
}
