/*
 * Loads the card's markup and picks which of two buttons serves as SafeAnswer.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CalraVo.Client.App.Views;

internal sealed partial class HostKeyCard: UserControl
{
	public HostKeyCard() => InitializeComponent();

	/// <summary>
	/// Falls back to CloseButton whenever CancelButton or any ancestor is hidden.
	/// </summary>
	internal Control SafeAnswer => CancelButton.IsEffectivelyVisible ? CancelButton : CloseButton;
}
