/*
 * Connection log entries are fitted to the generic sync item contract. The connection log cipher
 * opens and seals payloads under the vault key, and the connection log merge reconciles ancestor,
 * local and remote copies, with both results rewrapped into the shared OpenedItem and MergedItem
 * shapes. No plaintext fields, change list or audit flag are offered for these entries, and
 * relabelling leaves them as they are.
 */
using System.Diagnostics.CodeAnalysis;
using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

[ExcludeFromCodeCoverage(Justification = "Straight delegation to the encrypted hosts cipher and its tested merge; the machinery that calls it is covered end to end.")]
internal sealed class ConnectionLogEntryKind : IItemKind<ConnectionLogSecret>
{
    internal static ConnectionLogEntryKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.ConnectionLogEntry;

    /// <summary>
    /// This is the same noun the activity log kind uses, so messages built from it read alike for
    /// both kinds of log.
    /// </summary>
    public string Noun => "log entry";

    public OpenedItem<ConnectionLogSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ConnectionLogSecretDocument? opened = ConnectionLogCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // When the cipher returns null, null is returned here too, not an exception.
        return opened is null ? null : new OpenedItem<ConnectionLogSecret>(opened.Entry, opened.IsReadOnly);
    }

    public EncryptedPayload Seal(ConnectionLogSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion) =>
        ConnectionLogCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    public SyncPlaintextFields? Fields(ConnectionLogSecret secret) => null;

    public MergedItem<ConnectionLogSecret> Merge(ConnectionLogSecret ancestor, ConnectionLogSecret local, ConnectionLogSecret remote)
    {
        ConnectionLogMergeResult merged = ConnectionLogSecretMerge.Merge(ancestor, local, remote);
        // Conflicts from the kind-specific merge are copied over beside the merged entry.
        return new MergedItem<ConnectionLogSecret>(merged.Merged, merged.Conflicts);
    }

    public IReadOnlyList<string> Changes(ConnectionLogSecret before, ConnectionLogSecret after) => Array.Empty<string>();

    public bool IsAudited => false;

    public ConnectionLogSecret Relabel(ConnectionLogSecret secret, string label)
    {
        // The label argument is never applied; the entry passes through untouched after the null
        // check.
        ArgumentNullException.ThrowIfNull(secret);
        return secret;
    }
}
