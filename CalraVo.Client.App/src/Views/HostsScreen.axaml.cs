using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// View behavior for the hosts page. Double-tap and Enter open a session. Arrow keys
/// move through the Card view. Multi-select works with Esc, Shift+click, Ctrl+A,
/// Ctrl+click and a rubber band. Filter text is passed on after a short pause.
/// The selection model lives in the view model.
/// </summary>
internal sealed partial class HostsScreen : UserControl
{
    private const double DragThreshold = 5;
    private static readonly TimeSpan FilterPause = TimeSpan.FromMilliseconds(150);

    private HostRowViewModel? anchor;
    private bool banding;
    private Point bandFrom;
    private bool bandAdds;
    private int typed;

    public HostsScreen()
    {
        InitializeComponent();

        // A double-click on a row connects to the selected host.
        Board.DoubleTapped += OnHostActivated;

        // Classic list selection with Shift and Ctrl modifiers.
        Board.AddHandler(PointerPressedEvent, OnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: false);

        // List semantics: the context menu acts on the right-clicked row without
        // stealing the selection, like a file manager.
        Board.AddHandler(ContextRequestedEvent, OnContextRequested,
            RoutingStrategies.Tunnel, handledEventsToo: false);

        WireTheBand();

        HostFilter.TextChanged += OnFilterTyped;
        HostFilter.KeyDown += OnFilterEnter;
    }

    /// <summary>Enter in the filter connects at once: the selected host, else a typed user@host:port.</summary>
    private void OnFilterEnter(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || this.Vault is not { } vault)
        {
            return;
        }

        vault.HostFilter = HostFilter.Text ?? string.Empty;
        _ = vault.ConnectCommand.ExecuteAsync(null);
        e.Handled = true;
    }

    /// <summary>The short idle that precedes passing our filter text to the search so a fast typist does not query per keystroke. Tests substitute it.</summary>
    internal Func<TimeSpan, Task> Pause { get; set; } = span => Task.Delay(span);

    private void OnFilterTyped(object? sender, TextChangedEventArgs e)
    {
        var text = HostFilter.Text ?? string.Empty;
        // Every change bumps the counter, so only the most recent keystroke's pass can still match
        // it after the pause.
        var keystroke = ++this.typed;
        // Fire-and-forget: each keystroke starts its own delayed pass, and the counter decides
        // which one survives. Exceptions from the task are not observed here.
        _ = PassTheFilterOnAsync(text, keystroke);
    }

    /// <summary>
    /// After the quiet period the view model gets the filter text, but only if no later
    /// keystroke arrived meanwhile and the text actually differs from its own.
    /// </summary>
    private async Task PassTheFilterOnAsync(string text, int keystroke)
    {
        // ConfigureAwait(true) resumes on the UI thread, which the field read and the view model
        // write below rely on.
        await this.Pause(FilterPause).ConfigureAwait(true);
        // A later keystroke has moved the counter on, so this older text is dropped. With three
        // keys typed within 150 ms, the first two passes return here and only the third reaches
        // the view model.
        if (keystroke != this.typed)
        {
            return;
        }
        var vault = this.Vault;
        // Ordinal comparison skips setting an identical filter, so retyping the same text does not
        // trigger a fresh search.
        if (vault is not null && !string.Equals(vault.HostFilter, text, StringComparison.Ordinal))
        {
            vault.HostFilter = text;
        }
    }

    private void WireTheBand()
    {
        Board.KeyDown += OnGridKey;

        // Notice selection that happened anywhere, e.g. arrow keys moving focus natively
        // in a card list, and carry the focused row into the shared SelectedHost.
        Board.AddHandler(ListBox.SelectionChangedEvent, OnCardSelectionChanged,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // Enter on a focused card: Tunnel, so it happens before a Button in the card
        // (the click button, the connect button) can turn it into a click.
        Board.AddHandler(KeyDownEvent, OnCardEnter, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Rubber band. PointerPressed fires for both mouse buttons on every platform, so
        // the left button is checked here and again on every move. A press on a card, a
        // button, the filter or a scroll bar begins no band.
        Scroll.AddHandler(PointerPressedEvent, OnBandPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        Scroll.PointerMoved += OnBandMoved;
        Scroll.PointerReleased += OnBandReleased;
        Scroll.PointerCaptureLost += OnBandCaptureLost;
    }

    private VaultViewModel? Vault => DataContext as VaultViewModel;

    /// <summary>Which of the page's two columns holds the keyboard: the filter while the board has no entries, the cards once there are cards.</summary>
    internal IInputElement? KeyboardTarget => Vault?.HasHostBoardEntries == true ? Board : HostFilter;

    private void OnHostActivated(object? sender, TappedEventArgs e)
    {
        if (this.Vault is { } vault && RowUnder(e.Source) is not null)
        {
            _ = vault.ConnectCommand.ExecuteAsync(null);
        }
    }

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (this.Vault is not { } vault || RowUnder(e.Source) is not { } row)
        {
            // A request off any row, or with no view model, is swallowed so no menu opens on empty
            // space.
            e.Handled = true;
            return;
        }

        // Right-clicking outside the multi-selection acts on that one row and clears
        // the selection (classic file-manager behavior); inside it, the selection
        // stays. The menu's commands act on the chosen hosts, so that row is chosen.
        if (!row.IsChosen)
        {
            vault.ChooseHostCommand.Execute(row);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (this.Vault is not { } vault
            || !e.GetCurrentPoint(Board).Properties.IsLeftButtonPressed
            || RowUnder(e.Source) is not { } row)
        {
            return;
        }

        var modifiers = e.KeyModifiers;
        var additive = modifiers.HasFlag(KeyModifiers.Control);
        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift+click chooses the run from the anchor (or the selected host) to this row.
            vault.ChooseHostRun(this.anchor ?? vault.SelectedHost, row, !additive);
            Board.Focus(NavigationMethod.Unspecified);
            e.Handled = true;
        }
        else if (additive)
        {
            vault.ExtendHostChoiceCommand.Execute(row);
            this.anchor = row;
            Board.Focus(NavigationMethod.Unspecified);
            e.Handled = true;
        }
        else
        {
            // A plain click resets the anchor so a later Shift+click measures from this row. The
            // event is left unhandled so the list still processes the press.
            this.anchor = row;
            if (vault.IsChoosingHosts)
            {
                vault.ClearHostChoiceCommand.Execute(null);
            }
            vault.SelectedHost = row;
        }
    }

    private void OnGridKey(object? sender, KeyEventArgs e)
    {
        if (this.Vault is not { } vault)
        {
            return;
        }

        // Esc clears the multi-selection; Ctrl+A chooses every shown row.
        if (e.Key == Key.Escape && vault.IsChoosingHosts)
        {
            vault.ClearHostChoiceCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if ((e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
            && ReferenceEquals(e.Source, Board))
        {
            // An inactive keystroke (no card focussed yet) focuses the first card; it
            // does not also take its first move - the next keystroke does.
            e.Handled = EnterTheCards(vault);
            return;
        }

        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control) && vault.HasHostBoardEntries)
        {
            // The order is copied before choosing. The guard above ensures it is non-empty, so
            // every[0] exists.
            var every = vault.HostBoardOrder.ToList();
            vault.ChooseHosts(every, true);
            this.anchor = every[0];
            e.Handled = true;
        }
    }

    /// <summary>Enter on a focused card is the double-click's keyboard twin.</summary>
    private void OnCardEnter(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None
            || this.Vault is not { IsChoosingHosts: false } vault
            || RowUnder(e.Source) is not { } row)
        {
            return;
        }

        vault.SelectedHost = row;
        // The returned task is not awaited; the key is marked handled at once.
        vault.ConnectCommand.ExecuteAsync(null);
        e.Handled = true;
    }

    /// <summary>A card list that holds the keyboard moved its selection: that row becomes the selected host and the anchor.</summary>
    private void OnCardSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (this.Vault is not { } vault
            || e.Source is not ListBox list
            || !list.IsKeyboardFocusWithin
            || list.SelectedItem is not HostRowViewModel row
            || ReferenceEquals(row, vault.SelectedHost))
        {
            return;
        }

        if (vault.IsChoosingHosts)
        {
            vault.ClearHostChoiceCommand.Execute(null);
        }
        this.anchor = row;
        vault.SelectedHost = row;
    }

    /// <summary>
    /// Moves focus from the board itself to a card - the selected host's card if it is
    /// shown, else the first one - so further arrow keys move within the Card view.
    /// Returns whether a card took the focus.
    /// </summary>
    private bool EnterTheCards(VaultViewModel vault)
    {
        // Only effectively visible cards count, so a hidden section cannot take the focus.
        var cards = this.Board.GetVisualDescendants().OfType<ListBoxItem>().Where(card => card.IsEffectivelyVisible).ToList();
        var card = cards.Find(card => ReferenceEquals(card.DataContext, vault.SelectedHost)) ?? cards.FirstOrDefault();
        if (card?.DataContext is not HostRowViewModel row)
        {
            return false;
        }

        vault.SelectedHost = row;
        this.anchor = row;
        return card.Focus(NavigationMethod.Directional);
    }

    private void OnBandPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any earlier band is dropped first, so a press that begins no band still leaves no stale
        // rectangle visible.
        this.EndBand();

        if (this.Vault is null
            || !e.GetCurrentPoint(this.Scroll).Properties.IsLeftButtonPressed
            || TakesThePress(e.Source))
        {
            return;
        }

        this.banding = true;
        this.bandFrom = e.GetPosition(this.Scroll);
        this.bandAdds = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Capture keeps moves and the release coming to the scroll viewer even when the pointer
        // leaves it mid-drag.
        e.Pointer.Capture(this.Scroll);

        // Take the keystrokes from whichever column had them, so Esc and Ctrl+A apply to
        // the rubber-banded set.
        this.Board.Focus(NavigationMethod.Unspecified);
    }

    private void OnBandMoved(object? sender, PointerEventArgs e)
    {
        if (!this.banding || this.Vault is not { } vault)
        {
            return;
        }

        // The button can be released outside the window without a release reaching us. A move with
        // no left button ends the band.
        if (!e.GetCurrentPoint(this.Scroll).Properties.IsLeftButtonPressed)
        {
            this.EndBand();
            return;
        }

        var current = e.GetPosition(this.Scroll);
        // The rectangle is normalized so any drag direction works. From (100,80) to (40,120) gives
        // x 40, y 80, width 60, height 40.
        var box = new Rect(
            Math.Min(this.bandFrom.X, current.X),
            Math.Min(this.bandFrom.Y, current.Y),
            Math.Abs(current.X - this.bandFrom.X),
            Math.Abs(current.Y - this.bandFrom.Y));

        // Below the threshold the gesture stays a click: the band stays hidden and the
        // choice is not touched (plain release clears it).
        if (box.Width < DragThreshold && box.Height < DragThreshold)
        {
            return;
        }

        this.Band.Margin = new Thickness(box.X, box.Y, 0, 0);
        this.Band.Width = box.Width;
        this.Band.Height = box.Height;
        this.Band.IsVisible = true;

        // Each move recomputes the whole set from the current rectangle, so shrinking the band
        // drops cards again. Without Ctrl the set replaces the choice; with Ctrl it adds.
        vault.ChooseHosts(CardsIn(box), !this.bandAdds);
    }

    private void OnBandReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!this.banding)
        {
            return;
        }

        // Visibility records whether the drag ever passed the threshold. It has to be read before
        // EndBand hides it.
        var dragged = this.Band.IsVisible;
        this.EndBand();
        e.Pointer.Capture(null);

        if (!dragged && this.Vault is { IsChoosingHosts: true } vault)
        {
            // A plain click on empty space is "clear the selection".
            vault.ClearHostChoiceCommand.Execute(null);
        }
    }

    /// <summary>
    /// Capture can be taken away, for example by a window change, and then no release arrives, so
    /// the band ends here.
    /// </summary>
    private void OnBandCaptureLost(object? sender, PointerCaptureLostEventArgs e) => this.EndBand();

    private void EndBand()
    {
        this.banding = false;
        this.Band.IsVisible = false;
    }

    /// <summary>The hosts whose realized Card-view cards intersect the band, in viewport space.</summary>
    private List<HostRowViewModel> CardsIn(Rect box)
    {
        var hit = new List<HostRowViewModel>();
        foreach (var card in this.AllCardContainers())
        {
            if (card.DataContext is HostRowViewModel row
                && card.TranslatePoint(new Point(), this.Scroll) is { } at
                && box.Intersects(new Rect(at, card.Bounds.Size)))
            {
                hit.Add(row);
            }
        }
        return hit;
    }

    /// <summary>
    /// Only card lists carrying the sectioncards class count. Any other ListBox under this control
    /// is ignored.
    /// </summary>
    private List<ListBoxItem> AllCardContainers() =>
        this.GetVisualDescendants()
            .OfType<ListBox>()
            .Where(list => list.Classes.Contains("sectioncards"))
            .SelectMany(list => list.GetRealizedContainers())
            .OfType<ListBoxItem>()
            .ToList();

    /// <summary>
    /// Presses on cards, scroll bars, buttons, combo boxes or text boxes belong to those controls
    /// and must not start a band.
    /// </summary>
    private static bool TakesThePress(object? source) =>
        source is Visual visual
        && visual.GetSelfAndVisualAncestors().Any(element =>
            element is ListBoxItem or Avalonia.Controls.Primitives.ScrollBar or Button or ComboBox or TextBox);

    private static HostRowViewModel? RowUnder(object? source) =>
        Container(source)?.DataContext as HostRowViewModel;

    private static ListBoxItem? Container(object? source) =>
        source is Visual visual ? visual.FindAncestorOfType<ListBoxItem>(includeSelf: true) : null;
}
