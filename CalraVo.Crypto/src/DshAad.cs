namespace CalraVo.Crypto;

/// <summary>Builders for the canonical descriptors of every ciphertext the
/// application produces. Centralising them is what keeps purpose, resource
/// type and generation from being rearranged at one call site and not another.</summary>
public static class DshAad
{
    /// <summary>
    /// A user's secret bundle, bound to the user and the key generation, which defaults to 1.
    /// </summary>
    public static AadDescriptor UserSecretBundle(Guid userId, uint keyGeneration = 1) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.UserSecretBundle,
            CryptoSpec.AadResourceType.User, userId, keyGeneration: keyGeneration);

    /// <summary>A vault key grant. Bound to the vault and the key generation.</summary>
    public static AadDescriptor VaultKeyGrant(Guid vaultId, uint keyGeneration) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.VaultKeyGrant,
            CryptoSpec.AadResourceType.Vault, vaultId, keyGeneration: keyGeneration);

    /// <summary>An item's data key, bound to the item, the key generation and
    /// the item version.</summary>
    public static AadDescriptor ItemDataKey(
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        uint keyGeneration,
        uint itemVersion) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.ItemDataKey, resourceType, itemId,
            keyGeneration: keyGeneration, itemVersion: itemVersion);

    /// <summary>An item's encrypted payload, bound to the data key that
    /// sealed it.</summary>
    public static AadDescriptor ItemPayload(
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        Guid dataKeyId,
        uint keyGeneration,
        uint itemVersion) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.ItemPayload, resourceType, itemId,
            dataKeyId, keyGeneration, itemVersion);

    /// <summary>
    /// Same fields as the payload but a different purpose, so a metadata ciphertext cannot be
    /// presented as a payload and the reverse.
    /// </summary>
    public static AadDescriptor ItemMetadata(
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        Guid dataKeyId,
        uint keyGeneration,
        uint itemVersion) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.ItemMetadata, resourceType, itemId,
            dataKeyId, keyGeneration, itemVersion);

    /// <summary>
    /// A row's local-cache ciphertext. The scope is the record's stable sync
    /// identity — the server UUID, or the local Id for an observation that has
    /// no server counterpart (a known-host key, a connection-log entry).
    /// </summary>
    public static AadDescriptor LocalCache(CryptoSpec.AadResourceType resourceType, Guid recordId) =>
        AadDescriptor.Create(CryptoSpec.AadPurpose.LocalCache, resourceType, recordId,
            keyGeneration: 1);
}
