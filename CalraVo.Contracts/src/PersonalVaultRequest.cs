namespace CalraVo.Contracts;

/// <summary>The personal vault created together with an enrollment.</summary>
public sealed record PersonalVaultRequest(
    Guid VaultId,
    string Name,
    byte[] WrappedVaultKey,
    byte[] GrantSignature,
    DateTimeOffset GrantedAt);
