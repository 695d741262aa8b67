namespace CalraVo.Contracts;

/// <summary>
/// The record types a vault document holds, as they cross the wire. There is no relationship type:
/// a host&#8203;&ndash;&#8203;tag link is the separate <see cref="SyncEntityType.HostTag"/>
/// record (an <c>{hostId, tagId}</c> pair under its composite id).
/// </summary>
public enum SyncEntityType
{
    /// <summary>The sentinel for a missing <c>entityType</c> (an additive enum's zero value).</summary>
    Unspecified = 0,

    /// <summary>A host record.</summary>
    Host = 1,

    /// <summary>A credential-library entry. Also appears as a reference <c>type</c> (<c>credential-ref-v0</c>).</summary>
    Credential = 2,

    /// <summary>An SSH-key-library entry. Also appears as a reference <c>type</c> (<c>ssh-key-ref-v0</c>).</summary>
    SshKey = 3,

    /// <summary>A host group.</summary>
    HostGroup = 4,

    /// <summary>A tag name; the not-yet-adopted <c>updatedByScopeId</c> is null.</summary>
    Tag = 5,

    /// <summary>A host&#8203;&ndash;&#8203;tag link: composite id <c>{hostId, tagId}</c>.</summary>
    HostTag = 6,

    /// <summary>A host&#8203;&ndash;&#8203;credential link: composite id <c>{hostId, credentialId, profileId}</c>.</summary>
    HostCredential = 7,

    /// <summary>A snippet.</summary>
    Snippet = 8,

    /// <summary>A port-forward record.</summary>
    PortForward = 9,

    /// <summary>A known-host SSH key: composite id <c>{hostKeyId}</c>; record id <c>host-key-ref-v0</c>.</summary>
    KnownHostKey = 10,

    /// <summary>A connection-log entry: digest-objected; its digest-derived record id is the <c>objectRef</c>.</summary>
    ConnectionLogEntry = 11,

    /// <summary>An activity-log entry: <b>inline-only</b> (a push carrying an <c>objectRef</c> is invalid).</summary>
    ActivityLogEntry = 12,

    /// <summary>An object store: record id <c>object-store-v0</c>; its references an authoritative digest map.</summary>
    ObjectStore = 13
}
