using Avalonia.Controls;
using Avalonia.Input;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The first window shown, and only until the main one arrives: the mark and a line
/// about what is happening. Escape closes it only once startup has failed.
/// </summary>
internal sealed partial class SplashWindow : Window
{
    /// <summary>
    /// False until CouldNotStart runs, and nothing here sets it back, so Escape does nothing while
    /// loading.
    /// </summary>
    private bool escapable;
    public SplashWindow() => InitializeComponent();
    internal void Say(string what) => Card.Say(what);

    internal void CouldNotStart(string why)
    {
        // Without window decorations there is no title-bar close button, so this flag is what lets
        // the user dismiss a failed start.
        escapable = true;
        Card.CouldNotStart($"CalraVo could not start: {why} Press Escape to close.");
    }

    private void OnKey(object? _, KeyEventArgs e)
    {
        if (escapable && e.Key == Key.Escape)
            Close();
    }
}
