/*
 * Avalonia status bar control that loads its markup in the constructor and exposes one styled
 * boolean property, ShowsEncoding, for markup, styles or bindings to set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace CalraVo.Client.App.Views;

internal sealed partial class SessionStatusBar : UserControl
{
    /// <summary>
    /// Registered without a default value, so it reads false until set.
    /// </summary>
    internal static readonly StyledProperty<bool> ShowsEncodingProperty =
        AvaloniaProperty.Register<SessionStatusBar, bool>(nameof(ShowsEncoding));

    internal bool ShowsEncoding
    {
        get => GetValue(ShowsEncodingProperty);
        set => SetValue(ShowsEncodingProperty, value);
    }

    public SessionStatusBar()
    {
        InitializeComponent();
    }
}
