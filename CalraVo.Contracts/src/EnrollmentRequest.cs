namespace CalraVo.Contracts;

/// <summary>
/// Everything required to enroll a new user key: the key statement and its signature,
/// the password-wrapped private key blob, the personal vault request, the first device
/// enrollment, the recovery wrap, and the identity provider token.
/// </summary>
public sealed record EnrollmentRequest(
    KeyStatement Statement,
    byte[] StatementSignature,
    string IdentityProviderToken,
    byte[] WrappedPrivateKey,
    KdfParameters KdfParameters,
    byte[] DevicePublicKey,
    byte[] DeviceWrappedPrivateKey,
    byte[] RecoveryWrappedPrivateKey,
    KdfParameters RecoveryKdfParameters,
    PersonalVaultRequest PersonalVault);
