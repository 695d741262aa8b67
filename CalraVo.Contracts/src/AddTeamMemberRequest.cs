/*
 * Carries the user, team role and an optional email, which defaults to null, for adding a team
 * member.
 */
namespace CalraVo.Contracts;

public sealed record AddTeamMemberRequest(
    Guid UserId,
    TeamMemberRole Role,
    string? Email = null);
