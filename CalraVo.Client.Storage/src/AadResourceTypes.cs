/*
 * A single switch expression translates the contract enum into the crypto enum, so sealing and
 * opening in the storage layer bind a given entity type to the same resource type in its AAD.
 */
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Storage;

/// <summary>
/// Maps a sync entity type to the AAD resource type its cached fields are bound to.
/// </summary>
internal static class AadResourceTypes
{
    /// <summary>
    /// Each listed entity type maps to the resource type of the same name. Any other value,
    /// including an undefined integer cast to the enum, throws ArgumentOutOfRangeException instead
    /// of falling back, so an entity type without a case here cannot have its fields sealed or
    /// opened.
    /// </summary>
    internal static CryptoSpec.AadResourceType For(SyncEntityType entityType) => entityType switch
    {
        SyncEntityType.Host => CryptoSpec.AadResourceType.Host,
        SyncEntityType.Credential => CryptoSpec.AadResourceType.Credential,
        SyncEntityType.SshKey => CryptoSpec.AadResourceType.SshKey,
        SyncEntityType.HostGroup => CryptoSpec.AadResourceType.HostGroup,
        SyncEntityType.Tag => CryptoSpec.AadResourceType.Tag,
        SyncEntityType.HostTag => CryptoSpec.AadResourceType.HostTag,
        SyncEntityType.HostCredential => CryptoSpec.AadResourceType.HostCredential,
        SyncEntityType.Snippet => CryptoSpec.AadResourceType.Snippet,
        SyncEntityType.PortForward => CryptoSpec.AadResourceType.PortForward,
        SyncEntityType.KnownHostKey => CryptoSpec.AadResourceType.KnownHostKey,
        SyncEntityType.ConnectionLogEntry => CryptoSpec.AadResourceType.ConnectionLogEntry,
        SyncEntityType.ActivityLogEntry => CryptoSpec.AadResourceType.ActivityLogEntry,
        SyncEntityType.ObjectStore => CryptoSpec.AadResourceType.ObjectStore,
        _ => throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "No AAD resource type is defined for this entity type."),
    };
}
