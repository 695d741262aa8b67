/*
 * Collects sync counters in mutable properties while a sync runs; Build then copies them, with the
 * constructor's vault id, into a new immutable SyncReport on each call.
 */
namespace CalraVo.Client.Sync;

/// <summary>
/// Internal accumulator, because a record is immutable and the counters change while a sync runs.
/// Built once at the end.
/// </summary>
internal sealed class SyncReportBuilder(Guid vaultId)
{
    internal int Pulled { get; set; }
    /// <summary>
    /// Includes log entries too, since SyncReport.PushedItems subtracts PushedLogEntries from it.
    /// </summary>
    internal int Pushed { get; set; }
    internal int PushedLogEntries { get; set; }
    internal int PulledLogEntries { get; set; }
    internal int Merged { get; set; }
    internal int Resurrected { get; set; }
    internal int DeletesAbandoned { get; set; }
    internal int Parked { get; set; }
    internal int Unreadable { get; set; }
    internal uint ServerKeyGeneration { get; set; }
    internal bool RekeyRequired { get; set; }
    internal long ServerTimeSkewMs { get; set; }
    internal bool RoundsExhausted { get; set; }
    internal bool ResyncedFromStart { get; set; }
    internal int Recreated { get; set; }
    internal int Pruned { get; set; }

    /// <summary>
    /// Arguments follow SyncReport's positional order, not this class's property order: the
    /// log-entry counts come after ResyncedFromStart, with Recreated and Pruned last.
    /// </summary>
    internal SyncReport Build() => new(
        vaultId, Pulled, Pushed, Merged, Resurrected, DeletesAbandoned, Parked, Unreadable,
        ServerKeyGeneration, RekeyRequired, ServerTimeSkewMs, RoundsExhausted, ResyncedFromStart,
        PushedLogEntries, PulledLogEntries, Recreated, Pruned);
}
