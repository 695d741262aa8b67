namespace CalraVo.Contracts;

/// <summary>
/// One directory entry: the public material a client needs to encrypt to and verify
/// from a given user.
/// </summary>
public sealed record DirectoryEntry(
    Guid UserId,
    string Email,
    string DisplayName,
    byte[] EncryptionPublicKey,
    byte[] SigningPublicKey,
    byte[] Fingerprint,
    int KeyGeneration,
    long KeyLogSequence);
