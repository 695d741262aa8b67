using System;
using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

/// <summary>
/// One active grant as described to the vault's owner:
/// the recipient's ACCOUNT ID and display fields (no email elsewhere), the
/// key generation the recipient is wrapped under, the recipient's state
/// (pending / active — behind-generation recipients are the ones needing a
/// fresh-generation wrap, i.e. the rekey set), who granted access and when.
/// </summary>
/// <param name="RecipientUserId">The recipient's account ID.</param>
/// <param name="Email">The recipient's locator email key (returned ONLY in an owner's grants listing, for identification).</param>
/// <param name="DisplayName">The recipient's display name, or null.</param>
/// <param name="KeyGeneration">The key generation the recipient is wrapped under.</param>
/// <param name="State">Active or AwaitingRewrap.</param>
/// <param name="GranterUserId">Who granted access.</param>
/// <param name="CreatedAt">Grant time (UTC).</param>
/// <param name="RevokedAt">Always null here (only active grants are listed); carried for debugging.</param>
public sealed record VaultGrantSummary(
    [property: JsonPropertyName("recipientUserId")] System.Guid RecipientUserId,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("keyGeneration")] uint KeyGeneration,
    [property: JsonPropertyName("state")] VaultGrantState State,
    [property: JsonPropertyName("granterUserId")] System.Guid GranterUserId,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("revokedAt")] DateTimeOffset? RevokedAt);
