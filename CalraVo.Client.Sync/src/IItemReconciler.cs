using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
/// Reconciles one remote change against one pending local operation when both touch the
/// same item.
/// </summary>
internal interface IItemReconciler
{
    /// <summary>
    /// Called only when a remote change and a pending local operation touch the same item; the
    /// outcome is written to the report builder.
    /// </summary>
    Task ReconcileAsync(
        Guid vaultId,
        SyncChange remote,
        PendingOperation pending,
        SyncReportBuilder report,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns a string produced by the implementation; what it holds is not fixed by this
    /// contract.
    /// </summary>
    Task<string?> ReofferAsCreateAsync(
        Guid vaultId,
        PendingOperation pending,
        CancellationToken cancellationToken);
}
