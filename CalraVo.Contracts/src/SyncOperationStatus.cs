namespace CalraVo.Contracts;

/// <summary>
/// A push operation's per-operation outcome.
/// </summary>
public enum SyncOperationStatus
{
    /// <summary>The sentinel for a missing <c>operations[].status</c> (an additive enum's zero value). Hidden from the codegen template dumps — see the note at <see cref="VaultDocumentPushBatchHeaders"/>.</summary>
    Unspecified = 0,

    /// <summary>The operation was accepted: the local store applied it, or the server applied / deleted / required-none-of it.</summary>
    Applied = 1,

    /// <summary>The op lost a concurrency race (absent row, or a stale <c>expectedRevision</c>). Invalidate and re-pull this entity, rebase the intended mutation against fresh state, mint a resolution operation from the fresh record with <c>expectedRevision = fresh record?.revision</c>, discarding the intended op.</summary>
    Conflict = 2,

    /// <summary>Rejected by membership, role, or write-scope checks — the device if mutatingOperationsAllowed is false, an account frozen (ops are whole-batch invalid), a credential/SSH-key op outside the required-none set, or a credential or host-key link the caller cannot write by: queue none of the batch's ops; re-evaluate at the next full sync plus the pull-timeout bound — entitlements only ever converge by pull. A host-key link's composite names a (device, server host) PAIR: it needs write on BOTH the device group and the server host's virtual group. One standing-scope exception, account-scoped and NOT consumed by its own use: a link the caller add-wrote while team-governed that the cross-device retire tipped into account mode the same request — with the caller still the record's updatedByUserId — passes (the deliberate revoke's own pair cleanup).</summary>
    Forbidden = 3,

    /// <summary>The op payload is not a valid encrypted envelope for the type, or — for an <see cref="SyncEntityType.ObjectStore"/> op — not the canonical object-store record authoring the server's digest map (validate-objects): re-push / re-author with a correct envelope rather than retrying the same bytes.</summary>
    Invalid = 4,

    /// <summary>This operation id was already applied by an earlier push; the op was not applied again, and the client completes it like <see cref="Applied"/>.</summary>
    Duplicate = 5
}
