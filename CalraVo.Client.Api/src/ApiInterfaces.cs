/*
 * Declares the client's server API as six interfaces split by area: account and devices, vault
 * sync, teams, the user directory with its key log, vault administration and grants, and relay
 * tickets. Every call is asynchronous and takes a CancellationToken, and requests and responses
 * are types from CalraVo.Contracts. A call about one device, vault, team, user or host takes that
 * Guid as a separate argument ahead of any request body. The interfaces keep no state and set no
 * order of calls among themselves.
 */
using CalraVo.Contracts;

namespace CalraVo.Client.Api;

/// <summary>The signed-in account: its profile and vaults, enrollment and devices.</summary>
public interface IAccountApi
{
    Task<MeResponse> GetMeAsync(CancellationToken cancellationToken);
    Task<EnrollmentResponse> EnrollAsync(EnrollmentRequest request, CancellationToken cancellationToken);
    Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Answers with a bool instead of a response body, as do the archive, remove and delete calls
    /// below.
    /// </summary>
    Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken);
}

/// <summary>Pull and push of one vault's changes.</summary>
public interface ISyncApi
{
    /// <summary>
    /// Both sync calls name the vault by id apart from the request, so one request shape serves
    /// every vault.
    /// </summary>
    Task<SyncPullResponse> SyncPullAsync(Guid vaultId, SyncPullRequest request, CancellationToken cancellationToken);
    Task<SyncPushResponse> SyncPushAsync(Guid vaultId, SyncPushRequest request, CancellationToken cancellationToken);
}

/// <summary>Teams, their members and their vaults.</summary>
public interface ITeamApi
{
    Task<IReadOnlyList<TeamSummary>> ListTeamsAsync(CancellationToken cancellationToken);
    Task<TeamSummary> CreateTeamAsync(CreateTeamRequest request, CancellationToken cancellationToken);
    Task<TeamSummary> UpdateTeamAsync(Guid teamId, UpdateTeamRequest request, CancellationToken cancellationToken);
    Task<bool> ArchiveTeamAsync(Guid teamId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns no body, so a caller that shows the team must read it again, for example through
    /// ListTeamsAsync.
    /// </summary>
    Task TransferTeamOwnershipAsync(Guid teamId, TransferTeamOwnershipRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<TeamMemberSummary>> ListTeamMembersAsync(Guid teamId, CancellationToken cancellationToken);
    Task<TeamMemberSummary> AddTeamMemberAsync(Guid teamId, AddTeamMemberRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// A member is named by team id and user id together; the new role travels in the request.
    /// </summary>
    Task<TeamMemberSummary> ChangeTeamMemberRoleAsync(Guid teamId, Guid userId, ChangeTeamMemberRoleRequest request, CancellationToken cancellationToken);
    Task<bool> RemoveTeamMemberAsync(Guid teamId, Guid userId, CancellationToken cancellationToken);
    Task<VaultSummary> CreateTeamVaultAsync(Guid teamId, CreateTeamVaultRequest request, CancellationToken cancellationToken);
}

/// <summary>The user directory and the key log that vouches for it.</summary>
public interface IDirectoryApi
{
    /// <summary>
    /// An address lookup returns a list, so it can match several entries or none, while
    /// LookupByIdAsync returns one entry or null.
    /// </summary>
    Task<IReadOnlyList<DirectoryEntry>> LookupByEmailAsync(string email, CancellationToken cancellationToken);
    Task<DirectoryEntry?> LookupByIdAsync(Guid userId, CancellationToken cancellationToken);
    /// <summary>
    /// Reads the key log one page at a time, starting after the given sequence number; a null limit
    /// leaves the page size unset.
    /// </summary>
    Task<KeyLogPage> ReadKeyLogAsync(long afterSequence, int? limit, CancellationToken cancellationToken);
}

/// <summary>Vault administration and the grants of a vault's key.</summary>
public interface IVaultGrantApi
{
    Task<VaultSummary> RenameVaultAsync(Guid vaultId, UpdateVaultRequest request, CancellationToken cancellationToken);
    Task<bool> DeleteVaultAsync(Guid vaultId, CancellationToken cancellationToken);
    Task<VaultGrantsResponse> ListVaultGrantsAsync(Guid vaultId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns no body; the grants as they now stand come from ListVaultGrantsAsync.
    /// </summary>
    Task IssueVaultGrantAsync(Guid vaultId, IssueVaultGrantRequest request, CancellationToken cancellationToken);
    Task<VaultSummary> RekeyVaultAsync(Guid vaultId, RekeyVaultRequest request, CancellationToken cancellationToken);
    Task<bool> RevokeVaultGrantAsync(Guid vaultId, Guid userId, CancellationToken cancellationToken);
}

/// <summary>Tickets for SSH through the server's relay.</summary>
public interface IRelayApi
{
    Task<RelayTicketResponse> IssueRelayTicketAsync(Guid hostId, CancellationToken cancellationToken);
}
