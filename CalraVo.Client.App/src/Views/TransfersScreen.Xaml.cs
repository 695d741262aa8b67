/*
 * Builds, in code, the row template for the transfers list. Each item gets a fresh four-column
 * grid holding its name, progress bar, status text and action buttons. Most bindings read
 * properties of the row's own transfer item. The buttons instead take their commands from the
 * enclosing list's DataContext and pass the item along, so one set of commands serves every row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The Transfers drawer: one row per file transfer with a progress bar, live status colour,
/// Stop while active, Retry, and a per-row Dismiss once finished, all wired to
/// <see cref="TransfersViewModel"/>.
/// </summary>
internal sealed partial class TransfersScreen : UserControl
{

    /// <summary>Template for one transfer row inside the transfers list.</summary>
    internal static readonly FuncDataTemplate<object> TransferRowTemplate = new((_, _) => BuildTransferRow());

    /// <summary>
    /// Runs once per realised item and creates new controls each time, so rows share no control
    /// instances.
    /// </summary>
    private static Control BuildTransferRow()
    {
        // The name gets a fixed 320 pixels, the status and actions take their content width, and
        // the progress bar fills whatever is left.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(320, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
            // Clear of the queue's scroll bar on the right.
            Margin = new Thickness(0, 5, 16, 5),
            ColumnSpacing = 14,
        };

        // File name.
        var name = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 0);
        name.Classes.Add("mono");
        // The resource observable keeps the colour in step if the TextDim resource is later
        // replaced, for example on a theme change.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextDim"));
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        row.Children.Add(name);

        // Progress.
        var progress = new ProgressBar
        {
            MinWidth = 0,
            Minimum = 0,
            Maximum = 100,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // MinWidth 0 above lets the bar shrink with the star column on a narrow drawer rather than
        // pushing the row wider.
        Grid.SetColumn(progress, 1);
        progress.Classes.Add("transferbar");
        // Percent is read on a 0 to 100 scale, so a value of 42 fills 42% of the bar.
        progress.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        progress.Bind(ToolTip.TipProperty, new Binding("ProgressTip"));
        row.Children.Add(progress);

        // Status, coloured by state classes; a failure's reason is trimmed to the row and whole in its tip.
        var status = new TextBlock
        {
            MinWidth = 64,
            MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        status.Classes.Add("mono");
        status.Classes.Add("transferstatus");
        // Each state class is present only while its flag is true, which lets the transferstatus
        // styles colour the text per state.
        status.BindClass("running", new Binding("IsRunning"), null!);
        status.BindClass("done", new Binding("IsDone"), null!);
        status.BindClass("failed", new Binding("IsFailed"), null!);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The same text goes into the tip because the visible copy is cut off at 240 pixels.
        status.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        row.Children.Add(status);

        // Row actions.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        Grid.SetColumn(actions, 3);

        // Each button shows only while its flag is true: Stop while CanStop, Retry while CanRetry,
        // Dismiss once IsFinished.
        var stop = CreateIconButton("\uE5CD", "CanStop", "StopCommand");
        ToolTip.SetTip(stop, "Stop this transfer");
        actions.Children.Add(stop);

        var retry = CreateIconButton("\uE5D5", "CanRetry", "RetryCommand");
        retry.Bind(ToolTip.TipProperty, new Binding("RetryTip"));
        actions.Children.Add(retry);

        var dismiss = CreateIconButton("\uE872", "IsFinished", "DismissCommand");
        dismiss.Classes.Add("danger");
        ToolTip.SetTip(dismiss, "Discard this row");
        actions.Children.Add(dismiss);

        row.Children.Add(actions);
        return row;
    }

    private static Button CreateIconButton(string glyph, string visiblePath, string commandPath)
    {
        var button = new Button
        {
            Width = 22,
            Height = 22,
        };
        button.Classes.Add("paneicon");
        button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        // The row's DataContext is the transfer item itself, so the command is looked up on the
        // nearest ItemsControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // Passes the whole row item as the parameter, so the shared command can tell which
        // transfer to act on.
        button.Bind(Button.CommandParameterProperty, new Binding("."));

        var icon = new TextBlock
        {
            FontSize = 13,
            Text = glyph,
        };
        // The glyph only renders correctly in the font supplied by the IconFont resource.
        icon.Bind(TextBlock.FontFamilyProperty, icon.GetResourceObservable("IconFont"));
        button.Content = icon;
        return button;
    }
}
