using System.Text.Json.Serialization;

#nullable disable

namespace CalraVo.Contracts
{
    /// <summary>
    /// Source-generated JSON context for trimming and AOT safety.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        NumberHandling = JsonNumberHandling.Strict,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(MetaResponse))]
    [JsonSerializable(typeof(CalraVoConfiguration))]
    [JsonSerializable(typeof(MeResponse))]
    [JsonSerializable(typeof(EnrollmentRequest))]
    [JsonSerializable(typeof(KeyStatement))]
    [JsonSerializable(typeof(EnrollmentResponse))]
    [JsonSerializable(typeof(RegisterDeviceRequest))]
    [JsonSerializable(typeof(RegisterDeviceResponse))]
    [JsonSerializable(typeof(DirectoryEntry))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<DirectoryEntry>))]
    [JsonSerializable(typeof(VaultSummary))]
    [JsonSerializable(typeof(TeamSummary))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TeamSummary>))]
    [JsonSerializable(typeof(CreateTeamRequest))]
    [JsonSerializable(typeof(UpdateTeamRequest))]
    [JsonSerializable(typeof(TransferTeamOwnershipRequest))]
    [JsonSerializable(typeof(TeamMemberSummary))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TeamMemberSummary>))]
    [JsonSerializable(typeof(AddTeamMemberRequest))]
    [JsonSerializable(typeof(ChangeTeamMemberRoleRequest))]
    [JsonSerializable(typeof(CreateTeamVaultRequest))]
    [JsonSerializable(typeof(UpdateVaultRequest))]
    [JsonSerializable(typeof(IssueVaultGrantRequest))]
    [JsonSerializable(typeof(RekeyVaultRequest))]
    [JsonSerializable(typeof(VaultGrantsResponse))]
    [JsonSerializable(typeof(KeyLogPage))]
    [JsonSerializable(typeof(SyncPullRequest))]
    [JsonSerializable(typeof(SyncPullResponse))]
    [JsonSerializable(typeof(SyncPushRequest))]
    [JsonSerializable(typeof(SyncPushResponse))]
    [JsonSerializable(typeof(SyncChange))]
    [JsonSerializable(typeof(SyncPlaintextFields))]
    [JsonSerializable(typeof(VaultEvent))]
    [JsonSerializable(typeof(RelayTicketRequest))]
    [JsonSerializable(typeof(RelayTicketResponse))]
    [JsonSerializable(typeof(RelaySessionSummary))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<RelaySessionSummary>))]
    public sealed partial class CalraVoJsonContext : JsonSerializerContext
    {
    }
}
