namespace CalraVo.Contracts;

/// <summary>
/// The signed-in account as the server knows it. Before enrollment <see cref="EnrollmentRequired"/>
/// is true and the key fields are null; after it they echo the enrollment and
/// <see cref="Vaults"/> lists every vault the user can reach.
/// </summary>
public sealed record MeResponse(
    Guid UserId,
    string Issuer,
    string Subject,
    string Email,
    string DisplayName,
    bool EnrollmentRequired,
    int? KeyGeneration,
    byte[]? WrappedPrivateKey,
    KdfParameters? KdfParameters,
    IReadOnlyList<VaultSummary> Vaults);
