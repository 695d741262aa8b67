using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The card inside the splash window: the product name and one line naming the step.
/// </summary>
internal sealed partial class SplashCard : UserControl
{
    public SplashCard() => InitializeComponent();
    internal void Say(string what) => Line.Text = what;
    /// <summary>
    /// Sets the same text as Say; the window builds the whole failure sentence before passing it
    /// in.
    /// </summary>
    internal void CouldNotStart(string why) => Line.Text = why;
}
