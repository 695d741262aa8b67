/*
 * Avalonia user control that loads its layout from markup and exposes two boolean styled
 * properties, which can be set, bound or styled from outside.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia;
using CalraVo.Client.Shell.ViewModels;
namespace CalraVo.Client.App.Views;

internal sealed partial class SessionSidebar : UserControl
{
    /// <summary>
    /// Registered with no default given, so both flags read false until set.
    /// </summary>
    internal static readonly StyledProperty<bool> ShowsSnipsProperty = AvaloniaProperty.Register<SessionSidebar, bool>(nameof(ShowsSnips));
    internal static readonly StyledProperty<bool> ShowsForwardsProperty = AvaloniaProperty.Register<SessionSidebar, bool>(nameof(ShowsForwards));
    /// <summary>
    /// InitializeComponent loads the paired markup.
    /// </summary>
    public SessionSidebar() => InitializeComponent();
    /// <summary>
    /// Reads and writes go through the styled property, so bindings and styles on it take effect.
    /// </summary>
    internal bool ShowsSnips { get => GetValue(ShowsSnipsProperty); set => SetValue(ShowsSnipsProperty, value); }
    internal bool ShowsForwards { get => GetValue(ShowsForwardsProperty); set => SetValue(ShowsForwardsProperty, value); }
}
