using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CalraVo.Client.App.Views;

/// <summary>
/// Code-behind for <see cref="SnippetsScreen"/>. Hosts the snippet list and exposes
/// <see cref="KeyboardTarget"/> — the element that should receive keyboard focus
/// on this screen.
/// </summary>
internal sealed partial class SnippetsScreen : UserControl
{
    public SnippetsScreen()
    {
        // Must run first, since it builds and names the SnippetFilter box that KeyboardTarget returns.
        BuildLayout();
        SnippetFilter = NameScope.GetNameScope(this)!.Find<TextBox>("SnippetFilter")!;
    }

    private readonly TextBox SnippetFilter;

    /// <summary>
    /// Returns the filter box rather than the list, so focusing this screen lets the user type a
    /// search at once.
    /// </summary>
    internal Avalonia.Input.IInputElement KeyboardTarget => SnippetFilter;
}
