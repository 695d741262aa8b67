using CalraVo.Client.Storage;

namespace CalraVo.Client.Session;

/// <summary>What happened when the user tried to unlock.</summary>
public sealed record UnlockOutcome(
    UnlockStatus Status,
    VaultSession? Session,
    string Message)
{
    /// <summary>True when <see cref="Session"/> holds a working key hierarchy.</summary>
    public bool IsUnlocked => Status == UnlockStatus.Unlocked && Session is not null;
}
