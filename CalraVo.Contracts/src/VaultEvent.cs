namespace CalraVo.Contracts;

/// <summary>
/// One message of the change-push stream. <see cref="Type"/> is one of <see cref="VaultEventKinds"/>;
/// the other members carry the <c>vault.changed</c> body and are null for the other types.
/// </summary>
public sealed record VaultEvent(
    string Type,
    Guid? VaultId,
    long? ChangeSequence,
    uint? KeyGeneration,
    DateTimeOffset? OccurredAt,
    string? Detail);
