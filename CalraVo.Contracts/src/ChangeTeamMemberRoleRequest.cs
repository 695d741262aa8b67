/*
 * Carries only the new role to assign in a team member role change.
 */
namespace CalraVo.Contracts;

public sealed record ChangeTeamMemberRoleRequest(TeamMemberRole Role);
