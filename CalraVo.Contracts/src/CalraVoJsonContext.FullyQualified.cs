/*
 * Serializes the CalraVo contract types with System.Text.Json through compile-time source
 * generation rather than runtime reflection. The class-level attributes set shared options:
 * camelCase property names, numbers that must be real JSON numbers, null properties left out of
 * output, and enums written as their names. Each JsonSerializable attribute gives the generator
 * one root type to emit metadata for, and the generator fills in the rest of this partial class.
 */
namespace CalraVo.Contracts;

// Callers must pass this context's type info to the serializer to get these options; the
// serializer's defaults would use different naming and enum handling. Strict number handling makes
// reading fail on a value such as "42" in quotes where a number is expected. A new contract type
// needs its own JsonSerializable line, or this context has no metadata for it. Lists returned
// directly are registered as IReadOnlyList<T>. The registered and requested types must match, so a
// List<T> or array of the same element type is a different root.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(MetaResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CalraVoConfiguration))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnrollmentRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeyStatement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnrollmentResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RegisterDeviceRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RegisterDeviceResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DirectoryEntry))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<DirectoryEntry>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TeamSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TeamSummary>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateTeamRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateTeamRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TransferTeamOwnershipRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TeamMemberSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TeamMemberSummary>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AddTeamMemberRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ChangeTeamMemberRoleRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateTeamVaultRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateVaultRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IssueVaultGrantRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RekeyVaultRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultGrantsResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeyLogPage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPullRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPullResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPushRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPushResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncChange))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncPlaintextFields))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VaultEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RelayTicketRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RelayTicketResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RelaySessionSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<RelaySessionSummary>))]
public sealed partial class CalraVoJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
