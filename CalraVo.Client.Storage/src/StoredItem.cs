namespace CalraVo.Client.Storage;

using CalraVo.Contracts;

/// <summary>A pulled item in local storage: wire-identical ciphertext plus its plaintext-mirrored fields.</summary>
public sealed record StoredItem(
    Guid VaultId,
    SyncEntityType EntityType,
    Guid EntityId,
    int Version,
    long ChangeSequence,
    EncryptedPayload Payload,
    SyncPlaintextFields Fields,
    bool IsDeleted,
    DateTimeOffset UpdatedAt);

/// <summary>A cached ancestor version, kept so a three-way merge can reconstruct its base.</summary>
public sealed record StoredAncestor(int Version, EncryptedPayload Payload, SyncPlaintextFields Fields);
