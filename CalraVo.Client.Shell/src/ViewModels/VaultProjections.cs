using System.Globalization;
using CalraVo.Contracts;

namespace CalraVo.Client.Shell.ViewModels;

// What a store's sidebar row looks like, as data: one row per store the member can see. Several of
// these can be true of one store, so the type cannot be the distinction —
//
//   * personal              there is no team behind it
//   * a team's vault        membership, roster, grants
//   * of those, owned vs shared in (membership role), which is what the admin section keys on
internal sealed partial record VaultRowViewModel(
    Guid VaultId,
    string Name,
    bool IsPersonal,
    Guid? TeamId,
    TeamMemberRole Role,
    int MemberCount,
    int SharedWithOtherVaults,
    bool IsReadable,
    bool CanWrite,
    bool RekeyRequired)
{
    // False only for a row that could not be fetched (offline, or the server refused one page);
    // such rows keep their last-known state but must not render as "you are not in it".
    internal bool MembershipIsKnown => Role != default;

    /// <summary>
    /// Unknown membership shows no label rather than the default role's name.
    /// </summary>
    internal string RoleLabel => IsPersonal ? "PERSONAL" : MembershipIsKnown ? Role.ToString().ToUpperInvariant() : string.Empty;

    // One line of what being in this store means.
    internal string Detail => IsPersonal
        ? "only you — nothing in here is shared"
        : MembershipIsKnown
            ? string.Create(CultureInfo.CurrentCulture, $"{MemberCount} member(s)")
            : "shared — connect to see who is in it";

    // Admin section. Personal never; teams follow membership role owner or admin.
    internal bool CanAdminister => !IsPersonal && IsShared && Role is TeamMemberRole.Owner or TeamMemberRole.Admin;

    // Owner-only.
    internal bool IsOwned => IsShared && Role is TeamMemberRole.Owner;

    /// <summary>
    /// The unreadable text wins over the rekey text; an empty string means there is nothing to
    /// show.
    /// </summary>
    internal string State => !IsReadable
        ? "waiting for a key — ask somebody who holds one to share it"
        : RekeyRequired
            ? "a rekey is owed after a membership change"
            : string.Empty;

    /// <summary>
    /// Keyed on State returning an empty string when there is nothing to show.
    /// </summary>
    internal bool HasState => State.Length > 0;

    /// <summary>
    /// An empty name shows "?" instead.
    /// </summary>
    internal string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";
}

internal sealed record VaultMemberRowViewModel(TeamMemberSummary Member, bool IsSelf)
{
    internal Guid UserId => Member.UserId;

    /// <summary>
    /// Falls back to email, then the user id, so it is never null.
    /// </summary>
    internal string Name => Member.DisplayName ?? Member.Email ?? Member.UserId.ToString();

    internal string Email => Member.Email ?? "—";

    internal string Role => Member.Role.ToString().ToUpperInvariant();

    // A member with no published key cannot be given a grant.
    internal string KeyState => Member.IsEnrolled ? "key published" : "no key yet — cannot be given this vault";

    /// <summary>
    /// Converted to local time, then written as day, short month and four-digit year in the current
    /// culture.
    /// </summary>
    internal string LastActive => Member.LastActiveAt is { } activeAt
        ? "last here " + activeAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture)
        : "never signed in";

    // The owner cannot be removed.
    internal bool CanBeRemoved => Member.Role != TeamMemberRole.Owner;

    internal string Initials
    {
        get
        {
            var words = Name.Split(InitialsWordSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Two or more words give their first letters ("red.team" → "RT"); one word gives its
            // first two letters ("ops" → "OP"); a one-letter name stays as is; an empty name gives
            // an empty string.
            var initials = words.Length >= 2 ? $"{words[0][0]}{words[1][0]}" : Name.Length >= 2 ? Name[..2] : Name;
            return initials.ToUpperInvariant();
        }
    }

    private static readonly char[] InitialsWordSeparators = [' ', '-', '_', '.'];

    internal bool CanChangeRole => Member.Role != TeamMemberRole.Owner;
}

internal sealed record VaultGrantRowViewModel(VaultGrantSummary Grant, uint VaultGeneration)
{
    internal Guid UserId => Grant.RecipientUserId;

    internal string Name => Grant.DisplayName ?? Grant.Email ?? Grant.RecipientUserId.ToString();

    // Generation states are about the key, not about whether the person may read: a grant wrapped
    // to an older generation than the vault's is stale.
    internal string State => Grant.State switch
    {
        VaultGrantState.Revoked => "withdrawn — blocks future reads only",
        VaultGrantState.AwaitingRewrap => "needs wrapping again — their key changed",
        _ when Grant.KeyGeneration < VaultGeneration => "stale — wrapped to an older key, opens nothing",
        _ => "holds a key",
    };

    /// <summary>
    /// Live needs a wrapped state and a generation at least the vault's, so a grant at generation 3
    /// in a vault at generation 4 is not live.
    /// </summary>
    internal bool IsLive =>
        Grant.State == VaultGrantState.Active && Grant.KeyGeneration >= VaultGeneration;
}

// An action on a named member, with the question and its consequence to confirm before dispatch.
internal sealed record VaultActionRequest(
    VaultActionKind Kind,
    Guid TeamId,
    Guid MemberId,
    Guid VaultId,
    string Question,
    string Consequence);
