/*
 * Avalonia user control exposing four styled properties: a label, a command with its parameter,
 * and an empty-state text. The paired markup is loaded at construction, and parents can set these
 * values from XAML, bindings or styles; each CLR property simply reads or writes its registered
 * styled property through GetValue and SetValue.
 */
using Avalonia;
using Avalonia.Controls;
using System.Windows.Input;

namespace CalraVo.Client.App.Views;

internal sealed partial class SessionHeader : UserControl
{
    /// <summary>
    /// Registration keyed on SessionHeader makes the value stylable and bindable; nothing is set
    /// until a parent assigns it, so it defaults to null.
    /// </summary>
    internal static readonly StyledProperty<string?> OpenLabelProperty =
        AvaloniaProperty.Register<SessionHeader, string?>(nameof(OpenLabel));

    internal static readonly StyledProperty<ICommand?> OpenCommandProperty =
        AvaloniaProperty.Register<SessionHeader, ICommand?>(nameof(OpenCommand));

    internal static readonly StyledProperty<object?> OpenCommandParameterProperty =
        AvaloniaProperty.Register<SessionHeader, object?>(nameof(OpenCommandParameter));

    internal static readonly StyledProperty<string?> EmptyTextProperty =
        AvaloniaProperty.Register<SessionHeader, string?>(nameof(EmptyText));

    public SessionHeader()
    {
        // Loads the generated markup tree; leaving it out leaves the control empty.
        InitializeComponent();
    }

    internal string? OpenLabel
    {
        get => GetValue(OpenLabelProperty);
        set => SetValue(OpenLabelProperty, value);
    }

    internal ICommand? OpenCommand
    {
        get => GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    internal object? OpenCommandParameter
    {
        get => GetValue(OpenCommandParameterProperty);
        set => SetValue(OpenCommandParameterProperty, value);
    }

    internal string? EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }
}
