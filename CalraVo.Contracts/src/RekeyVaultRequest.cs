namespace CalraVo.Contracts;

/// <summary>
/// Carries the wrapped vault key of a new vault-key generation together with its grant signature.
/// </summary>
public sealed record RekeyVaultRequest(
    uint KeyGeneration,
    byte[] WrappedVaultKey,
    byte[] GrantSignature,
    DateTimeOffset GrantedAt);
