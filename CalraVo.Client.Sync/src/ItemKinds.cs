/*
 * Gives each synced vault record type its own open, seal, merge, diff and relabel behaviour behind
 * one generic interface, so a single reconciliation can handle all of them. ItemKinds holds a
 * table that pairs each SyncEntityType with a factory, and each factory wraps one kind's singleton
 * in an ItemReconciler<T>. All of those reconcilers share the outbox, conflict store and keyring
 * passed to Reconcilers. Each kind hands encryption to its own cipher and merging to its own merge
 * class, then repackages their results as OpenedItem and MergedItem. FieldChange does the
 * field-by-field comparison behind every Changes method.
 */
using System.Linq;
using CalraVo.Client.Domain;
using CalraVo.Client.Storage;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>
/// One safe record's type-specific behaviour.
///
/// A kind owns the parts the generic reconciliation does not know about: the
/// entity type's wire code, the is-read-only flag its decrypted document carries,
/// how its plaintext conflict fields are derived, how it merges, and how it words
/// its changes.
///
/// `relabel` is the seam the SSH-key move rule needs: SSH keys live under
/// `Credentials/`, so importing one adopts THIS vault's `Credentials/` label —
/// exactly what creating a fresh key would — while every other type keeps its
/// path untouched.
/// </summary>
internal interface IItemKind<TSecret> where TSecret : class, IVaultSecret
{
    /// <summary>
    /// The wire code is written separately from the registry row that wraps this kind, so the two
    /// have to agree; HostKind, for example, reports Host and sits in the Host row.
    /// </summary>
    SyncEntityType EntityType
    {
        get;
    }

    /// <summary>
    /// A human noun for conflict summaries: "host", "known host key", …
    /// </summary>
    string Noun
    {
        get;
    }

    /// <summary>Opens one wire record of this kind under the vault key; null when it does not authenticate.</summary>
    OpenedItem<TSecret>? TryOpen(EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion);

    /// <summary>Seals a decrypted record into a wire record.</summary>
    EncryptedPayload Seal(TSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion);

    /// <summary>The stored plaintext conflict fields for a record, when this kind has any.</summary>
    SyncPlaintextFields? Fields(TSecret secret);

    /// <summary>
    /// Three-way merge: ancestor is the last common version, and local and remote are the two
    /// edited copies. Fields that differ come back in Conflicts next to the adopted record, and the
    /// list is empty when nothing conflicts.
    /// </summary>
    MergedItem<TSecret> Merge(TSecret ancestor, TSecret local, TSecret remote);

    /// <summary>
    /// Returns the display names of the fields that differ, in the kind's fixed order. The list is
    /// empty when the two records match on every field the kind compares.
    /// </summary>
    IReadOnlyList<string> Changes(TSecret before, TSecret after);

    /// <summary>
    /// Returns the record carrying the given label. A kind whose record has no label returns its
    /// input unchanged.
    /// </summary>
    TSecret Relabel(TSecret secret, string label);

    /// <summary>False for the types that never write the planner's audit log.</summary>
    bool IsAudited => true;
}

/// <summary>The Open step's result: a record's document plus whether THIS vault holds its secret. A value, not an element, so the cipher stays free of the kind.</summary>
internal sealed record OpenedItem<TSecret>(TSecret Secret, bool IsReadOnly) where TSecret : class, IVaultSecret;

/// <summary>A three-way merge's result: the adopted record plus any differing shared fields.</summary>
internal sealed record MergedItem<TSecret>(
    TSecret Merged,
    IReadOnlyList<HostFieldConflict> Conflicts) where TSecret : class, IVaultSecret;

/// <summary>
/// Every synced safe type's behaviour, in one table — so the planner is one generic
/// reconciliation and no type carries its own copy of open/seal/merge/diff.
/// </summary>
internal static class ItemKinds
{
    /// <summary>
    /// Lets each registry row build its reconciler on demand from the shared stores, rather than
    /// holding a built instance.
    /// </summary>
    private delegate IItemReconciler ReconcilerFactory(
        OutboxStore outbox,
        ConflictStore conflicts,
        VaultKeyring keyring);

    /// <summary>
    /// One row per synced type, ten in all. Each lambda fixes the generic record type and the kind
    /// singleton for that type, so the rest of the planner sees only IItemReconciler.
    /// </summary>
    private static readonly (SyncEntityType Type, ReconcilerFactory Build)[] Registry =
    [
        (SyncEntityType.Host, (outbox, conflicts, keyring) => new ItemReconciler<HostSecret>(HostKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.SshKey, (outbox, conflicts, keyring) => new ItemReconciler<SshKeySecret>(SshKeyKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.Credential, (outbox, conflicts, keyring) => new ItemReconciler<CredentialSecret>(CredentialKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.KnownHostKey, (outbox, conflicts, keyring) => new ItemReconciler<KnownHostSecret>(KnownHostKeyKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.HostGroup, (outbox, conflicts, keyring) => new ItemReconciler<HostGroupSecret>(HostGroupKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.Tag, (outbox, conflicts, keyring) => new ItemReconciler<TagSecret>(TagKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.Snippet, (outbox, conflicts, keyring) => new ItemReconciler<SnippetSecret>(SnippetKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.ConnectionLogEntry, (outbox, conflicts, keyring) => new ItemReconciler<ConnectionLogSecret>(ConnectionLogEntryKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.ActivityLogEntry, (outbox, conflicts, keyring) => new ItemReconciler<ActivityLogSecret>(ActivityLogEntryKind.Instance, outbox, conflicts, keyring)),
        (SyncEntityType.ObjectStore, (outbox, conflicts, keyring) => new ItemReconciler<ObjectStoreSecret>(ObjectStoreKind.Instance, outbox, conflicts, keyring)),
    ];

    /// <summary>
    /// Built once from the registry, so this list follows the same order as the rows above.
    /// </summary>
    internal static IReadOnlyList<SyncEntityType> SyncedTypes { get; } =
        [.. Registry.Select(entry => entry.Type)];

    /// <summary>
    /// Every call builds a fresh set of reconcilers, one for each registry row. All of them share
    /// the same outbox, conflict store and keyring instances.
    /// </summary>
    internal static Dictionary<SyncEntityType, IItemReconciler> Reconcilers(
        OutboxStore outbox,
        ConflictStore conflicts,
        VaultKeyring keyring)
    {
        // ToDictionary throws if two rows share a type, so the table can hold only one row per
        // SyncEntityType.
        return Registry.ToDictionary(entry => entry.Type, entry => entry.Build(outbox, conflicts, keyring));
    }
}

/// <summary>First difference wins when wording a change set, so the order is display priority.</summary>
internal static class FieldChange
{
    /// <summary>
    /// Adds name only when the values differ. Callers call it once per field and in order, so the
    /// list keeps that order.
    /// </summary>
    internal static void Note<T>(List<string> changed, string name, T before, T after)
    {
        // Uses the type's default equality: value comparison for ints, Guids and strings, and
        // whatever Equals override the field's type has.
        if (!EqualityComparer<T>.Default.Equals(before, after))
        {
            changed.Add(name);
        }
    }
}

/// <summary>Host entries.</summary>
internal sealed class HostKind : IItemKind<HostSecret>
{
    /// <summary>
    /// Kinds hold no state, so one shared instance serves every reconciler.
    /// </summary>
    internal static HostKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.Host;

    public string Noun => "host";

    public OpenedItem<HostSecret>? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        // The cipher returns null for a record that does not open under this vault key, and that
        // null is passed on unchanged.
        var document = HostCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        // Only the host and the read-only flag are carried forward from the decrypted document.
        return document is null ? null : new OpenedItem<HostSecret>(document.Host, document.IsReadOnly);
    }

    /// <summary>
    /// The key generation and item version go straight to the cipher; this kind adds nothing to the
    /// sealed record.
    /// </summary>
    public EncryptedPayload Seal(HostSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
        => HostCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    /// <summary>
    /// Hosts are the only kind in this file that store plaintext conflict fields; SSH key,
    /// credential and known-host kinds return null.
    /// </summary>
    public SyncPlaintextFields Fields(HostSecret secret) => HostFields.From(secret);

    public MergedItem<HostSecret> Merge(HostSecret ancestor, HostSecret local, HostSecret remote)
    {
        // Copies the host-specific merge result into the generic MergedItem that the reconciler
        // understands.
        var result = HostSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<HostSecret>(result.Merged, result.Conflicts);
    }

    public IReadOnlyList<string> Changes(HostSecret before, HostSecret after)
    {
        // Both records are required, because each field below is read from both sides.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changed = new List<string>();
        // Example: if only the port changes from 22 to 2222 and the notes are edited, the result
        // is ["Port", "Notes"], whatever order the edits were made in.
        FieldChange.Note(changed, "Name", before.Label, after.Label);
        FieldChange.Note(changed, "Hostname", before.Hostname, after.Hostname);
        FieldChange.Note(changed, "Port", before.Port, after.Port);
        FieldChange.Note(changed, "Username", before.Username, after.Username);
        FieldChange.Note(changed, "Notes", before.Notes, after.Notes);
        FieldChange.Note(changed, "Jump chain", before.JumpHostIds, after.JumpHostIds);
        FieldChange.Note(changed, "Options", before.Options, after.Options);
        FieldChange.Note(changed, "Relay", before.RelayEnabled, after.RelayEnabled);
        FieldChange.Note(changed, "Spelunk", before.Spelunk, after.Spelunk);
        FieldChange.Note(changed, "SSH key", before.SshKeyId, after.SshKeyId);
        FieldChange.Note(changed, "Credential", before.CredentialId, after.CredentialId);
        FieldChange.Note(changed, "Password prompt", before.AsksForPassword, after.AsksForPassword);
        FieldChange.Note(changed, "Group", before.GroupId, after.GroupId);
        FieldChange.Note(changed, "Tags", before.TagIds, after.TagIds);
        FieldChange.Note(changed, "Port forwards", before.PortForwards, after.PortForwards);
        FieldChange.Note(changed, "Pinned paths", before.PinnedPaths, after.PinnedPaths);
        return changed;
    }

    public HostSecret Relabel(HostSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The with expression makes a copy, so the caller's record is left untouched.
        return secret with { Label = label };
    }
}

/// <summary>SSH key entries.</summary>
internal sealed class SshKeyKind : IItemKind<SshKeySecret>
{
    internal static SshKeyKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.SshKey;

    public string Noun => "SSH key";

    public OpenedItem<SshKeySecret>? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        // As with hosts, a null from the cipher becomes a null result, and otherwise the key and
        // its read-only flag are wrapped.
        var document = SshKeyCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        return document is null ? null : new OpenedItem<SshKeySecret>(document.Key, document.IsReadOnly);
    }

    public EncryptedPayload Seal(SshKeySecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
        => SshKeyCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    /// <summary>
    /// SSH keys store no plaintext conflict fields.
    /// </summary>
    public SyncPlaintextFields? Fields(SshKeySecret secret) => null;

    public MergedItem<SshKeySecret> Merge(SshKeySecret ancestor, SshKeySecret local, SshKeySecret remote)
    {
        // Repackages the SSH-key merge result in the same way as hosts.
        var result = SshKeySecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<SshKeySecret>(result.Merged, result.Conflicts);
    }

    public IReadOnlyList<string> Changes(SshKeySecret before, SshKeySecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changed = new List<string>();
        FieldChange.Note(changed, "Name", before.Label, after.Label);
        // The private key and passphrase are compared by value, but only the field name goes into
        // the list, never the secret itself.
        FieldChange.Note(changed, "Private key", before.PrivateKeyPem, after.PrivateKeyPem);
        FieldChange.Note(changed, "Passphrase", before.Passphrase, after.Passphrase);
        FieldChange.Note(changed, "Public key", before.PublicKey, after.PublicKey);
        FieldChange.Note(changed, "Notes", before.Notes, after.Notes);
        return changed;
    }

    public SshKeySecret Relabel(SshKeySecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // Copies the key with the new label and leaves every other field as it was.
        return secret with { Label = label };
    }
}

/// <summary>Credential entries.</summary>
internal sealed class CredentialKind : IItemKind<CredentialSecret>
{
    internal static CredentialKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.Credential;

    public string Noun => "credential";

    public OpenedItem<CredentialSecret>? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        // Null passes through when the record does not open, and otherwise the credential is
        // paired with its read-only flag.
        var document = CredentialCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        return document is null ? null : new OpenedItem<CredentialSecret>(document.Credential, document.IsReadOnly);
    }

    public EncryptedPayload Seal(CredentialSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
        => CredentialCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    /// <summary>
    /// Credentials store no plaintext conflict fields.
    /// </summary>
    public SyncPlaintextFields? Fields(CredentialSecret secret) => null;

    public MergedItem<CredentialSecret> Merge(CredentialSecret ancestor, CredentialSecret local, CredentialSecret remote)
    {
        var result = CredentialSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<CredentialSecret>(result.Merged, result.Conflicts);
    }

    public IReadOnlyList<string> Changes(CredentialSecret before, CredentialSecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changed = new List<string>();
        FieldChange.Note(changed, "Name", before.Label, after.Label);
        // The password is compared, but only the label "Password" is reported.
        FieldChange.Note(changed, "Password", before.Password, after.Password);
        FieldChange.Note(changed, "Username", before.Username, after.Username);
        FieldChange.Note(changed, "Notes", before.Notes, after.Notes);
        return changed;
    }

    public CredentialSecret Relabel(CredentialSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // Returns a copy carrying the new label, and the input record is left unchanged.
        return secret with { Label = label };
    }
}

/// <summary>Known-host-key entries.</summary>
internal sealed class KnownHostKeyKind : IItemKind<KnownHostSecret>
{
    internal static KnownHostKeyKind Instance { get; } = new();

    public SyncEntityType EntityType => SyncEntityType.KnownHostKey;

    public string Noun => "known host key";

    public OpenedItem<KnownHostSecret>? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        // Same null-passing open as the other kinds, taking the KnownHost part of the document.
        var document = KnownHostKeyCipher.TryOpen(payload, vaultKey, entityId, itemVersion);
        return document is null ? null : new OpenedItem<KnownHostSecret>(document.KnownHost, document.IsReadOnly);
    }

    public EncryptedPayload Seal(KnownHostSecret secret, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
        => KnownHostKeyCipher.Seal(secret, vaultKey, entityId, keyGeneration, itemVersion);

    /// <summary>
    /// Known host keys store no plaintext conflict fields.
    /// </summary>
    public SyncPlaintextFields? Fields(KnownHostSecret secret) => null;

    public MergedItem<KnownHostSecret> Merge(KnownHostSecret ancestor, KnownHostSecret local, KnownHostSecret remote)
    {
        var result = KnownHostSecretMerge.Merge(ancestor, local, remote);
        return new MergedItem<KnownHostSecret>(result.Merged, result.Conflicts);
    }

    /// <summary>
    /// Compares host, port, algorithm and fingerprint only. These records have no label or notes to
    /// report.
    /// </summary>
    public IReadOnlyList<string> Changes(KnownHostSecret before, KnownHostSecret after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changed = new List<string>();
        FieldChange.Note(changed, "Host", before.Host, after.Host);
        FieldChange.Note(changed, "Port", before.Port, after.Port);
        FieldChange.Note(changed, "Algorithm", before.Algorithm, after.Algorithm);
        FieldChange.Note(changed, "Fingerprint", before.Fingerprint, after.Fingerprint);
        return changed;
    }

    public KnownHostSecret Relabel(KnownHostSecret secret, string label)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // A known-host record keeps its contents as they are: the label argument is ignored and
        // the input is returned.
        return secret;
    }
}
