/*
 * Declares the records exchanged by a sync protocol. A push request sends a list of SyncChange
 * operations and gets back one SyncPushResult per operation plus a cursor. A pull response returns
 * SyncChange entries with a next cursor and a hasMore flag. The same SyncChange shape travels both
 * ways, and a push result can carry one back as the server's copy of an entity.
 */
using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

/// <summary>
/// Bytes travel Base64-encoded in a string, and every member is nullable, so an absent JSON field
/// deserializes to null.
/// </summary>
public sealed record KeyLogPage(
    [property: JsonPropertyName("version")] int? Version,
    [property: JsonPropertyName("nextOffset")] long? NextOffset,
    [property: JsonPropertyName("bytesBase64")] string? BytesBase64);

public sealed record SyncPullRequest(
    [property: JsonPropertyName("includeEncryptedFields")] bool? IncludeEncryptedFields);

public sealed record SyncPullResponse(
    [property: JsonPropertyName("changes")] IReadOnlyList<SyncChange>? Changes,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc);

public sealed record SyncPushRequest(
    [property: JsonPropertyName("operations")] IReadOnlyList<SyncChange>? Operations);

/// <summary>
/// It has no JsonPropertyName attributes, so its JSON member names come from the serializer's
/// naming policy.
/// </summary>
public sealed record SyncPushResponse(
    IReadOnlyList<SyncPushResult> Results,
    string Cursor);

/// <summary>
/// OperationId and EntityId are non-nullable Guids, so an absent field yields Guid.Empty rather
/// than null.
/// </summary>
public sealed record SyncChange(
    [property: JsonPropertyName("operationId")] Guid OperationId,
    [property: JsonPropertyName("entityType")] string? EntityType,
    [property: JsonPropertyName("entityId")] Guid EntityId,
    [property: JsonPropertyName("operation")] string? Operation,
    [property: JsonPropertyName("changeSequence")] long? ChangeSequence,
    [property: JsonPropertyName("baseVersion")] int? BaseVersion,
    [property: JsonPropertyName("version")] int? Version,
    [property: JsonPropertyName("occurredAtUtc")] DateTimeOffset OccurredAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc,
    [property: JsonPropertyName("encryptedFields")] string? EncryptedFields,
    [property: JsonPropertyName("encryptionKeyVersion")] int? EncryptionKeyVersion,
    [property: JsonPropertyName("plaintextFields")] SyncPlaintextFields? PlaintextFields);

public sealed record SyncPlaintextFields(EnrollmentCredentialReference? EnrollmentCredential);

public sealed record SyncPushResult(
    Guid OperationId,
    SyncOperationStatus Status,
    int? Version,
    long? ChangeSequence,
    SyncChange? ServerEntity,
    string? Detail);
