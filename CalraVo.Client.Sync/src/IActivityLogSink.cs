using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
/// Receives a record of item history a sync produced — a vault created, an item changed, an
/// item dropped — kept as <em>local history</em>. Changed fields are passed by name only.
/// </summary>
public interface IActivityLogSink
{
    /// <summary>
    /// Changed fields arrive as names only, with no values, so a sink never receives decrypted
    /// field contents.
    /// </summary>
    void Record(
        Guid vaultId,
        SyncEntityType kind,
        Guid entityId,
        string label,
        ActivityOperation operation,
        IReadOnlyList<string> changedFields);
}
