namespace CalraVo.Contracts;

/// <summary>
/// Issues (or re-issues) a grant of a vault to a recipient. The vault key is wrapped to the
/// recipient's public keys.
/// </summary>
public sealed record IssueVaultGrantRequest(
    Guid RecipientUserId,
    byte[] RecipientKeyFingerprint,
    uint KeyGeneration,
    byte[] WrappedVaultKey,
    byte[] KeyLogHead,
    byte[] GrantSignature,
    DateTimeOffset GrantedAt);
