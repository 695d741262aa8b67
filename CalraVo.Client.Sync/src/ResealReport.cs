namespace CalraVo.Client.Sync;

/// <summary>
/// The outcome of resealing one vault's records under its current key generation.
/// </summary>
public sealed record ResealReport(
    Guid VaultId,
    uint KeyGeneration,
    int Resealed,
    int Deferred,
    int Unreadable,
    int Contested)
{
    /// <summary>
    /// Whether no record was left unreadable or contested.
    /// </summary>
    public bool Complete => Unreadable == 0 && Contested == 0;

    /// <summary>
    /// Whether any record was resealed.
    /// </summary>
    public bool MovedAnything => Resealed > 0;
}
