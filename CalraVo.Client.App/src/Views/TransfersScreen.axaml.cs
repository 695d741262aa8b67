using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The file-transfer workspace: a local file panel and a remote file panel side by side.
/// A double-click opens an entry, and dragging between the panels queues a transfer.
/// </summary>
internal sealed partial class TransfersScreen : UserControl
{
    /// <summary>In-process cross-component drag formats.</summary>
    private static readonly DataFormat<RemoteDragPayload> RemoteEntries =
        DataFormat.CreateInProcessFormat<RemoteDragPayload>("calravo/remote-entries");

    /// <summary>How far the pointer must travel with the button down, in device-independent pixels, before a press becomes a drag.</summary>
    private const double DragThreshold = 4;

    /// <summary>
    /// The press that may still turn into a drag, or <see langword="null"/> once it has
    /// gone by, been released, or moved far enough to start one.
    /// </summary>
    private PointerPressedEventArgs? pressed;

    /// <summary>
    /// Position of the recorded press, relative to this control. Only meaningful while pressed is
    /// non-null.
    /// </summary>
    private Point pressedAt;

    public TransfersScreen()
    {
        InitializeComponent();

        LocalList.DoubleTapped += OnLocalActivated;
        RemoteList.DoubleTapped += OnRemoteActivated;

        // The queue lists the fuller rows (status, Stop, Retry, Dismiss) in a scroller; the remote crumbs and
        // quick paths go to their folders.
        QueueList.Template = CreateListScrollerTemplate();
        QueueList.ItemsPanel = CreateListPanelTemplate();
        QueueList.ItemTemplate = TransferRowTemplate;
        RemoteCrumbList.ItemsPanel = BreadcrumbPanelTemplate;
        RemoteCrumbList.ItemTemplate = BreadcrumbTemplate;
        RemoteQuickPathList.ItemsPanel = QuickPathsPanelTemplate;
        RemoteQuickPathList.ItemTemplate = QuickPathTemplate;
        foreach (TextBox box in new[] { LocalPathInput, RemotePathInput })
        {
            box.PropertyChanged += (_, e) =>
            {
                if (e.Property == IsVisibleProperty && box.IsVisible)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); });
            };
        }

        LocalPane.AddHandler(DragDrop.DragOverEvent, OnLocalDragOver);
        LocalPane.AddHandler(DragDrop.DragLeaveEvent, OnLocalDragLeave);
        LocalPane.AddHandler(DragDrop.DropEvent, OnLocalDrop);

        RemotePane.AddHandler(DragDrop.DragOverEvent, OnRemoteDragOver);
        RemotePane.AddHandler(DragDrop.DragLeaveEvent, OnRemoteDragLeave);
        RemotePane.AddHandler(DragDrop.DropEvent, OnRemoteDrop);

        // Tunnel routing lets these handlers see pointer events before the list's own item
        // handling, which may mark them handled.
        foreach (Control list in new Control[] { LocalList, RemoteList })
        {
            list.AddHandler(
                InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
            list.AddHandler(
                InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel);
            list.AddHandler(
                InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// Null until a TransfersViewModel is set as DataContext. Every handler checks for null before
    /// using it.
    /// </summary>
    private TransfersViewModel? Transfers => DataContext as TransfersViewModel;

    // ---- Row check boxes. ------------------------------------------------------------
    private void OnRemoteRowChecked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Transfers?.RemoteChecksChanged();

    // ---- Double-click navigation. ----------------------------------------------------
    private void OnLocalActivated(object? sender, TappedEventArgs e) =>
        Transfers?.OpenLocalCommand.Execute(null);

    private void OnRemoteActivated(object? sender, TappedEventArgs e) =>
        Transfers?.OpenRemoteCommand.ExecuteAsync(null);

    // ---- Pointer-driven drags. -------------------------------------------------------

    /// <summary>
    /// Remembers a left-button press in a pane so a later move can turn it into a drag.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a fresh left-button press is recorded. Right or middle presses leave any earlier
        // state unchanged.
        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }

        pressed = e;
        pressedAt = e.GetPosition(this);
    }

    /// <summary>Forgets the press, so a completed click or drag is not started a second time.</summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e) => pressed = null;

    /// <summary>
    /// Once the pointer has travelled clear of where the button went down, starts the
    /// drag the press was for — from whichever pane the press was inside.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (pressed is not { } origin
            || Transfers is not { } transfers)
        {
            return;
        }

        // The button was released somewhere the release handler never saw, for example outside the
        // list. Drop the stale press so that moving with no button held can't start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            pressed = null;
            return;
        }

        Point offset = e.GetPosition(this) - pressedAt;
        // The drag starts once either axis reaches DragThreshold. A move of (3, 3.9) stays a
        // click, while (0, 4) starts a drag.
        if (Math.Abs(offset.X) < DragThreshold && Math.Abs(offset.Y) < DragThreshold)
        {
            return;
        }

        // Clear the press before starting the drag, so later move events during this gesture can't
        // start a second drag from the same press.
        pressed = null;
        if (sender == RemoteList)
        {
            StartRemoteDrag(origin, transfers);
        }
        else
        {
            // Fire-and-forget, because the handler can't await. The drag then runs on the UI
            // thread, and the awaits inside use ConfigureAwait(true) to stay there.
            _ = StartLocalDragAsync(origin, transfers);
        }
    }

    /// <summary>
    /// Starts a remote drag carrying the selected row under <see cref="RemoteEntries"/>,
    /// which means "download it onto your machine".
    /// </summary>
    private static void StartRemoteDrag(PointerPressedEventArgs origin, TransfersViewModel transfers)
    {
        // Only the single selected row is carried, even though the payload takes a list.
        if (transfers.SelectedRemoteEntry is not { } entry)
        {
            return;
        }

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(RemoteEntries, new RemoteDragPayload([entry])));

        _ = DragDrop.DoDragDropAsync(origin, data, DragDropEffects.Copy)
            .ContinueWith(task => ((IDisposable)data).Dispose(), TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Starts a local drag of the selected file as a <em>file</em> item.
    /// </summary>
    private async Task StartLocalDragAsync(PointerPressedEventArgs origin, TransfersViewModel transfers)
    {
        // Only files are dragged out. A selected directory, or no selection, starts nothing.
        if (transfers.SelectedLocalEntry is not { IsFile: true } entry
            || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        // This returns null when the path can't be resolved to a storage file, for example if it
        // was deleted after it was listed. In that case no drag starts.
        IStorageFile? file = await topLevel.StorageProvider.TryGetFileFromPathAsync(entry.FullPath).ConfigureAwait(true);
        if (file is null)
        {
            return;
        }

        using var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.CreateFile(file));

        await DragDrop.DoDragDropAsync(origin, transfer, DragDropEffects.Copy).ConfigureAwait(true);
    }

    // ---- Local pane as a drop target: drag a remote entry down to download it. -------
    private void OnLocalDragOver(object? sender, DragEventArgs e)
    {
        // The local pane accepts only the in-process remote format. Desktop files dropped here are
        // refused.
        bool fromRemote = e.DataTransfer.Contains(RemoteEntries);

        e.DragEffects = fromRemote ? DragDropEffects.Copy : DragDropEffects.None;
        if (Transfers is { } transfers)
        {
            transfers.IsLocalDropTarget = fromRemote;
        }

        // Mark the event handled on every path so a parent doesn't override the effect chosen
        // here.
        e.Handled = true;
    }

    private void OnLocalDragLeave(object? sender, DragEventArgs e)
    {
        if (Transfers is { } transfers)
        {
            transfers.IsLocalDropTarget = false;
        }
    }

    private void OnLocalDrop(object? sender, DragEventArgs e)
    {
        if (Transfers is not { } transfers)
        {
            return;
        }

        // Clear the highlight before reading the payload. A drop may arrive without a DragLeave,
        // so the highlight would otherwise stick.
        transfers.IsLocalDropTarget = false;
        e.Handled = true;

        if (e.DataTransfer.TryGetValue(RemoteEntries) is { } payload)
        {
            transfers.QueueDownloads(payload.Rows);
        }
    }

    // ---- Remote pane as a drop target: drag files in from the desktop to upload. -----
    private void OnRemoteDragOver(object? sender, DragEventArgs e)
    {
        bool hasFiles = e.DataTransfer.Contains(DataFormat.File);
        // With no view model this counts as not connected, so file drags are refused.
        bool accepted = Transfers is { IsConnected: true };

        // Dropping is allowed only when both hold. With files but no connection, the pane shows
        // the refused state instead of the target state.
        e.DragEffects = hasFiles && accepted ? DragDropEffects.Copy : DragDropEffects.None;
        if (Transfers is { } transfers)
        {
            transfers.IsRemoteDropTarget = hasFiles && accepted;

            // File data here but no connection to upload it to.
            transfers.IsRemoteDropRefused = hasFiles && !accepted;
        }

        e.Handled = true;
    }

    private void OnRemoteDragLeave(object? sender, DragEventArgs e) => ClearRemoteHighlight();

    private void OnRemoteDrop(object? sender, DragEventArgs e)
    {
        if (Transfers is not { } transfers)
        {
            return;
        }

        ClearRemoteHighlight();
        e.Handled = true;

        // Null when the drop carries no file items. The handler still counts as handled and
        // nothing is queued.
        IStorageItem[]? files = e.DataTransfer.TryGetFiles();
        if (files is null)
        {
            return;
        }

        // Items with no local path are dropped silently. The list may end up empty and is passed
        // on anyway.
        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        transfers.QueueUploads(paths);
    }

    private void ClearRemoteHighlight()
    {
        if (Transfers is { } transfers)
        {
            transfers.IsRemoteDropTarget = false;
            transfers.IsRemoteDropRefused = false;
        }
    }
}
