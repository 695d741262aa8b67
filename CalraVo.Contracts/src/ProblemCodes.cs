namespace CalraVo.Contracts;

/// <summary>
/// The stable <c>code</c> member of a v1 ProblemDetails problem. The set grows
/// additively; a client must treat unknown codes as the generic problem for their status.
/// </summary>
public static class ProblemCodes
{
    /// <summary>The type URI base; <c>type</c> is this plus the problem code.</summary>
    public const string TypeBaseUri = "https://problems.example/problems/";

    /// <summary>A push op lost a concurrency race (a stale write or a forged revision). → 409.</summary>
    public const string VaultConflict = "vault-conflict";
    /// <summary>The caller lacks a needed vault/team role, or the account is frozen. → 403.</summary>
    public const string Forbidden = "forbidden";
    /// <summary>A malformed, expired, stale, or invalidated cursor. → 400 (or 409 for a vault reset).</summary>
    public const string InvalidCursor = "invalid-cursor";
    /// <summary>An Idempotency-Key reused with a different body, or a mutation path without one. → 409 / 400.</summary>
    public const string IdempotencyKeyReuse = "idempotency-key-reuse";
    /// <summary>An enrollment-only operation attempted with a normal session. → 428.</summary>
    public const string EnrollmentRequired = "enrollment-required";
    /// <summary>Enrollment attempted on a client already enrolled. → 409.</summary>
    public const string AlreadyEnrolled = "already-enrolled";
    /// <summary>An undecodable token / invalid enrollment credential. → 400 / 401.</summary>
    public const string InvalidEnrollment = "invalid-enrollment";
    /// <summary>The email vs GitHub locator reservation conflict (linking proof). → 409.</summary>
    public const string IdentityBindingInvalid = "identity-binding-invalid";
    /// <summary>The device registration was unusable. → 400.</summary>
    public const string InvalidDeviceRegistration = "invalid-device-registration";
    /// <summary>A undecodable body on a body endpoint. → 400.</summary>
    public const string MalformedRequest = "malformed-request";
    /// <summary>The change-push WebSocket stream is unavailable on this server — the one capability-gated problem. → 501.</summary>
    public const string EventsUnavailable = "events-unavailable";

    // ---- relay ticket + relay teardown ------------------------------------

    /// <summary>The relay target is a literal IP/loopback/private/link-local/broadcast address (including IPv4-mapped IPv6), the relay is disabled or route-filtered, or the relay isn't provisioned (`relay.missing`). → 403.</summary>
    public const string RelayTargetRejected = "relay-target-rejected";
    /// <summary>The ticket is unknown/expired/zombied, its server host is gone/foreign/gone-cutoff, its group-claim target has no active membership, or it was issued under an older crypto `scheme` — the client must re-provision. → 409.</summary>
    public const string RelayTicketInvalid = "relay-ticket-invalid";
    /// <summary>The per-device / per-server-host relay cap would be exceeded. → 429 + Retry-After: 30.</summary>
    public const string RelayLimitReached = "relay-limit-reached";

    /// <summary>The client release is below the server's supported floor. → 426.</summary>
    public const string ClientTooOld = "client-too-old";

    /// <summary>A push batch exceeds the server's size limit. → 413.</summary>
    public const string PushBatchTooLarge = "push-batch-too-large";

    // ---- team problem codes ----------------------------------------------

    /// <summary>A malformed or unknown team role, or an owner-role acquisition attempt. → 400.</summary>
    public const string InvalidTeam = "invalid-team";
    /// <summary>The requested team slug already exists (active or revoked). → 409.</summary>
    public const string TeamSlugTaken = "team-slug-taken";
    /// <summary>The team owner cannot be revoked/demoted while other members remain. → 409.</summary>
    public const string LastTeamOwner = "last-team-owner";
    /// <summary>The team still has non-empty vaults — cancel or move them first. → 409.</summary>
    public const string TeamNotEmpty = "team-not-empty";
    /// <summary>No account matches the requested locator (email / team member). → 404.</summary>
    public const string NoSuchAccount = "no-such-account";

    /// <summary>
    /// The caller's data-access floor for the vault/group is below the team's designated
    /// member role (the team auto-distribution rule): a member may not grant or rewrap below
    /// the floor, and may not demote/revoke a grantee at it. → 422. A team OWNER may always
    /// act below the floor.
    /// </summary>
    public const string InvalidVaultGrant = "invalid-vault-grant";
}
