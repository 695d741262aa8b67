/*
 * Entity classes for the client cache tables, plus the converter that stores every DateTimeOffset
 * as a long. Secret material is held only as byte arrays (wrapped keys, sealed tokens, encrypted
 * payloads) next to the plaintext columns used for keys, ordering and state. OutboxRow carries
 * both the change to push and the version it was based on, and CacheMapping turns either column
 * set into an EncryptedPayload.
 */
using CalraVo.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalraVo.Client.Storage;

internal sealed class UnlockMaterialRow
{
    /// <summary>
    /// The check constraint text in ClientCacheContext is built from this constant, so changing it
    /// changes the only Id the table accepts.
    /// </summary>
    internal const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    public string ServerUrl { get; set; } = string.Empty;

    public string Issuer { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public Guid UserId { get; set; }

    /// <summary>
    /// Defaults to empty in memory although ClientCacheContext lets this column hold NULL;
    /// DisplayName is configured the same way.
    /// </summary>
    public string Email { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public byte[] WrappedPrivateKey { get; set; } = [];

    public uint KeyGeneration { get; set; }

    public string KdfAlgorithm { get; set; } = string.Empty;

    public byte[] KdfSalt { get; set; } = [];

    public int KdfMemoryKibibytes { get; set; }

    public int KdfPasses { get; set; }

    public int KdfParallelism { get; set; }

    /// <summary>
    /// Optional second wrapping of the private key, paired with DeviceId; both are nullable and may
    /// be absent together.
    /// </summary>
    public byte[]? DeviceWrappedPrivateKey { get; set; }

    public Guid? DeviceId { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }
}

internal sealed class RememberedSignInRow
{
    internal const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    public byte[] SealedRefreshToken { get; set; } = [];

    public DateTimeOffset UpdatedAtUtc { get; set; }
}

// Sealed cache of the Spelunk account's sign-in, keyed by account id.
internal sealed class SpelunkSignInRow
{
    /// <summary>
    /// Never generated by the database; the caller supplies the account id.
    /// </summary>
    public Guid Id { get; set; }

    public byte[] Sealed { get; set; } = [];

    public DateTimeOffset UpdatedAtUtc { get; set; }
}

internal sealed class CachedVaultRow
{
    public Guid VaultId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsPersonal { get; set; }

    public Guid? TeamId { get; set; }

    public uint KeyGeneration { get; set; }

    public int Permissions { get; set; }

    public bool RekeyRequired { get; set; }

    /// <summary>
    /// Nullable, unlike CachedVaultKeyWrapRow.WrappedKey, whose table keeps one wrapped key per
    /// vault and key generation.
    /// </summary>
    public byte[]? WrappedVaultKey { get; set; }

    public bool Hidden { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }
}

internal sealed class CachedVaultKeyWrapRow
{
    public Guid VaultId { get; set; }

    public uint KeyGeneration { get; set; }

    public byte[] WrappedKey { get; set; } = [];
}

// Envelope stays ciphertext (or absent); the routing columns stay alongside it.
internal sealed class CachedItemRow
{
    public Guid VaultId { get; set; }

    public SyncEntityType EntityType { get; set; }

    public Guid EntityId { get; set; }

    public int Version { get; set; }

    public long ChangeSequence { get; set; }

    /// <summary>
    /// Payload, WrappedDataKey and DataKeyId must all be non-null for CacheMapping.ToPayload to
    /// build a payload; if any one is null the row yields no payload, whatever KeyGeneration and
    /// AadVersion hold.
    /// </summary>
    public byte[]? Payload { get; set; }

    public byte[]? WrappedDataKey { get; set; }

    public Guid? DataKeyId { get; set; }

    public uint KeyGeneration { get; set; }

    public byte AadVersion { get; set; }

    public byte[]? ProtectedFields { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public long? SweepMark { get; set; }
}

internal sealed class OutboxRow
{
    // Cursor and authority; OperationId is the idempotency key, not the ordering key.
    public long Sequence { get; set; }

    public Guid OperationId { get; set; }

    public Guid VaultId { get; set; }

    public SyncEntityType EntityType { get; set; }

    public Guid EntityId { get; set; }

    public SyncOperation Operation { get; set; }

    public int? ExpectedVersion { get; set; }

    /// <summary>
    /// Same five payload columns as on CachedItemRow, read the same way.
    /// </summary>
    public byte[]? Payload { get; set; }

    public byte[]? WrappedDataKey { get; set; }

    public Guid? DataKeyId { get; set; }

    public uint KeyGeneration { get; set; }

    public byte AadVersion { get; set; }

    public byte[]? ProtectedFields { get; set; }

    public int? AncestorVersion { get; set; }

    public byte[]? AncestorPayload { get; set; }

    public byte[]? AncestorWrappedDataKey { get; set; }

    public Guid? AncestorDataKeyId { get; set; }

    /// <summary>
    /// Nullable, unlike the current-version columns; CacheMapping.ToAncestorPayload reads a missing
    /// generation or AAD version as 0.
    /// </summary>
    public uint? AncestorKeyGeneration { get; set; }

    public byte? AncestorAadVersion { get; set; }

    public byte[]? AncestorProtectedFields { get; set; }

    public DateTimeOffset QueuedAtUtc { get; set; }

    public int Attempts { get; set; }

    public string? LastError { get; set; }

    // Parked rows wait for user action and stay out of batches.
    public bool IsParked { get; set; }
}

/// <summary>
/// One row per vault, keyed by VaultId, which the caller assigns.
/// </summary>
internal sealed class SyncStateRow
{
    public Guid VaultId { get; set; }

    public string? Cursor { get; set; }

    public uint KeyGeneration { get; set; }

    public DateTimeOffset? LastPulledAtUtc { get; set; }

    public DateTimeOffset? LastPushedAtUtc { get; set; }

    public long ServerTimeSkewMs { get; set; }

    // Comma-separated SyncEntityType names, NULL until a pull completes.
    public string? PulledTypes { get; set; }

    public long? SweepMark { get; set; }

    public long SweepSeenUpTo { get; set; }
}

internal sealed class ConflictRow
{
    public Guid Id { get; set; }

    public Guid VaultId { get; set; }

    public SyncEntityType EntityType { get; set; }

    public Guid EntityId { get; set; }

    public ConflictKind Kind { get; set; }

    public byte[] Detail { get; set; } = [];

    public DateTimeOffset DetectedAtUtc { get; set; }

    public bool Acknowledged { get; set; }
}

/// <summary>
/// Stores an instant as Unix milliseconds: 12:00:00.1239 at +02:00 is read back as 10:00:00.123 at
/// offset zero, so the offset and any sub-millisecond part are lost.
/// </summary>
internal sealed class UnixMillisecondsConverter()
    : ValueConverter<DateTimeOffset, long>(
        value => value.ToUnixTimeMilliseconds(),
        value => DateTimeOffset.FromUnixTimeMilliseconds(value));
