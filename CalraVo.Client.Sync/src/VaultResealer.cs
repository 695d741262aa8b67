using CalraVo.Client.Api;
using CalraVo.Client.Storage;
using CalraVo.Crypto;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
/// Re-wraps every stored item still sealed under a key generation older than the vault's
/// current one, and uploads the result, so the previous generation's key can be dropped.
/// </summary>
/// <remarks>
/// Re-sealing is purely local until the upload: the plaintext is recovered with the key of the
/// generation the item was sealed under and resealed under the current one. Items that cannot
/// be opened here are counted as unreadable and left untouched; items with an unsent local
/// operation are deferred.
/// </remarks>
public sealed class VaultResealer
{
    private readonly ISyncApi api;
    private readonly ItemStore items;
    private readonly OutboxStore outbox;
    private readonly VaultKeyring keyring;
    private readonly TimeProvider clock;
    private readonly SyncOptions options;

    public VaultResealer(
        ISyncApi api,
        ItemStore items,
        OutboxStore outbox,
        VaultKeyring keyring,
        TimeProvider clock,
        SyncOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(outbox);
        ArgumentNullException.ThrowIfNull(keyring);
        ArgumentNullException.ThrowIfNull(clock);
        this.api = api;
        this.items = items;
        this.outbox = outbox;
        this.keyring = keyring;
        this.clock = clock;
        this.options = options ?? SyncOptions.Default;
    }

    /// <summary>
    /// Returns a report of resealed, deferred, unreadable and contested counts for items sealed
    /// under an older generation than the keyring's current one.
    /// </summary>
    public async Task<ResealReport> ResealAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        // With no key held for the vault there is nothing to reseal under, so an all-zero report
        // with generation 0 comes back.
        if (!keyring.TryGet(vaultId, out _, out var generation))
        {
            return new ResealReport(vaultId, 0u, 0, 0, 0, 0);
        }

        // The outbox is read once up front, so operations queued while this runs are not seen as
        // deferrals.
        var queued = await QueuedAsync(vaultId, cancellationToken).ConfigureAwait(false);
        var tally = new Tally();
        // Batches are flushed as soon as they reach MaxOperationsPerPush, so no single push
        // carries more than that many operations.
        var batch = new List<Pending>(options.MaxOperationsPerPush);
        foreach (var kind in ItemKinds.SyncedTypes)
        {
            var all = await items.ListAsync(vaultId, kind, includeDeleted: false, cancellationToken).ConfigureAwait(false);
            // Items without a payload never match, which is what keeps the null-forgiving Payload
            // access in Move sound.
            foreach (var item in all.Where(item => Behind(item, generation)))
            {
                // An unsent local operation on the item goes first.
                if (queued.Contains((kind, item.EntityId)))
                {
                    tally.Deferred++;
                    continue;
                }

                var pending = Move(vaultId, item);
                if (pending is null)
                {
                    // Cannot be opened with the keys held here — left as it is.
                    tally.Unreadable++;
                    continue;
                }

                batch.Add(pending);
                if (batch.Count == options.MaxOperationsPerPush)
                {
                    // SendAsync clears the batch after pushing, which keeps the same list reusable
                    // for the next items.
                    await SendAsync(vaultId, batch, tally, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Flushes the remainder; an empty batch makes no request.
        await SendAsync(vaultId, batch, tally, cancellationToken).ConfigureAwait(false);
        return new ResealReport(vaultId, generation, tally.Resealed, tally.Deferred, tally.Unreadable, tally.Contested);
    }

    private static bool Behind(StoredItem item, uint generation)
        => item.Payload is not null && item.Payload.KeyGeneration < generation;

    /// <summary>The same bytes resealed under <paramref name="vaultId"/>'s current key as an update at the next version, or <see langword="null"/> when the item cannot be opened here.</summary>
    private Pending? Move(Guid vaultId, StoredItem item)
    {
        // The reseal is bound to the next version, so the envelope only opens once the server
        // accepts the update at that version.
        var nextVersion = SyncVersions.NextVersion(item.Version);
        var payload = PayloadReseal.TryReseal(keyring, vaultId, item.EntityType, item.EntityId, item.Payload!,
            openAtVersion: item.Version, sealAtVersion: nextVersion);
        return payload is null ? null : new Pending(item, payload, nextVersion);
    }

    private async Task SendAsync(Guid vaultId, List<Pending> batch, Tally tally, CancellationToken cancellationToken)
    {
        if (batch.Count == 0)
        {
            return;
        }

        var outcome = await PushAsync(vaultId, batch, cancellationToken).ConfigureAwait(false);
        tally.Resealed += outcome.Applied;
        tally.Contested += outcome.Contested;
        batch.Clear();
    }

    private async Task<PushOutcome> PushAsync(Guid vaultId, List<Pending> batch, CancellationToken cancellationToken)
    {
        var response = await api.SyncPushAsync(
            vaultId,
            new SyncPushRequest(batch.Select(pending => new SyncPushOperation(
                pending.OperationId,
                pending.Item.EntityType,
                pending.Item.EntityId,
                SyncOperation.Upsert,
                pending.Item.Version,
                pending.Payload,
                pending.Item.Fields)).ToList()),
            cancellationToken).ConfigureAwait(false);

        var applied = 0;
        var contested = 0;
        foreach (var result in response.Results)
        {
            // Results with an unknown operation id are skipped; they count neither as resealed nor
            // as contested.
            var pending = batch.Find(pending => pending.OperationId == result.OperationId);
            if (pending is null)
            {
                continue;
            }

            // Duplicate counts as applied, so a repeated push of the same operation still adopts
            // the new envelope.
            if (result.Status is not (SyncOperationStatus.Applied or SyncOperationStatus.Duplicate))
            {
                // Contested or rejected — counted; the item keeps its current generation.
                contested++;
                continue;
            }

            // Adopt the accepted version: same plaintext, new envelope — `UpdatedAt` marks
            // when the acceptance was observed.
            var adopted = pending.Item with
            {
                Version = result.Version ?? pending.Version,
                ChangeSequence = result.ChangeSequence ?? pending.Item.ChangeSequence,
                Payload = pending.Payload,
                UpdatedAt = clock.GetUtcNow(),
            };
            await items.SaveAsync(adopted, cancellationToken).ConfigureAwait(false);
            applied++;
        }

        return new PushOutcome(applied, contested);
    }

    /// <summary>Entities the device has an unsent operation for — deferred, per the class notes.</summary>
    private async Task<HashSet<(SyncEntityType Kind, Guid EntityId)>> QueuedAsync(Guid vaultId, CancellationToken cancellationToken)
    {
        var pending = await outbox.ListAllAsync(vaultId, cancellationToken).ConfigureAwait(false);
        return pending.Select(operation => (operation.EntityType, operation.EntityId)).ToHashSet();
    }

    /// <summary>
    /// Mutable counters shared by the loop and every SendAsync call within a single ResealAsync
    /// run.
    /// </summary>
    private sealed class Tally
    {
        internal int Resealed { get; set; }

        internal int Deferred { get; set; }

        internal int Unreadable { get; set; }

        internal int Contested { get; set; }
    }

    private sealed record Pending(StoredItem Item, EncryptedPayload Payload, int Version)
    {
        /// <summary>Created once per pending update and matched against the push results.</summary>
        internal Guid OperationId { get; } = Guid.CreateVersion7();
    }

    private readonly record struct PushOutcome(int Applied, int Contested);
}
