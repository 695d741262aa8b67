using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

/// <summary>
/// A vault's active grants: the described vault's key
/// generation and whether a rekey is pending (the server has detected roster
/// or grant drift since the last rekey / vault creation), plus one
/// <see cref="VaultGrantSummary"/> per active grant, oldest first. Owner only.
/// </summary>
/// <param name="VaultId">The vault.</param>
/// <param name="KeyGeneration">The vault's current key generation.</param>
/// <param name="RekeyRequired">True when the server has detected a pending rekey.</param>
/// <param name="Grants">The active grants, oldest first.</param>
public sealed record VaultGrantsResponse(
    [property: JsonPropertyName("vaultId")] System.Guid VaultId,
    [property: JsonPropertyName("keyGeneration")] uint KeyGeneration,
    [property: JsonPropertyName("rekeyRequired")] bool RekeyRequired,
    [property: JsonPropertyName("grants")] IReadOnlyList<VaultGrantSummary> Grants);
