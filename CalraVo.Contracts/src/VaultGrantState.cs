namespace CalraVo.Contracts;

/// <summary>
/// A vault's share-grant recipient state. There is no
/// "recipient revoked at rekey" state: a revoked recipient gets no row at a
/// rekey — their revocation is carried by the grant-revokes written into the
/// rekey revision, and they simply lose access.
/// </summary>
public enum VaultGrantState
{
    /// <summary>The sentinel for a missing <c>state</c> (an additive enum's zero value; the server rejects it).</summary>
    Unspecified = 0,

    /// <summary>Wrapped at the vault's current key generation.</summary>
    Active = 1,

    /// <summary>Wrapped at an older generation; needs a fresh-generation wrap before reading advances.</summary>
    AwaitingRewrap = 2,

    /// <summary>Terminal: access revoked (retirement, or the account's other channel went inactive first). The row stays, tombstone-shaped.</summary>
    Revoked = 3
}
