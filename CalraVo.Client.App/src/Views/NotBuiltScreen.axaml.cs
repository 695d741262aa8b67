/*
 * Five styled properties are bound in the constructor to named child controls, so setting a
 * property updates what the control shows. Four string properties feed text blocks, and the
 * Missing sequence becomes an items control's item source.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace CalraVo.Client.App.Views;

/// <summary>
/// Shown in place of a screen whose model this build does not carry. It says
/// what milestone answers for it and what to use instead.
/// </summary>
internal sealed partial class NotBuiltScreen : UserControl
{
    /// <summary>
    /// The string properties default to an empty string, so a text block with no value set shows
    /// nothing.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<NotBuiltScreen, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> MilestoneProperty =
        AvaloniaProperty.Register<NotBuiltScreen, string>(nameof(Milestone), string.Empty);

    public static readonly StyledProperty<string> SummaryProperty =
        AvaloniaProperty.Register<NotBuiltScreen, string>(nameof(Summary), string.Empty);

    /// <summary>
    /// No default is given, so Missing starts as null and the list has no item source until it is
    /// set.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<string>?> MissingProperty =
        AvaloniaProperty.Register<NotBuiltScreen, IEnumerable<string>?>(nameof(Missing));

    public static readonly StyledProperty<string> InsteadProperty =
        AvaloniaProperty.Register<NotBuiltScreen, string>(nameof(Instead), string.Empty);

    public NotBuiltScreen()
    {
        // This must run first because it creates TitleText and the other named controls that the
        // bindings below use.
        InitializeComponent();
        TitleText.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        MilestoneText.Bind(TextBlock.TextProperty, this.GetObservable(MilestoneProperty));
        SummaryText.Bind(TextBlock.TextProperty, this.GetObservable(SummaryProperty));
        InsteadText.Bind(TextBlock.TextProperty, this.GetObservable(InsteadProperty));
        // GetObservable sends the current value when subscribed and then every change, so values
        // set before or after construction both reach the controls.
        MissingList.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(MissingProperty));
    }

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string Milestone { get => GetValue(MilestoneProperty); set => SetValue(MilestoneProperty, value); }

    public string Summary { get => GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }

    public IEnumerable<string>? Missing { get => GetValue(MissingProperty); set => SetValue(MissingProperty, value); }

    public string Instead { get => GetValue(InsteadProperty); set => SetValue(InsteadProperty, value); }
}
