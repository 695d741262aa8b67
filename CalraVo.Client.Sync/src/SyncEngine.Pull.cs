using CalraVo.Client.Api;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

// The pull half: pages through the server's changes from the stored cursor, mirroring or
// reconciling each page, carrying the backfill sweep, and saving the state after every page.
public sealed partial class SyncEngine
{
    private async Task PullAsync(Guid vaultId, SyncReportBuilder report, CancellationToken cancellationToken)
    {
        StoredSyncState state = await ReadStateAsync(vaultId, report, cancellationToken).ConfigureAwait(false);
        for (int page = 0; page < options.MaxPullPages; page++)
        {
            SyncPullResponse response;
            try
            {
                response = await api.SyncPullAsync(vaultId, new SyncPullRequest(state.Cursor, options.PullPageSize, ItemKinds.SyncedTypes), cancellationToken).ConfigureAwait(false);
            }
            catch (CalraVoApiException exception) when (WasTheCursorRefused(exception, state.Cursor))
            {
                state = await StartOverAsync(state, report, cancellationToken).ConfigureAwait(false);
                // The continue still uses up one of the MaxPullPages iterations. After the restart
                // the cursor is null, so a second refusal is not caught and leaves this method.
                continue;
            }

            CountPulled(response.Changes, report);
            await ApplyPageAsync(vaultId, response.Changes, report, cancellationToken).ConfigureAwait(false);
            state = await CarrySweepAsync(vaultId, state, response, report, cancellationToken).ConfigureAwait(false);
            state = Record(vaultId, state, response, report);
            // Cursor and sweep progress are saved together after every page, so a pass that is cut
            // short resumes from the last saved page.
            await syncState.SaveAsync(state, cancellationToken).ConfigureAwait(false);
            if (!response.HasMore)
            {
                break;
            }
        }
    }
}
