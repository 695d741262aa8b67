namespace CalraVo.Contracts;

/// <summary>
/// An item's sealed body: the envelope, the data key wrapped under the vault key of
/// <see cref="KeyGeneration"/>, the data key's id and the AAD layout version.
/// </summary>
public sealed record EncryptedPayload(
    byte[] Envelope,
    byte[] WrappedDataKey,
    Guid DataKeyId,
    uint KeyGeneration,
    byte AadVersion);
