/*
 * Loads the card's markup, then passes its cancel button to SafeAnswerFocus, keyed on
 * VaultViewModel's PendingDeletion property name.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace CalraVo.Client.App.Views;

internal sealed partial class ConfirmDeleteCard : UserControl
{
    public ConfirmDeleteCard()
    {
        // Must run first so the generated CancelButton field is set before the callback below
        // returns it.
        InitializeComponent();
        // Cancel is the safe default.
        SafeAnswerFocus.Follow(this, nameof(Shell.ViewModels.VaultViewModel.PendingDeletion), () => CancelButton);
    }
}
