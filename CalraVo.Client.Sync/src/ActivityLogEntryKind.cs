/*
 * Activity log entries are adapted to the generic sync item contract by handing opening, sealing
 * and three-way merging to the activity log cipher and merge, then repackaging their results as
 * OpenedItem and MergedItem. Callers open a payload with the vault key, merge ancestor, local and
 * remote copies, and seal the result again. The kind keeps no state between these calls, and it
 * reports no field changes and applies no labels.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class ActivityLogEntryKind : IItemKind<ActivityLogSecret>
{
    /// <summary>
    /// One shared instance serves every caller, which works because the class holds no fields.
    /// </summary>
    internal static ActivityLogEntryKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.ActivityLogEntry;

    public string Noun => "log entry";

    public OpenedItem<ActivityLogSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ActivityLogSecretDocument? opened = ActivityLogCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // A null from the cipher is passed on as null rather than thrown, so callers must check it
        // before reading the entry; otherwise the entry travels with its read-only flag.
        return opened is null ? null : new OpenedItem<ActivityLogSecret>(opened.Entry, opened.IsReadOnly);
    }

    public EncryptedPayload Seal(ActivityLogSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        ActivityLogCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(ActivityLogSecret secret) => null;

    public MergedItem<ActivityLogSecret> Merge(ActivityLogSecret ancestor, ActivityLogSecret local, ActivityLogSecret remote)
    {
        ActivityLogMergeResult merged = ActivityLogSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<ActivityLogSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(ActivityLogSecret before, ActivityLogSecret after) => Array.Empty<string>();

    public bool IsAudited => false;

    /// <summary>
    /// The label is ignored and the same instance comes back, so the null check is the only effect.
    /// </summary>
    public ActivityLogSecret Relabel(ActivityLogSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        return secret;
    }
}
