namespace CalraVo.Client.Api;

/// <summary>
/// What <see cref="KeyLogAudit.Verify"/> found about a recipient's key. Zero is not
/// <see cref="Verified"/>, so a default value never passes as verified.
/// </summary>
public enum RecipientVerdict
{
    ChainBroken = 0,
    NotFound = 1,
    FingerprintMismatch = 2,
    NotEnrolled = 3,
    Superseded = 4,
    NotInKeyLog = 5,
    Verified = 6,
}
