namespace CalraVo.Contracts;

/// <summary>
/// A vault as seen by the caller: <see cref="WrappedVaultKey"/> is the wrap addressed to this user
/// at <see cref="KeyGeneration"/>, <see cref="PriorKeyWraps"/> this user's wraps at older generations.
/// </summary>
public sealed record VaultSummary(
    Guid VaultId,
    string Name,
    bool IsPersonal,
    Guid? TeamId,
    uint KeyGeneration,
    int Permissions,
    byte[] WrappedVaultKey,
    bool RekeyRequired,
    IReadOnlyList<VaultKeyWrap> PriorKeyWraps);

/// <summary>The caller's vault key wrap at one older key generation.</summary>
public sealed record VaultKeyWrap(uint KeyGeneration, byte[] WrappedKey);
