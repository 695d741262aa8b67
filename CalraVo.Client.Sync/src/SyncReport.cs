namespace CalraVo.Client.Sync;

/// <summary>Everything a sync did.</summary>
public sealed record SyncReport(
    Guid VaultId,
    int Pulled,
    int Pushed,
    int Merged,
    int Resurrected,
    int DeletesAbandoned,
    int Parked,
    int Unreadable,
    uint ServerKeyGeneration,
    bool RekeyRequired,
    long ServerTimeSkewMs,
    bool RoundsExhausted,
    bool ResyncedFromStart,
    int PushedLogEntries = 0,
    int PulledLogEntries = 0,
    int Recreated = 0,
    int Pruned = 0)
{
    /// <summary>True if this sync did something the user should be told about, not just "everything is fine".</summary>
    public bool NeedsAttention => Resurrected > 0 || Recreated > 0 || DeletesAbandoned > 0
        || Parked > 0 || Unreadable > 0 || RekeyRequired;

    /// <summary>
    /// The item-only share of <see cref="Pushed"/>, with the log entries (<see cref="PushedLogEntries"/>)
    /// taken out.
    /// </summary>
    public int PushedItems => Pushed - PushedLogEntries;

    /// <summary>The item-only share of <see cref="Pulled"/>; see <see cref="PushedItems"/>.</summary>
    public int PulledItems => Pulled - PulledLogEntries;
}
