using CalraVo.Client.Api;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Session;

/// <summary>
/// What sharing a vault with another publisher did, returned whole rather than inferred
/// from an exception.
/// </summary>
/// <remarks>
/// A mismatched recipient commits nothing and is reported in <see cref="Verification"/> with
/// <see cref="Shared"/> false rather than thrown, because a wrong paste is ordinary.
/// </remarks>
public sealed record ShareOutcome(
    bool Shared,
    RecipientVerification Verification,
    string Message,
    int Generations = 0);

/// <summary>The result of one vault's share, so a bulk share can name every failure at once.</summary>
public sealed record VaultShareReport(
    Guid VaultId,
    string Name,
    ShareOutcome? Outcome,
    Exception? Failure)
{
    /// <summary>
    /// Whether this vault's share went through, rather than being refused or failing midway.
    /// </summary>
    public bool Succeeded => Outcome is not null && Outcome.Shared;
}

/// <summary>
/// What a rekey left on the elements that accepted it, and what it could not leave anywhere.
/// </summary>
/// <remarks>
/// One rekey can reach some elements and miss others. Each element that missed it is reported
/// with its own message, alongside the root <see cref="Failure"/> and the
/// <see cref="Reseal"/> report.
/// </remarks>
public sealed record VaultRekeyReport(
    Guid VaultId,
    string Name,
    uint KeyGeneration,
    IReadOnlyList<Guid> Shared,
    IReadOnlyList<(Guid ServerId, string Message)> NotShared,
    Exception? Failure,
    ResealReport? Reseal = null)
{
    /// <summary>Whether the vault's key actually rotated, rather than the rekey failing.</summary>
    public bool Rotated => Failure is null && KeyGeneration != 0;

    /// <summary>Whether the reseal was reported complete.</summary>
    public bool Sealed => Reseal is { Complete: true };
}
