using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Api;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Shell.ViewModels;

internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
#if HOST_NOTE_VERSION
    // Another version's SaveHostAsync: HostNote and WireVaultCodec exist nowhere, so it stays out of the build;
    // the host editor saves through SaveHostAsyncInternal (VaultViewModel.MovesAndSaves.cs).
    private async Task SaveHostAsync(CancellationToken cancellationToken)
    {
        // Validation happens before RunAsync, so an invalid host only sets Status and never starts
        // a save or a sync.
        var key = BuildKey();
        if (!key.TryValidate(out var checkMessage))
        {
            Status = checkMessage!;
            return;
        }

        await RunAsync("Saving…", async () =>
        {
            HostNote changed;
            if (currentNote is null)
            {
                changed = new HostNote { Id = key.Id, Host = key.Host, Port = key.Port, Username = key.Username, Policy = key.Policy };
            }
            else
            {
                // An edit merges over the remote copy, and over the outbox copy only while local
                // changes are still ahead of the remote.
                changed = WireVaultCodec.MergeHostNote(
                    new HostNote { Id = key.Id, Host = key.Host, Port = key.Port, Username = key.Username, Policy = key.Policy },
                    remoteNote(key.Id),
                    aheadOfRemote ? outboxNoteAt(key.Id) : null);
            }

            ApplyNotes([changed]);
            // Cleared only after ApplyNotes returns, so a failed save leaves the form open and
            // dirty.
            addingHost = false;
            detail = null;
            draft.IsDirty = false;
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }
#endif

    private async Task SaveObjectStoreAsync(CancellationToken cancellationToken)
    {
        var store = BuildObjectStore();
        if (!store.TryValidate(out var message))
        {
            Status = message!;
            return;
        }

        await RunAsync("Saving…", () => ApplyObjectStoreAsync(store, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Validates the snippet, writes it to the vault and then syncs; false when it did not validate.</summary>
    private async Task<bool> SaveSnippetAsync(Guid? entityId, Guid vaultId, SnippetSecret snippet, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        if (!snippet.TryValidate(out var message))
        {
            Status = message!;
            return false;
        }

        await RunAsync("Saving…", () => StoreSnippetAsync(entityId, vaultId, snippet, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
        return true;
    }

    private async Task SaveTagAsync(CancellationToken cancellationToken)
    {
        var tag = new TagSecret { Label = TagEditorLabel.Trim() };
        if (!tag.TryValidate(out var message))
        {
            Status = message!;
            return;
        }

        // Captured before the await so the rename target stays fixed even if the editor moves to
        // another tag meanwhile.
        var renaming = editingTagId;
        await RunAsync("Saving…", () => StoreTagAsync(tag, renaming, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Waits for the next sync tick or a change notice from the server, whichever comes first. A notice is
    /// debounced and any notices queued behind it are drained, so a burst of changes costs one sync.
    /// </summary>
    private async Task<bool> WaitForAutoSyncAsync(AutoSyncWaits waits, PeriodicTimer timer, CancellationToken cancellationToken)
    {
        var events = vaultServerFactory()?.Events;
        // A new or lost session drops the pending notice read, since it belongs to the old event
        // channel.
        if (events != waits.Watching)
        {
            waits.Watching = events;
            waits.Notice = null;
        }

        // Pending waits are kept across calls, so a tick or read still running from the previous
        // call is reused rather than started twice.
        waits.Tick ??= timer.WaitForNextTickAsync(cancellationToken).AsTask();
        waits.Notice ??= events?.ReadAsync(cancellationToken).AsTask();
        // Without a live session only the timer can wake the loop.
        if (waits.Notice is null)
        {
            var tick = waits.Tick;
            waits.Tick = null;
            return await tick.ConfigureAwait(true);
        }

        var first = await Task.WhenAny(waits.Tick, waits.Notice).ConfigureAwait(true);
        if (first == waits.Tick)
        {
            var tick = waits.Tick;
            waits.Tick = null;
            return await tick.ConfigureAwait(true);
        }

        // Awaited so a failed or cancelled read throws here instead of being taken as a notice.
        await waits.Notice.ConfigureAwait(true);
        waits.Notice = null;
        await Task.Delay(NoticeDebounce, cancellationToken).ConfigureAwait(true);
        // Notices that arrived during the debounce are discarded; the single sync that follows
        // covers them.
        while (events!.TryRead(out _))
        {
        }

        return true;
    }
}
