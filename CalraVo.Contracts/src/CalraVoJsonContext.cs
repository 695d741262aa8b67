/*
 * Declares a System.Text.Json context whose source generator emits serialization metadata at build
 * time for each contract type listed, so these request, response and sync types can be read and
 * written without runtime reflection. The class is partial because the generator supplies its
 * members. Each list shape is registered separately from its element type, since only types named
 * here get metadata from this context. Serializing an unlisted type through this context fails.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

// These options apply to every listed type. For example, a property named DisplayName is written
// as "displayName". Because number handling is strict, a quoted "5" for an int property is
// rejected when reading. Null properties are left out when writing, and enums are written as their
// member names rather than numbers.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.Strict, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(MetaResponse))]
[JsonSerializable(typeof(global::CalraVo.Contracts.CalraVoConfiguration))]
[JsonSerializable(typeof(global::CalraVo.Contracts.MeResponse))]
[JsonSerializable(typeof(global::CalraVo.Contracts.EnrollmentRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.KeyStatement))]
[JsonSerializable(typeof(global::CalraVo.Contracts.EnrollmentResponse))]
[JsonSerializable(typeof(global::CalraVo.Contracts.RegisterDeviceRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.RegisterDeviceResponse))]
[JsonSerializable(typeof(global::CalraVo.Contracts.DirectoryEntry))]
[JsonSerializable(typeof(IReadOnlyList<global::CalraVo.Contracts.DirectoryEntry>))]
[JsonSerializable(typeof(global::CalraVo.Contracts.VaultSummary))]
[JsonSerializable(typeof(global::CalraVo.Contracts.TeamSummary))]
[JsonSerializable(typeof(IReadOnlyList<global::CalraVo.Contracts.TeamSummary>))]
[JsonSerializable(typeof(global::CalraVo.Contracts.CreateTeamRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.UpdateTeamRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.TransferTeamOwnershipRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.TeamMemberSummary))]
[JsonSerializable(typeof(IReadOnlyList<global::CalraVo.Contracts.TeamMemberSummary>))]
[JsonSerializable(typeof(global::CalraVo.Contracts.AddTeamMemberRequest))]
[JsonSerializable(typeof(global::CalraVo.Contracts.ChangeTeamMemberRoleRequest))]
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
public sealed partial class CalraVoJsonContext : JsonSerializerContext;
