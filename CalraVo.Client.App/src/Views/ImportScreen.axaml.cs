using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CalraVo.Client.Shell.ViewModels;
namespace CalraVo.Client.App.Views;
/// <summary>
/// The page behind it. One handler, and it only reaches into the code behind
/// because the tick is a <see cref="CheckBox"/> and not a button — so the
/// click is not where it lands, and a <c>Clicked</c> event would fire on the
/// wrong half of its own gesture. See
/// <see cref="ImportViewModel.NoteSelectionChanged"/>.
///
/// Nothing here decides anything about a file or a password: that is the
/// importer, and it is the importer's tune.
/// </summary>
internal sealed partial class ImportScreen : UserControl
{
	public ImportScreen()
	{
		InitializeComponent();
		// Bubbling catches the checked change of every CheckBox on the page, template rows and the
		// key option alike, with one handler.
		AddHandler(ToggleButton.IsCheckedChangedEvent, OnTickChanged, RoutingStrategies.Bubble);
	}
	void OnTickChanged(object? sender, RoutedEventArgs e)
	{
		// Ignores ticks while DataContext is unset or another type.
		if(DataContext is ImportViewModel viewModel)
			viewModel.NoteSelectionChanged();
	}
}
