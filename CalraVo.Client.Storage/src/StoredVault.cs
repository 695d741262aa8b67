namespace CalraVo.Client.Storage;

using CalraVo.Contracts;

/// <summary>
/// A vault row in local storage. <see cref="WrappedVaultKey"/> is the
/// current-generation vault key sealed for this device; during an in-grace rekey
/// it stands alongside <see cref="PriorKeyWraps"/> so cached items stay
/// decryptable while the server catches up.
/// </summary>
public sealed record StoredVault(
    Guid VaultId,
    string Name,
    bool IsPersonal,
    Guid? TeamId,
    uint KeyGeneration,
    int Permissions,
    byte[] WrappedVaultKey,
    bool RekeyRequired,
    IReadOnlyList<VaultKeyWrap>? PriorKeyWraps = null)
{
    private const int WriteFlag = 2;

    /// <summary>
    /// Only the write bit is tested, so any other bits set in Permissions never change this result;
    /// zero permissions yield false.
    /// </summary>
    public bool CanWrite => (Permissions & WriteFlag) == WriteFlag;
}
