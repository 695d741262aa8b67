namespace CalraVo.Crypto;

/// <summary>
/// What a wrapped vault key is for, as far as the server can tell. Handed to the server with the
/// grant, checked against the server record's <c>access_purpose</c> byte, and never inside the
/// envelope — the same redundancy <see cref="AadDescriptor"/> uses for addressing.
/// </summary>
public enum GrantPurpose : byte
{
    /// <summary>
    /// The value 0 is the default of a byte-backed enum, so an unset purpose reads as Unspecified
    /// rather than as a real purpose.
    /// </summary>
    Unspecified = 0,

    /// <summary>A member's standing grant — the only kind before the protocol grew anything else.</summary>
    Member = 1,

    Recovery = 2,

    Escrow = 3,
}
