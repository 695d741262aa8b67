/*
 * Registers the request, response and record types of the API contracts with the System.Text.Json
 * source generator, so it can emit serialization metadata for each one at build time instead of
 * relying on runtime reflection. The class is partial with an empty body because the generator
 * supplies its members. Collection shapes are listed separately as IReadOnlyList of entries,
 * teams, members and relay sessions so that those lists can be serialized as top-level values; any
 * new contract type must be added here to get generated metadata.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

// These options apply to every registered type. Strict number handling writes numbers as JSON
// numbers and rejects quoted numbers such as "5" on read. Null properties are left out of the
// output, and property names are camel-cased, so a property named VaultId becomes "vaultId". Enums
// are written by member name instead of their integer value. Changing any of these options changes
// the wire format for all contracts at once.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.Strict, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]

// Meta
[System.Text.Json.Serialization.JsonSerializable(typeof(MetaResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CalraVoConfiguration))]

// Account enrolment + devices
[System.Text.Json.Serialization.JsonSerializable(typeof(MeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnrollmentRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeyStatement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnrollmentResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RegisterDeviceRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RegisterDeviceResponse))]

// Directory + vaults
[System.Text.Json.Serialization.JsonSerializable(typeof(DirectoryEntry))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyList<DirectoryEntry>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultSummary))]

// Teams
[System.Text.Json.Serialization.JsonSerializable(typeof(TeamSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyList<TeamSummary>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateTeamRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateTeamRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TransferTeamOwnershipRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TeamMemberSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyList<TeamMemberSummary>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AddTeamMemberRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ChangeTeamMemberRoleRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateTeamVaultRequest))]

// Vaults, grants, rekey, key custody
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateVaultRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IssueVaultGrantRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RekeyVaultRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultGrantsResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeyLogPage))]

// Sync
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPullRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPullResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPushRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPushResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncChange))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPlaintextFields))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultEvent))]

// Relay
[System.Text.Json.Serialization.JsonSerializable(typeof(RelayTicketRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RelayTicketResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RelaySessionSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyList<RelaySessionSummary>))]
public sealed partial class CalraVoJsonContext : JsonSerializerContext;
