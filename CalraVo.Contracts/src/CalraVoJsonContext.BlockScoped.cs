/*
 * Supplies compile-time generated System.Text.Json metadata for the service's request, response
 * and event contracts, so they can be serialized without runtime reflection. The source generator
 * fills in the partial class from the attributes below. Only types named there, plus the types
 * reachable from them, get generated metadata.
 */
#nullable enable

namespace CalraVo.Contracts
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    // These options apply to every listed type. Property names are written in camelCase. A number
    // given as a quoted string is rejected when reading. Null-valued properties are left out when
    // writing, so readers must treat an absent property as null. Enums are written as names
    // instead of integers. The IReadOnlyList entries are listed separately so that top-level JSON
    // arrays of those types also get metadata.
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
    [JsonSerializable(typeof(IReadOnlyList<DirectoryEntry>))]
    [JsonSerializable(typeof(VaultSummary))]
    [JsonSerializable(typeof(TeamSummary))]
    [JsonSerializable(typeof(IReadOnlyList<TeamSummary>))]
    [JsonSerializable(typeof(CreateTeamRequest))]
    [JsonSerializable(typeof(UpdateTeamRequest))]
    [JsonSerializable(typeof(TransferTeamOwnershipRequest))]
    [JsonSerializable(typeof(TeamMemberSummary))]
    [JsonSerializable(typeof(IReadOnlyList<TeamMemberSummary>))]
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
    [JsonSerializable(typeof(IReadOnlyList<RelaySessionSummary>))]
    public sealed partial class CalraVoJsonContext : JsonSerializerContext
    {
    }
}
