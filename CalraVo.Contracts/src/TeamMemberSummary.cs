namespace CalraVo.Contracts;

/// <summary>
/// Read model for the team members list. Excludes the GCM ciphertext co-location
/// by design (fetched separately through GET /teams/{id}/members/{uid}/wrapped-key
/// because the access URI must already be known).
/// </summary>
public sealed record TeamMemberSummary(
    Guid UserId,
    string Email,
    string? DisplayName,
    TeamMemberRole Role,
    TeamMemberStatus Status,
    bool IsEnrolled,
    DateTimeOffset? JoinedAt,
    DateTimeOffset? LastActiveAt = null);
