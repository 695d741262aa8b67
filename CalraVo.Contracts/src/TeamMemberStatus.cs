namespace CalraVo.Contracts;

/// <summary>
/// A team membership's lifecycle status. Terminal state is
/// durable: a departed member re-enters only through a fresh email
/// invitation — no auto re-adoption.
/// </summary>
public enum TeamMemberStatus
{
    /// <summary>The sentinel for a missing wire status (an additive enum's zero value, hidden from the codegen template dumps).</summary>
    Unspecified = 0,

    /// <summary>A pending email invitation (no GitHub account exists yet).</summary>
    Invited = 1,

    /// <summary>An active membership.</summary>
    Active = 2,

    /// <summary>A terminal membership (departed/revoked) — no grants flow to it.</summary>
    Revoked = 3
}
