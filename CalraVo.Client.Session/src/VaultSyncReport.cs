using CalraVo.Client.Sync;

namespace CalraVo.Client.Session;

/// <summary>
/// Outcome of syncing one enabled vault. <see cref="Failure"/> is the exception
/// that ended that vault's pass — recorded here, never thrown out of the manager,
/// so one unreachable server does not abort the rest.
/// </summary>
public sealed record VaultSyncReport(
    Guid VaultId,
    string Name,
    SyncReport? Report,
    Exception? Failure)
{
    /// <summary>
    /// Success depends only on Report, so a record with neither Report nor Failure counts as
    /// failed.
    /// </summary>
    public bool Succeeded => Report is not null;
}
