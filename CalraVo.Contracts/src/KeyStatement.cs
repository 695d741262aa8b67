namespace CalraVo.Contracts;

/// <summary>
/// The public statement of a user key: the OIDC identity it binds to, both public keys and
/// the key generation. Its canonical encoding is signed and hashed into the binding nonce.
/// </summary>
public sealed record KeyStatement(
    int Version,
    string Issuer,
    string Subject,
    string Email,
    byte[] EncryptionPublicKey,
    byte[] SigningPublicKey,
    int KeyGeneration,
    DateTimeOffset CreatedAt,
    string DeviceName);
