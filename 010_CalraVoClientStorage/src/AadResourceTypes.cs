using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Storage;

/// <summary>
/// Maps a sync entity type to the AAD resource type its cached fields are bound to.
/// </summary>
internal static class AadResourceTypes
{
    /// <summary>
    /// Each entity type maps to its own resource type, so a field sealed for one table carries AAD
    /// that reads on another table will reject. An entity type with no arm here throws, so a new
    /// type must be added before any of its fields can be sealed or opened.
    /// </summary>
    internal static CryptoSpec.AadResourceType For(SyncEntityType entityType) => entityType switch
    {
        SyncEntityType.AuthProfile => CryptoSpec.AadResourceType.ClientCacheAuthProfile,
        SyncEntityType.Connection => CryptoSpec.AadResourceType.ClientCacheConnection,
        SyncEntityType.SshKey => CryptoSpec.AadResourceType.ClientCacheSshKey,
        SyncEntityType.Session => CryptoSpec.AadResourceType.ClientCacheSession,
        SyncEntityType.KnownHost => CryptoSpec.AadResourceType.ClientCacheKnownHost,
        SyncEntityType.BackendCert => CryptoSpec.AadResourceType.ClientCacheBackendCert,
        SyncEntityType.ClientCert => CryptoSpec.AadResourceType.ClientCacheClientCert,
        SyncEntityType.AccessRule => CryptoSpec.AadResourceType.ClientCacheAccessRule,
        SyncEntityType.AccessRoute => CryptoSpec.AadResourceType.ClientCacheAccessRoute,
        SyncEntityType.AccessEndpoint => CryptoSpec.AadResourceType.ClientCacheAccessEndpoint,
        SyncEntityType.ClientEnrollment => CryptoSpec.AadResourceType.ClientCacheClientEnrollment,
        SyncEntityType.BackendNode => CryptoSpec.AadResourceType.ClientCacheBackendNode,
        SyncEntityType.ClientDevice => CryptoSpec.AadResourceType.ClientCacheClientDevice,
        _ => throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "No AAD resource type is defined for this entity type."),
    };
}
