/*
 * Backs vault management over a VaultSession and a server getter that may return null. Vault rows
 * are rebuilt from the session's vaults, joined with the team list fetched from the server. Every
 * command runs inside RunAsync, which sets IsBusy and turns any failure other than cancellation
 * into VaultMessage. Member actions also go through MemberAsync, which reloads the members panel
 * afterwards. Vault changes call the vaultsChanged callback and then reload the rows. Creating,
 * renaming and deleting each take two steps: one command opens a form or confirmation, and a
 * Confirm command carries it out.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Session;
using CalraVo.Contracts;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// The Vaults page: the vaults this account reaches, new team vaults, renaming and deleting, and a
/// vault's members: invite (which shares its key), roles, hand over, remove, withdraw a key (and
/// rekey so it opens nothing new).
/// </summary>
internal sealed partial class VaultAdministrationViewModel(
    VaultSession session,
    Func<IVaultServer?> server,
    Func<CancellationToken, Task> vaultsChanged) : ObservableObject
{
    /// <summary>
    /// The team list from the last reload. It is empty when there was no server, and both Rebuild
    /// and vault creation read it.
    /// </summary>
    private IReadOnlyList<TeamSummary> teams = [];

    internal ObservableCollection<VaultRowViewModel> Vaults { get; } = [];

    internal ObservableCollection<VaultMemberRowViewModel> Members { get; } = [];

    internal ObservableCollection<VaultGrantRowViewModel> Grants { get; } = [];

    internal bool HasVaults => Vaults.Count > 0;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? vaultMessage;

    [ObservableProperty]
    private bool isCreatingVault;

    [ObservableProperty]
    private string newVaultName = string.Empty;

    [ObservableProperty]
    private bool isRenamingVault;

    [ObservableProperty]
    private string renameVaultName = string.Empty;

    [ObservableProperty]
    private VaultRowViewModel? renaming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeletingVault))]
    private VaultRowViewModel? pendingDeletion;

    internal bool IsDeletingVault => PendingDeletion is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManagingMembers), nameof(IsPersonalVault), nameof(CanManageMembers))]
    private VaultRowViewModel? managedVault;

    internal bool IsManagingMembers => ManagedVault is not null;

    internal bool IsPersonalVault => ManagedVault is { IsPersonal: true };

    /// <summary>
    /// Personal vaults never qualify. For team vaults, only the Owner and Admin roles do.
    /// </summary>
    internal bool CanManageMembers => ManagedVault is { IsPersonal: false, Role: TeamMemberRole.Owner or TeamMemberRole.Admin };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedMember))]
    private VaultMemberRowViewModel? selectedMember;

    internal bool HasSelectedMember => SelectedMember is not null;

    /// <summary>
    /// Derived from Members without a change notification of its own, so LoadMembersAsync raises it
    /// by hand once the list is filled.
    /// </summary>
    internal bool HasOtherMembers => Members.Any(member => !member.IsSelf);

    [ObservableProperty]
    private bool isLoadingMembers;

    [ObservableProperty]
    private string? memberMessage;

    [ObservableProperty]
    private string newMemberName = string.Empty;

    /// <summary>The fingerprint of the member just invited, to check with them out of band.</summary>
    [ObservableProperty]
    private string? newMemberFingerprint;

    /// <summary>The invited member's key was verified against the key log and the vault shared with it.</summary>
    [ObservableProperty]
    private bool memberConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InviteAsMember))]
    private bool inviteAsViewer;

    internal bool InviteAsMember => !InviteAsViewer;

    /// <summary>
    /// Throws when the getter returns null. Inside RunAsync this surfaces as VaultMessage "Not
    /// connected to the server. Sign in first."
    /// </summary>
    private IVaultServer Server => server() ?? throw new InvalidOperationException("Not connected to the server. Sign in first.");

    internal async Task ReloadAsync(CancellationToken cancellationToken)
    {
        await RunAsync(async () =>
        {
            // Without a server the team list becomes empty, yet the rows are still rebuilt from
            // the session's vaults.
            teams = server() is { } connected ? await connected.Teams.ListTeamsAsync(cancellationToken) : [];
            Rebuild();
        });
    }

    private void Rebuild()
    {
        Vaults.Clear();
        foreach (var vault in session.Vaults)
        {
            // A vault with no matching team gets a default role: Owner when it is personal,
            // otherwise Unspecified, and a member count of 1. The readable flag is true only if
            // the session's ReadableVaults holds the same vault id.
            var team = teams.FirstOrDefault(each => each.TeamId == vault.TeamId);
            Vaults.Add(new VaultRowViewModel(vault.VaultId, vault.Name, vault.IsPersonal, vault.TeamId,
                team?.Role ?? (vault.IsPersonal ? TeamMemberRole.Owner : TeamMemberRole.Unspecified), team?.MemberCount ?? 1, 0,
                session.ReadableVaults.Any(readable => readable.VaultId == vault.VaultId), vault.CanWrite, vault.RekeyRequired));
        }

        // Vaults is replaced in place, so HasVaults gets no automatic notification.
        OnPropertyChanged(nameof(HasVaults));
    }

    [RelayCommand]
    private void AddVault()
    {
        NewVaultName = string.Empty;
        IsCreatingVault = true;
    }

    [RelayCommand]
    private void CancelCreateVault() => IsCreatingVault = false;

    /// <summary>A new team vault, in a team this account runs (a new team when it runs none).</summary>
    [RelayCommand]
    private Task ConfirmCreateVaultAsync(CancellationToken cancellationToken) => RunAsync(async () =>
    {
        var name = NewVaultName.Trim();
        if (name.Length == 0)
        {
            VaultMessage = "Give the vault a name.";
            return;
        }

        // Reuses the first listed team where this account is Owner or Admin. Only when there is
        // none does it create a team named after the vault. For example, a first vault "Ops"
        // creates team "Ops" and places the vault in it.
        var team = teams.FirstOrDefault(each => each.Role is TeamMemberRole.Owner or TeamMemberRole.Admin)
            ?? await CreateTeamAsync(name, cancellationToken);
        await session.CreateTeamVaultAsync(Server.Teams, team.TeamId, name, cancellationToken);
        IsCreatingVault = false;
        VaultMessage = $"“{name}” was created.";
        await ChangedAsync(cancellationToken);
    });

    [RelayCommand]
    private void RenameVault(VaultRowViewModel? row)
    {
        Renaming = row;
        RenameVaultName = row?.Name ?? string.Empty;
        IsRenamingVault = row is not null;
    }

    [RelayCommand]
    private void CancelRenameVault() => IsRenamingVault = false;

    [RelayCommand]
    private Task ConfirmRenameVaultAsync(CancellationToken cancellationToken) => RunAsync(async () =>
    {
        // Binds the trimmed name in the pattern. A whitespace-only name or a missing row returns
        // without a message, unlike creation, which reports the empty name.
        if (Renaming is not { } row || RenameVaultName.Trim() is not { Length: > 0 } name)
        {
            return;
        }

        await session.RenameVaultAsync(Server.Grants, row.VaultId, name, cancellationToken);
        IsRenamingVault = false;
        VaultMessage = $"Renamed to “{name}”.";
        await ChangedAsync(cancellationToken);
    });

    [RelayCommand]
    private void DeleteVault(VaultRowViewModel? row) => PendingDeletion = row is { IsPersonal: false } ? row : null;

    [RelayCommand]
    private void CancelDeleteVault() => PendingDeletion = null;

    [RelayCommand]
    private Task ConfirmDeleteVaultAsync(CancellationToken cancellationToken) => RunAsync(async () =>
    {
        if (PendingDeletion is not { } row)
        {
            return;
        }

        // Clearing it first makes IsDeletingVault false before the server call, whatever that call
        // returns or throws.
        PendingDeletion = null;
        VaultMessage = await session.DeleteVaultAsync(Server.Grants, row.VaultId, cancellationToken)
            ? $"“{row.Name}” was deleted."
            : $"The server would not delete “{row.Name}”.";
        await ChangedAsync(cancellationToken);
    });

    /// <summary>Opens a vault's members panel: its team's members and who holds its key.</summary>
    [RelayCommand]
    private Task ShareVaultAsync(VaultRowViewModel? row, CancellationToken cancellationToken)
    {
        // Sets the vault before loading, because LoadMembersAsync reads ManagedVault to decide
        // what to fetch.
        ManagedVault = row;
        return LoadMembersAsync(cancellationToken);
    }

    [RelayCommand]
    private void CloseMembers() => ManagedVault = null;

    private async Task LoadMembersAsync(CancellationToken cancellationToken)
    {
        Members.Clear();
        Grants.Clear();
        // A vault without a TeamId, such as a personal one, leaves both lists empty and sets no
        // loading flag.
        if (ManagedVault is not { TeamId: { } teamId } vault)
        {
            return;
        }

        IsLoadingMembers = true;
        try
        {
            // Errors here are caught locally into VaultMessage, so a failed load never throws into
            // the RunAsync or MemberAsync that called it.
            foreach (var member in await Server.Teams.ListTeamMembersAsync(teamId, cancellationToken))
            {
                // Flags the row that is this account, by comparing the member's user id with the
                // session profile's.
                Members.Add(new VaultMemberRowViewModel(member, member.UserId == session.Profile.UserId));
            }

            var grants = await Server.Grants.ListVaultGrantsAsync(vault.VaultId, cancellationToken);
            foreach (var grant in grants.Grants)
            {
                // Each grant row receives the vault's current key generation alongside its own
                // grant.
                Grants.Add(new VaultGrantRowViewModel(grant, grants.KeyGeneration));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            VaultMessage = exception.Message;
        }
        finally
        {
            IsLoadingMembers = false;
            OnPropertyChanged(nameof(HasOtherMembers));
        }
    }

    [RelayCommand]
    private void SetInviteRole(string? role) => InviteAsViewer = string.Equals(role, "Viewer", StringComparison.OrdinalIgnoreCase);

    /// <summary>Invites someone by email into the vault's team and shares the vault's key with them.</summary>
    [RelayCommand]
    private Task AddMemberAsync(CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        if (ManagedVault is not { TeamId: { } teamId } vault)
        {
            return;
        }

        // Only the first directory match is used, and an empty result stops before anything is
        // written.
        var found = await Server.Directory.LookupByEmailAsync(NewMemberName.Trim(), cancellationToken);
        if (found.FirstOrDefault() is not { } entry)
        {
            VaultMessage = "Nobody with that email has a CalraVo account on this server.";
            return;
        }

        // The team membership is written before the key is shared. If sharing throws, the
        // membership stays, and MemberAsync's reload shows it in the list.
        await Server.Teams.AddTeamMemberAsync(teamId,
            new AddTeamMemberRequest(entry.UserId, InviteAsViewer ? TeamMemberRole.Viewer : TeamMemberRole.Member, entry.Email),
            cancellationToken);
        var shared = await session.ShareVaultAsync(Server.Grants, Server.Directory, vault.VaultId, entry.UserId, cancellationToken);
        VaultMessage = shared.Message;
        // Read out to the new member and compared with theirs: what the key log vouched for.
        NewMemberFingerprint = shared.Verification.Recipient is { } recipient
            ? string.Join(' ', Convert.ToHexString(recipient.Fingerprint).Chunk(4).Select(group => new string(group)))
            : null;
        // Reports whether the key was actually shared, which can be false even though the member
        // was added to the team.
        MemberConnected = shared.Shared;
        NewMemberName = string.Empty;
    });

    [RelayCommand]
    private Task ShareManagedVaultKeyAsync(CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        if (ManagedVault is { } vault && SelectedMember is { } member)
        {
            VaultMessage = (await session.ShareVaultAsync(Server.Grants, Server.Directory, vault.VaultId, member.UserId, cancellationToken)).Message;
        }
    });

    /// <summary>Withdraws the chosen member's key, then rekeys so what is written next is closed to it.</summary>
    [RelayCommand]
    private Task RevokeManagedVaultKeyAsync(CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        if (ManagedVault is not { } vault || SelectedMember is not { } member)
        {
            return;
        }

        await Server.Grants.RevokeVaultGrantAsync(vault.VaultId, member.UserId, cancellationToken);
        // The keep list is built from the grants loaded by the last LoadMembersAsync: everyone
        // except the withdrawn member and anyone already revoked. The rekey shares the new key
        // generation with those users.
        var keep = Grants.Where(grant => grant.UserId != member.UserId && grant.Grant.State != VaultGrantState.Revoked)
            .Select(grant => grant.UserId).ToList();
        var rekey = await session.RekeyVaultAsync(Server.Grants, Server.Directory, Server.Sync, vault.VaultId, keep, cancellationToken);
        VaultMessage = $"{member.Name}'s key was withdrawn and the vault rekeyed to generation {rekey.KeyGeneration}.";
    });

    [RelayCommand]
    private Task SetMemberRoleAsync(string? role, CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        // Enum.TryParse ignores case here. A null or unrecognised role string does nothing, and
        // the panel still reloads.
        if (ManagedVault is { TeamId: { } teamId } && SelectedMember is { } member && Enum.TryParse<TeamMemberRole>(role, true, out var chosen))
        {
            await Server.Teams.ChangeTeamMemberRoleAsync(teamId, member.UserId, new ChangeTeamMemberRoleRequest(chosen), cancellationToken);
        }
    });

    [RelayCommand]
    private Task TransferMemberAsync(CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        if (ManagedVault is { TeamId: { } teamId } && SelectedMember is { } member)
        {
            await Server.Teams.TransferTeamOwnershipAsync(teamId, new TransferTeamOwnershipRequest(member.UserId), cancellationToken);
        }
    });

    [RelayCommand]
    private Task RemoveMemberAsync(CancellationToken cancellationToken) => MemberAsync(async () =>
    {
        // A member whose row says CanBeRemoved is false is skipped without a message.
        if (ManagedVault is { TeamId: { } teamId } && SelectedMember is { CanBeRemoved: true } member)
        {
            await Server.Teams.RemoveTeamMemberAsync(teamId, member.UserId, cancellationToken);
        }
    });

    /// <summary>
    /// Clears the previous message so that only this action's result or error shows.
    /// </summary>
    private Task MemberAsync(Func<Task> work) => RunAsync(async () =>
    {
        VaultMessage = null;
        try
        {
            await work();
        }
        finally
        {
            // Uses CancellationToken.None so the panel refreshes even after the action failed or
            // was cancelled.
            await LoadMembersAsync(CancellationToken.None);
        }
    });

    /// <summary>
    /// The callback runs before the reload, so the rows rebuilt from session.Vaults reflect
    /// whatever the callback changed.
    /// </summary>
    private async Task ChangedAsync(CancellationToken cancellationToken)
    {
        await vaultsChanged(cancellationToken);
        await ReloadAsync(cancellationToken);
    }

    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates to the command, though IsBusy is
            // still reset.
            VaultMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A team for this account's vaults; its slug carries part of its id, since slugs are the server's to keep unique.</summary>
    private Task<TeamSummary> CreateTeamAsync(string name, CancellationToken cancellationToken)
    {
        var teamId = Guid.CreateVersion7();
        // Lower-cases the name and turns every non-ASCII-letter-or-digit into a dash, then trims
        // dashes from both ends. For example, "Ops Team!" becomes "ops-team".
        var words = string.Concat(name.ToLowerInvariant().Select(character => char.IsAsciiLetterOrDigit(character) ? character : '-')).Trim('-');
        // Appends the last eight hex digits of the new id, giving "ops-team-" plus eight hex
        // digits. A name with no ASCII letters or digits, which trims to empty, falls back to
        // "team-" plus those digits.
        var slug = (words.Length > 0 ? words + "-" : "team-") + teamId.ToString("N")[^8..];
        return Server.Teams.CreateTeamAsync(new CreateTeamRequest(teamId, name, slug, null), cancellationToken);
    }
}
