namespace CalraVo.Contracts;

/// <summary>
/// Creates a team vault. The <see cref="WrappedVaultKey"/> and <see cref="GrantSignature"/> of the first grant
/// are produced by the client.
/// </summary>
public sealed record CreateTeamVaultRequest(
    Guid VaultId,
    string Name,
    byte[] WrappedVaultKey,
    byte[] GrantSignature,
    DateTimeOffset GrantedAt);
