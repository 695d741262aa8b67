using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;

namespace CalraVo.Client.App.Views;

/// <summary>
/// A wrap panel: items flow left to right, as many to a row as fit. Only the rows in
/// or near the viewport are measured and arranged, and each row is as tall as its own
/// tallest item. Containers that leave that range are recycled, pooled by the key
/// the item container generator hands out for them.
/// </summary>
internal sealed class VirtualizingWrapPanel : VirtualizingPanel
{
    /// <summary>
    /// Extra height realised above and below the viewport, so cards are ready a little before they
    /// scroll in.
    /// </summary>
    const double Overscan = 240;
    /// <summary>
    /// Row height assumed for rows not yet measured when the first item's height is zero.
    /// </summary>
    const double FallbackRowHeight = 124;

    Rect viewport;
    bool viewportKnown;
    Size itemSize;                                // the first item's size, one cell
    int? pinned;                                  // set by ScrollIntoView, kept realised until in view

    readonly Dictionary<int, Control> realized = [];
    readonly Dictionary<object, Stack<Control>> recycled = [];
    readonly Dictionary<Control, object> poolOf = [];
    readonly Dictionary<int, double> rowHeights = [];
    int columns = 1;

    /// <summary>Re-measure whenever the effective viewport changes.</summary>
    public VirtualizingWrapPanel()
        => EffectiveViewportChanged += (_, e) =>
        {
            // Avalonia can repeat the same viewport; skipping it avoids a measure pass that would
            // change nothing.
            if (viewportKnown && e.EffectiveViewport == viewport)
                return;
            viewport = e.EffectiveViewport;
            viewportKnown = true;
            InvalidateMeasure();
        };

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = Items;
        if (items.Count == 0)
        {
            RecycleAllExcept(_ => false);
            return new();
        }

        // Only the first item sets the cell size, and it is kept until it resets to default; every
        // column is that wide.
        if (itemSize == default)
        {
            var first = RealizedOrNew(0);
            first.Measure(Size.Infinity);
            itemSize = first.DesiredSize;
        }

        // With unbounded width everything fits on one row, for example 10 items of width 200 give
        // 2000.
        var width = double.IsInfinity(availableSize.Width)
            ? itemSize.Width * items.Count
            : availableSize.Width;
        // A zero-width item is treated as 1 wide, so the division never yields infinity; at least
        // one column always remains.
        var columns = Math.Max(1, (int)Math.Floor(width / Math.Max(1, itemSize.Width)));
        // Row heights belong to a column count; after a reflow the old rows hold other items.
        if (columns != this.columns)
        {
            this.columns = columns;
            rowHeights.Clear();
        }

        var tops = RowTops(items.Count);
        var (firstIndex, lastIndex) = VisibleRange(tops, items.Count);
        // Index 0 is realised above to size the cell and is recycled here if it is out of range.
        RecycleAllExcept(index => index >= firstIndex && index <= lastIndex
            || index == pinned
               // A focused card is kept out of the pool regardless of scroll.
               || realized[index].IsKeyboardFocusWithin);

        for (var index = firstIndex; index <= lastIndex; index++)
        {
            var container = RealizedOrNew(index);
            // Width is fixed to one cell and height is left free, so each card reports its own
            // height.
            container.Measure(new(itemSize.Width, double.PositiveInfinity));
            var row = index / this.columns;
            // A row is as tall as its tallest measured card, and it only grows until rowHeights is
            // cleared.
            rowHeights[row] = Math.Max(rowHeights.GetValueOrDefault(row), container.DesiredSize.Height);
        }

        // Once the pinned item falls inside the visible range, the range keeps it alive and the
        // pin is dropped.
        if (pinned is { } pin && pin >= firstIndex && pin <= lastIndex)
            pinned = null;
        // Recomputed because the loop above may have changed row heights.
        tops = RowTops(items.Count);
        // Width is capped at whole columns. Height sums every row, using the fallback for rows
        // never measured.
        return new(Math.Min(width, this.columns * itemSize.Width), tops[^1]);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var tops = RowTops(Items.Count);
        foreach (var (index, container) in realized)
            container.Arrange(ItemRect(index, tops));
        return finalSize;
    }

    protected override void OnItemsChanged(
        IReadOnlyList<object?> items,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(items, e);
        // The realised children at touched indices no longer hold the right items —
        // recycle them all and let Measure rebuild the window against the new list.
        RecycleAllExcept(_ => false);
        rowHeights.Clear();
        pinned = null;
        InvalidateMeasure();
    }

    protected override Control? ScrollIntoView(int index)
    {
        if (index < 0 || index >= Items.Count)
            return null;

        // The rows before the target use measured or fallback heights, so its position is an
        // estimate until they are measured.
        var container = RealizedOrNew(index);
        // Knows where the target goes without visiting every item before it.
        container.Measure(new(itemSize.Width, double.PositiveInfinity));
        container.Arrange(ItemRect(index, RowTops(Items.Count)));
        // Pinned so the next measure does not recycle it before BringIntoView scrolls it into
        // range.
        pinned = index;
        container.BringIntoView();
        return container;
    }

    protected override Control? ContainerFromIndex(int index) => realized.GetValueOrDefault(index);

    protected override int IndexFromContainer(Control container)
    {
        // Linear in the number of realised containers, which the visible window keeps small.
        foreach (var (index, control) in realized)
            if (ReferenceEquals(control, container))
                return index;
        return -1;
    }

    protected override IEnumerable<Control> GetRealizedContainers() => realized.Values;

    /// <summary>
    /// Arrow keys, and anything else focus manager asks for: wrap panel arithmetic
    /// against a virtualised tree, so focus reaches cards this panel has recycled as
    /// well as ones still on screen.
    /// </summary>
    protected override IInputElement? GetControl(
        NavigationDirection direction, IInputElement? from, bool wrap)
    {
        var count = Items.Count;
        if (count == 0)
            return null;

        var index = from is Control fromControl ? IndexFromContainer(fromControl) : -1;
        var target = direction switch
        {
            NavigationDirection.First => 0,
            NavigationDirection.Last => count - 1,
            NavigationDirection.Previous or NavigationDirection.Left => index - 1,
            NavigationDirection.Next or NavigationDirection.Right => index + 1,
            NavigationDirection.Up => index - columns,
            NavigationDirection.Down => index + columns,
            _ => -1,
        };
        // With no current item, any relative move starts at the first item.
        if (index < 0 && direction is not (
            NavigationDirection.First or NavigationDirection.Last))
            target = 0;
        if (target < 0 || target >= count)
        {
            if (!wrap)
                return null;
            // Double modulo keeps a negative target positive, for example -1 with 10 items gives
            // 9, and 12 gives 2.
            target = (target % count + count) % count;
        }
        return ScrollIntoView(target);
    }

    // --- rows and the visible window ----------------------------------------

    double[] RowTops(int count)
    {
        // Ceiling division, for example 7 items in 3 columns make 3 rows; tops has one extra entry
        // holding the total height.
        var rows = (count + columns - 1) / columns;
        var tops = new double[rows + 1];
        var fallback = itemSize.Height > 0 ? itemSize.Height : FallbackRowHeight;
        for (var row = 0; row < rows; row++)
            tops[row + 1] = tops[row] + rowHeights.GetValueOrDefault(row, fallback);
        return tops;
    }

    // Before the first effective-viewport notification, realise a screenful anyway.
    (int First, int Last) VisibleRange(double[] tops, int count)
    {
        // Without a viewport it assumes a 1200-high view from the top.
        var top = viewportKnown ? viewport.Top - Overscan : 0;
        var bottom = viewportKnown ? viewport.Bottom + Overscan : 1200;
        var rows = tops.Length - 1;
        var firstRow = -1;
        var lastRow = -1;
        // A row counts if any part of it overlaps the widened viewport.
        for (var row = 0; row < rows; row++)
            if (tops[row + 1] >= top && tops[row] <= bottom)
            {
                firstRow = firstRow < 0 ? row : firstRow;
                lastRow = row;
            }

        return firstRow < 0
            ? (0, -1)   // no row in view: nothing to realise
            : (firstRow * columns, Math.Min(count - 1, (lastRow + 1) * columns - 1));
    }

    Rect ItemRect(int index, double[] tops)
    {
        var row = index / columns;
        var column = index % columns;
        // An index beyond the last row falls back to the cell height and the total height as its
        // top.
        var height = row + 1 < tops.Length ? tops[row + 1] - tops[row] : itemSize.Height;
        return new(column * itemSize.Width, tops[Math.Min(row, tops.Length - 1)],
            itemSize.Width, height);
    }

    // --- container lifecycle ------------------------------------------------

    Control RealizedOrNew(int index)
    {
        if (realized.TryGetValue(index, out var existing))
            return existing;

        var generator = ItemContainerGenerator;
        var item = Items[index];
        Control container;

        if (generator.NeedsContainer(item, index, out var key))
        {
            // A null key pools with every other null-keyed container under typeof(object).
            var pool = key ?? typeof(object);
            if (recycled.TryGetValue(pool, out var stack) && stack.TryPop(out var reused))
            {
                container = reused;
                // Pooled containers stay as children but hidden, so reuse only makes them visible
                // again.
                container.IsVisible = true;
            }
            else
            {
                container = generator.CreateContainer(item, index, key);
                // Only generator-made containers are recorded here; RecycleAllExcept uses this to
                // decide pool or remove.
                poolOf[container] = pool;
                AddInternalChild(container);
            }
            generator.PrepareItemContainer(container, item, index);
            realized[index] = container;
            generator.ItemContainerPrepared(container, item, index);
        }
        else
        {
            // The item is itself the control and is never pooled.
            container = (Control)item!;       // plain Control items own their own lifetime
            AddInternalChild(container);
            realized[index] = container;
        }
        return container;
    }

    void RecycleAllExcept(Func<int, bool> keep)
    {
        // Copied with ToList because the dictionary is modified inside the loop.
        foreach (var index in realized.Keys.ToList())
        {
            if (keep(index))
                continue;
            var container = realized[index];
            realized.Remove(index);
            if (poolOf.TryGetValue(container, out var pool))
            {
                ItemContainerGenerator.ClearItemContainer(container);
                container.IsVisible = false;
                if (!recycled.TryGetValue(pool, out var stack))
                    recycled[pool] = stack = [];
                stack.Push(container);
            }
            else
            {
                // Item-as-control children are removed from the tree rather than pooled.
                RemoveInternalChild(container);
            }
        }
    }
}
