namespace CalraVo.Contracts;

/// <summary>
/// Read model for a team card / list row. Includes the CURRENT caller's role
/// in <see cref="Role"/>, not the team's owner role (both per-user and
/// per-team counts are intentionally denormalised so this can render to the
/// UI without a second round-trip).
/// </summary>
public sealed record TeamSummary(
    Guid TeamId,
    string Name,
    string Slug,
    string? Description,
    TeamMemberRole Role,
    int MemberCount,
    int VaultCount,
    DateTimeOffset CreatedAt);

/// <summary>
/// Create new team. <see cref="TeamId"/> is client-generated (Ulid-style scheme,
/// in this case the row's PK). <see cref="Slug"/> stays plain kebab-case.
/// </summary>
public sealed record CreateTeamRequest(
    Guid TeamId,
    string Name,
    string Slug,
    string? Description);

/// <summary>Update an existing team's name / description. Slug is immutable.</summary>
public sealed record UpdateTeamRequest(
    string Name,
    string? Description);

/// <summary>
/// Hand the team to another user. Owner only. The endpoint auto-grants the old
/// owner an admin role on the team (OTS code-recommended divergence).
/// </summary>
public sealed record TransferTeamOwnershipRequest(Guid UserId);
