// Stands in for the CalraVo server's teams: create, rename, archive, hand over, members and their
// roles, and team vaults. Removing a member takes away their grants to the team's vaults and marks
// those vaults as wanting a rekey.
using CalraVo.Contracts;
using static CalraVoServer.StandIn.CalraVoServerStandIn;

namespace CalraVoServer.StandIn;

internal static class Teams
{
    public static void Map(RouteGroupBuilder api, StandInState state)
    {
        api.MapGet("/teams", (HttpContext context) =>
        {
            var user = Caller(context);
            lock (state.Gate)
            {
                var teams = state.Teams.Values.Where(t => !t.Archived && t.Members.ContainsKey(user.Id)).Select(t => Summary(state, t, user.Id)).ToList();
                return Results.Json<IReadOnlyList<TeamSummary>>(teams, Json.IReadOnlyListTeamSummary);
            }
        });

        api.MapPost("/teams", async (HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.CreateTeamRequest);
            if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Slug))
            {
                return Problem(400, ProblemCodes.InvalidTeam, "A team needs a name and a slug.");
            }
            var user = Caller(context);
            lock (state.Gate)
            {
                if (state.Teams.ContainsKey(request.TeamId) || state.Teams.Values.Any(t => t.Slug == request.Slug))
                {
                    return Problem(409, ProblemCodes.TeamSlugTaken, "That team id or slug is taken.");
                }
                var now = DateTimeOffset.UtcNow;
                var team = new Team { Id = request.TeamId, Name = request.Name, Slug = request.Slug, Description = request.Description, CreatedAt = now };
                team.Members[user.Id] = new TeamMember(TeamMemberRole.Owner, now);
                state.Teams[team.Id] = team;
                return Results.Json(Summary(state, team, user.Id), Json.TeamSummary);
            }
        });

        var teams = api.MapGroup("/teams/{teamId:guid}");

        teams.MapPut("", async (Guid teamId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.UpdateTeamRequest);
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Admin, out var team) is { } refused)
                {
                    return refused;
                }
                team.Name = request.Name;
                team.Description = request.Description;
                return Results.Json(Summary(state, team, Caller(context).Id), Json.TeamSummary);
            }
        });

        teams.MapDelete("", (Guid teamId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Owner, out var team) is { } refused)
                {
                    return refused;
                }
                if (state.Vaults.Values.Any(v => v.TeamId == teamId))
                {
                    return Problem(409, ProblemCodes.TeamNotEmpty, "The team still has vaults.");
                }
                team.Archived = true;
                return Results.NoContent();
            }
        });

        teams.MapPost("/owner", async (Guid teamId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.TransferTeamOwnershipRequest);
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Owner, out var team) is { } refused)
                {
                    return refused;
                }
                if (!team.Members.TryGetValue(request.UserId, out var heir))
                {
                    return Problem(404, ProblemCodes.NoSuchAccount, "The new owner must be a member.");
                }
                var caller = Caller(context).Id;
                team.Members[caller] = team.Members[caller] with { Role = TeamMemberRole.Admin };
                team.Members[request.UserId] = heir with { Role = TeamMemberRole.Owner };
                return Results.NoContent();
            }
        });

        teams.MapGet("/members", (Guid teamId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Viewer, out var team) is { } refused)
                {
                    return refused;
                }
                var members = team.Members.Select(m => Member(state, m.Key, m.Value)).ToList();
                return Results.Json<IReadOnlyList<TeamMemberSummary>>(members, Json.IReadOnlyListTeamMemberSummary);
            }
        });

        teams.MapPost("/members", async (Guid teamId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.AddTeamMemberRequest);
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Admin, out var team) is { } refused)
                {
                    return refused;
                }
                if (!state.Users.ContainsKey(request.UserId))
                {
                    return Problem(404, ProblemCodes.NoSuchAccount, "No account has that id.");
                }
                if (request.Role is TeamMemberRole.Owner or TeamMemberRole.Unspecified || team.Members.ContainsKey(request.UserId))
                {
                    return Problem(400, ProblemCodes.InvalidTeam, "Add a new member as viewer, member or admin.");
                }
                var member = team.Members[request.UserId] = new TeamMember(request.Role, DateTimeOffset.UtcNow);
                return Results.Json(Member(state, request.UserId, member), Json.TeamMemberSummary);
            }
        });

        teams.MapPut("/members/{userId:guid}/role", async (Guid teamId, Guid userId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.ChangeTeamMemberRoleRequest);
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Admin, out var team) is { } refused)
                {
                    return refused;
                }
                if (!team.Members.TryGetValue(userId, out var member))
                {
                    return Problem(404, ProblemCodes.NoSuchAccount, "Not a member of this team.");
                }
                if (member.Role == TeamMemberRole.Owner)
                {
                    return Problem(409, ProblemCodes.LastTeamOwner, "Hand the team over before changing the owner's role.");
                }
                if (request.Role is TeamMemberRole.Owner or TeamMemberRole.Unspecified)
                {
                    return Problem(400, ProblemCodes.InvalidTeam, "Ownership moves only by handing the team over.");
                }
                member = team.Members[userId] = member with { Role = request.Role };
                return Results.Json(Member(state, userId, member), Json.TeamMemberSummary);
            }
        });

        teams.MapDelete("/members/{userId:guid}", (Guid teamId, Guid userId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                var least = userId == Caller(context).Id ? TeamMemberRole.Viewer : TeamMemberRole.Admin;
                if (Reach(state, teamId, context, least, out var team) is { } refused)
                {
                    return refused;
                }
                if (!team.Members.TryGetValue(userId, out var member))
                {
                    return Problem(404, ProblemCodes.NoSuchAccount, "Not a member of this team.");
                }
                if (member.Role == TeamMemberRole.Owner)
                {
                    return Problem(409, ProblemCodes.LastTeamOwner, "The owner cannot leave; hand the team over first.");
                }
                team.Members.Remove(userId);
                foreach (var vault in state.Vaults.Values.Where(v => v.TeamId == teamId && v.Grants.Remove(userId)))
                {
                    vault.RekeyRequired = true;
                }
                state.Notify([userId], new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.NoContent();
            }
        });

        teams.MapPost("/vaults", async (Guid teamId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.CreateTeamVaultRequest);
            lock (state.Gate)
            {
                if (Reach(state, teamId, context, TeamMemberRole.Member, out _) is { } refused)
                {
                    return refused;
                }
                if (state.Vaults.ContainsKey(request.VaultId) || request.WrappedVaultKey is not { Length: > 0 })
                {
                    return Problem(409, ProblemCodes.VaultConflict, "A vault with this id exists, or the key wrap is missing.");
                }
                var caller = Caller(context).Id;
                var vault = new Vault { Id = request.VaultId, Name = request.Name, TeamId = teamId };
                vault.Grants[caller] = new Grant(caller, DateTimeOffset.UtcNow) { Wraps = { [1] = request.WrappedVaultKey } };
                state.Vaults[vault.Id] = vault;
                return Results.Json(Vaults.Summary(vault, caller), Json.VaultSummary);
            }
        });
    }

    /// <summary>Call under the gate: null when the caller is an active member with at least this role.</summary>
    private static IResult? Reach(StandInState state, Guid teamId, HttpContext context, TeamMemberRole least, out Team team)
    {
        if (!state.Teams.TryGetValue(teamId, out team!) || team.Archived || !team.Members.TryGetValue(Caller(context).Id, out var member))
        {
            return Problem(404, "not-found", "No such team.");
        }
        return member.Role >= least ? null : Problem(403, ProblemCodes.Forbidden, $"This needs the {least} role.");
    }

    private static TeamSummary Summary(StandInState state, Team team, Guid userId) =>
        new(team.Id, team.Name, team.Slug, team.Description, team.Members[userId].Role, team.Members.Count,
            state.Vaults.Values.Count(v => v.TeamId == team.Id), team.CreatedAt);

    private static TeamMemberSummary Member(StandInState state, Guid userId, TeamMember member)
    {
        var user = state.Users[userId];
        return new TeamMemberSummary(
            userId, user.Email, user.DisplayName, member.Role, TeamMemberStatus.Active, user.Enrollment is not null, member.JoinedAt);
    }
}
