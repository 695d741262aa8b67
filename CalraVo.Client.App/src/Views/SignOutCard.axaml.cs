using Avalonia.Controls;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The sign-out confirmation: Cancel takes focus, as the safe answer,
/// when it opens.
/// </summary>
internal sealed partial class SignOutCard : UserControl
{
    public SignOutCard()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which assigns CancelButton for the focus callback.
        SafeAnswerFocus.Follow(this, nameof(MainWindowViewModel.IsConfirmingSignOut), () => CancelButton);
    }
}
