namespace CalraVo.Client.App.Views;

using Avalonia.Controls;

/// <summary>
/// Shown while a connection is being set up: one row per step, a thin progress track above
/// them, and buttons to retry, show the logs, give up or close the tab. Compiled rather than
/// loaded - the build validates its XAML, so a broken binding fails at build time, not on first use.
/// </summary>
internal sealed partial class ConnectingCard : UserControl
{
    /// <summary>
    /// Builds the controls declared in ConnectingCard.axaml; without this call the card stays
    /// empty.
    /// </summary>
    public ConnectingCard() => InitializeComponent();
}
