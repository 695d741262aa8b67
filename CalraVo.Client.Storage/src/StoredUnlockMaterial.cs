/*
 * Holds one user's unlock data for a server: identity fields, the wrapped private key with its KDF
 * parameters and key generation, and an optional device-wrapped key with its device id.
 */
using CalraVo.Contracts;

namespace CalraVo.Client.Storage;

public sealed record StoredUnlockMaterial(
    string ServerUrl,
    Guid UserId,
    string Issuer,
    string Subject,
    string Email,
    string DisplayName,
    uint KeyGeneration,
    byte[] WrappedPrivateKey,
    KdfParameters KdfParameters,
    DateTimeOffset UpdatedAt,
    byte[]? DeviceWrappedPrivateKey = null,
    Guid? DeviceId = null);
