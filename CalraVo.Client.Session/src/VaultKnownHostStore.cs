using System;
using System.Collections.Generic;
using System.Linq;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;
using CalraVo.Client.Sync;
using System.Threading;
using System.Threading.Tasks;

namespace CalraVo.Client.Session;

// Host key pins kept in the vault, so every device views the same pins.
//
// The whole store is vault-scoped: Open binds a vault, Close unbinds it. While unbound, lookups come
// back empty, RefreshAsync does nothing, and TrustAsync and ForgetAsync throw.
public sealed class VaultKnownHostStore : IKnownHostStore
{
    // One gate around all state. It is never held across an await, so FindAsync lookups never wait
    // behind vault I/O.
    private readonly Lock gate = new Lock();

    private Dictionary<string, PinnedHostKey> pins = new(KnownHostIdentity.Comparer);

    private Binding? binding;
    private int generation;

    public bool IsOpen
    {
        get { lock (gate) return binding != null; }
    }

    // Binds the session's vault and loads its pins.
    public async Task OpenAsync(VaultSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var bound = new Binding(session.KnownHosts, session.ActiveVaultId);
        int stamp;
        // Clearing the pins here means lookups come back empty until the read lands, so the
        // previous vault's pins never answer for this one. The new generation stamp makes any
        // older in-flight read drop its result.
        lock (gate) { binding = bound; pins = new(KnownHostIdentity.Comparer); stamp = ++generation; }
        var read = await ReadAsync(bound, cancellationToken).ConfigureAwait(false);
        // The read is dropped if Close, another Open or a change ran during it, since each of
        // these moves the generation.
        Install(stamp, read);
    }

    // Picks up pins created elsewhere by re-reading the vault. A change made meanwhile wins the
    // stamp race and the older read is dropped.
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        VaultKnownHostStore.Binding? bound;
        int stamp;
        // The stamp is taken together with the binding, so a change made after this point makes
        // the read stale.
        lock (gate) { bound = binding; stamp = generation; }
        if (bound == null) return;
        var read = await ReadAsync(bound, cancellationToken).ConfigureAwait(false);
        Install(stamp, read);
    }

    // Back to an unbound state: changes are refused, lookups come back empty.
    public void Close()
    {
        lock (gate) { binding = null; pins = new(KnownHostIdentity.Comparer); ++generation; }
    }

    public ValueTask<string?> FindAsync(string host, int port, string algorithm, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            string identity = KnownHostIdentity.For(host, port, algorithm);
            // Null means this host, port and algorithm has no pin, or the store is unbound.
            return ValueTask.FromResult(pins.GetValueOrDefault(identity)?.Secret.Fingerprint);
        }
    }

    // Every pin held for one endpoint, whatever its algorithm, taken from the in-memory pin table.
    public ValueTask<IReadOnlyList<HostKeyPresentation>> FindForEndpointAsync(string host, int port, CancellationToken cancellationToken)
    {
        lock (gate)
            return ValueTask.FromResult<IReadOnlyList<HostKeyPresentation>>(pins.Values
                .Where(pin => KnownHostIdentity.Comparer.Equals(pin.Secret.Host, host) && pin.Secret.Port == port)
                .Select(pin => new HostKeyPresentation(pin.Secret.Host, pin.Secret.Port, pin.Secret.Algorithm, pin.Secret.Fingerprint))
                .ToArray());
    }

    public async ValueTask TrustAsync(HostKeyPresentation presentation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        // This throws while unbound, before any vault I/O.
        var bound = Require();
        string identity = KnownHostIdentity.For(presentation.Host, presentation.Port, presentation.Algorithm);
        var existing = Pinned(identity);

        // A matching fingerprint is already trusted, so nothing is written and no sync change is
        // made.
        if (existing != null && SshHostKeyFingerprint.Equal(existing.Secret.Fingerprint, presentation.Fingerprint)) return;

        var pin = new KnownHostSecret
        {
            Host = presentation.Host, Port = presentation.Port,
            Algorithm = presentation.Algorithm, Fingerprint = presentation.Fingerprint
        };
        var entityId = await StoreAsync(bound, existing, pin, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            // If the vault was closed or rebound during the write, this pin belongs to the old
            // binding and must not enter the new table.
            if (!ReferenceEquals(binding, bound)) return;
            pins[identity] = new PinnedHostKey(entityId, pin);
            // Moving the generation drops any refresh that started before this write, because its
            // snapshot could lack the new pin.
            ++generation;
        }
    }

    // Deletes every pin of the endpoint through the repository, so the sync's deletion tracking
    // keeps the other devices from bringing them back, then re-reads. Returns the count removed.
    public async ValueTask<int> ForgetAsync(string host, int port, CancellationToken cancellationToken)
    {
        var bound = Require();
        var listing = await bound.KnownHosts.ListAsync(bound.VaultId, cancellationToken).ConfigureAwait(false);
        // The host is matched with the identity comparer so that forgetting hits the same hosts
        // that lookups find. All algorithms for the port are removed.
        var doomed = listing.Items.Where(item => KnownHostIdentity.Comparer.Equals(item.Secret.Host, host) && item.Secret.Port == port).ToArray();
        foreach (var item in doomed)
            await bound.KnownHosts.DeleteAsync(bound.VaultId, item.EntityId, cancellationToken).ConfigureAwait(false);
        // Moving the generation first drops any refresh still in flight, since it may have read
        // the pins just deleted.
        Invalidate();
        // The table is rebuilt from the vault instead of being edited, so it matches what the
        // deletions left.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        // The count is taken from the listing read before the deletes, so it is zero when the
        // endpoint had no pins.
        return doomed.Length;
    }

    // A writable pin is updated in place; a read-only one, or a new endpoint, gets a new entity.
    private static async ValueTask<Guid> StoreAsync(Binding bound, PinnedHostKey? existing, KnownHostSecret pin, CancellationToken cancellationToken)
    {
        // Only pins known to be writable are updated. A read-only pin, or no pin at all, leads to
        // CreateAsync.
        if (existing is { IsWritable: true } writable)
        {
            await bound.KnownHosts.UpdateAsync(bound.VaultId, writable.EntityId, pin, cancellationToken).ConfigureAwait(false);
            return writable.EntityId;
        }
        return await bound.KnownHosts.CreateAsync(bound.VaultId, pin, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<Dictionary<string, PinnedHostKey>> ReadAsync(Binding bound, CancellationToken cancellationToken)
    {
        var listing = await bound.KnownHosts.ListAsync(bound.VaultId, cancellationToken).ConfigureAwait(false);
        var pins = new Dictionary<string, PinnedHostKey>(KnownHostIdentity.Comparer);
        // Ordered by entity id, so if two pins share one identity the one kept does not depend on
        // the order the listing happened to return.
        foreach (var item in listing.Items.OrderBy(item => item.EntityId))
        {
            var identity = KnownHostIdentity.For(item.Secret.Host, item.Secret.Port, item.Secret.Algorithm);
            // A read-only pin is marked here so that StoreAsync creates a new entity beside it
            // rather than updating it. When two pins share an identity, a writable one beats a
            // read-only one, since it was created to replace it; otherwise the higher entity id wins.
            if (item.IsReadOnly && pins.TryGetValue(identity, out var kept) && kept.IsWritable) continue;
            pins[identity] = new PinnedHostKey(item.EntityId, item.Secret) { IsWritable = !item.IsReadOnly };
        }
        return pins;
    }

    private void Install(int stamp, Dictionary<string, PinnedHostKey> snapshot)
    {
        lock (gate)
        {
            // A newer operation already succeeded: this snapshot may be earlier and must not land.
            if (stamp == generation) pins = snapshot;
        }
    }

    private void Invalidate() { lock (gate) ++generation; }

    private PinnedHostKey? Pinned(string identity)
    {
        lock (gate) return pins.GetValueOrDefault(identity);
    }

    private Binding Require()
    {
        lock (gate)
            return binding ?? throw new InvalidOperationException(
                "The vault is locked, so host key trust cannot be changed.");
    }

    private sealed record Binding(KnownHostRepository KnownHosts, Guid VaultId);
    private sealed record PinnedHostKey(Guid EntityId, KnownHostSecret Secret)
    {
        // Pins recorded by TrustAsync are ours to update; only pins read back may be read-only.
        internal bool IsWritable { get; init; } = true;
    }
}
