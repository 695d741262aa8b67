// Stands in for the CalraVo server's store: the accounts, key log, vaults with their per-user key
// wraps and synced records, teams, and the sign-in and relay credentials it has handed out. All of
// it lives in memory, behind one lock, for as long as the process runs.
using System.Threading.Channels;
using CalraVo.Contracts;

namespace CalraVoServer.StandIn;

internal sealed class User
{
    public required Guid Id { get; init; }
    public required string Issuer { get; init; }
    public required string Subject { get; init; }
    public required string Email { get; init; }
    public required string DisplayName { get; init; }
    public Enrollment? Enrollment { get; set; }
    public Dictionary<Guid, RegisterDeviceRequest> Devices { get; } = [];
}

internal sealed record Enrollment(EnrollmentRequest Request, byte[] Fingerprint, long KeyLogSequence);

/// <summary>One user's standing in a vault: the vault key wrapped to them at each generation they hold.</summary>
internal sealed class Grant(Guid granterUserId, DateTimeOffset createdAt)
{
    public Guid GranterUserId { get; } = granterUserId;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public SortedDictionary<uint, byte[]> Wraps { get; } = [];
}

internal sealed class Vault
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public bool IsPersonal { get; init; }
    public Guid? TeamId { get; init; }
    public uint KeyGeneration { get; set; } = 1;
    public bool RekeyRequired { get; set; }
    public Dictionary<Guid, Grant> Grants { get; } = [];
    public Dictionary<(SyncEntityType, Guid), SyncChange> Records { get; } = [];
    public Dictionary<Guid, SyncPushResult> Applied { get; } = [];
    public long Sequence { get; set; }
}

internal sealed class Team
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string Slug { get; init; }
    public string? Description { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    public bool Archived { get; set; }
    public Dictionary<Guid, TeamMember> Members { get; } = [];
}

internal sealed record TeamMember(TeamMemberRole Role, DateTimeOffset JoinedAt);

internal sealed record PendingCode(User User, string ClientId, string RedirectUri, string Challenge, string Scope, string? Nonce, DateTimeOffset Expires);

internal sealed record AccessToken(User User, DateTimeOffset Expires);

internal sealed record RelayTicket(string Host, int Port, DateTimeOffset Expires);

internal sealed class StandInState
{
    public Lock Gate { get; } = new();
    public Dictionary<Guid, User> Users { get; } = [];
    public Dictionary<string, User> UsersByEmail { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<KeyLogRecord> KeyLog { get; } = [];
    public Dictionary<Guid, Vault> Vaults { get; } = [];
    public Dictionary<Guid, Team> Teams { get; } = [];
    public Dictionary<string, PendingCode> Codes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, AccessToken> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, User> RefreshTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, RelayTicket> RelayTickets { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, List<Channel<VaultEvent>>> Listeners { get; } = [];

    /// <summary>Call under <see cref="Gate"/>: hands a notice to every open event stream of these users.</summary>
    public void Notify(IEnumerable<Guid> userIds, VaultEvent notice)
    {
        foreach (var userId in userIds)
        {
            foreach (var listener in Listeners.GetValueOrDefault(userId) ?? [])
            {
                listener.Writer.TryWrite(notice);
            }
        }
    }
}
