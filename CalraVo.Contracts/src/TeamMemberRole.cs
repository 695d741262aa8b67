namespace CalraVo.Contracts;

/// <summary>
/// A team member's role. Numeric and privilege-ordered — the
/// server's rank during its invalid-team-grant check; the numbers are
/// persisted and wire-visible.
/// </summary>
public enum TeamMemberRole
{
    /// <summary>The sentinel for a missing or unknown wire role (an additive enum's zero value, hidden from the codegen template dumps).</summary>
    Unspecified = 0,

    /// <summary>The lowest privilege.</summary>
    Viewer = 10,

    /// <summary>The team-membership member role; also the general invitation role.</summary>
    Member = 20,

    /// <summary>A team administrator (grant-as-admin).</summary>
    Admin = 30,

    /// <summary>The highest privilege — exactly one per team; owner rows are never serializable as an access role.</summary>
    Owner = 40
}
