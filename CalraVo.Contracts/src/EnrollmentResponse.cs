namespace CalraVo.Contracts;

/// <summary>Result of a successful enrollment.</summary>
public sealed record EnrollmentResponse(
    Guid UserId,
    int KeyGeneration,
    byte[] Fingerprint,
    Guid PersonalVaultId,
    Guid? DeviceId,
    long KeyLogSequence);
