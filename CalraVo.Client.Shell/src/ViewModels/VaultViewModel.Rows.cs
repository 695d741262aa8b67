/*
 * Builds the vault view model's rows and its derived view state. The constructor stores the
 * services and hooks the workspace's session-ended event. ReloadAsync reads every shown vault,
 * fills the lookup dictionaries (groupsById, tagsById, groupsByVault) and the row collections, and
 * then calls RebuildHostRows, RebuildVaultItems and BuildTagChoices, which read those dictionaries
 * and collections. RebuildHostRows is also run by the filter change hooks; it lays out the board,
 * the sidebar and the filter choices from Hosts and HostGroups. Many computed properties here have
 * no notification of their own, so the rebuild methods and change hooks raise PropertyChanged for
 * them by name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;
using CalraVo.Client.Sync;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>The constructor, the rows read from the vaults, the host filter and the derived state the views bind.</summary>
internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    private static readonly TimeSpan NoticeDebounce = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan AutoSyncInterval = TimeSpan.FromMinutes(5);
    private const int ImportBatchSize = 50;

    /// <summary>The vault each listed object store is kept in; its row does not carry it.</summary>
    private readonly Dictionary<Guid, Guid> objectStoreVaults = [];

    /// <summary>
    /// Besides storing each dependency, the constructor makes the workspace log through the same
    /// connection recorder and subscribes OnSessionEnded to its SessionEnded event. editorTagIds
    /// starts as the empty set so that BuildTagChoices can run on the first reload before any host
    /// is opened in the editor.
    /// </summary>
    internal VaultViewModel(
        VaultSession session,
        TerminalWorkspace workspace,
        VaultKnownHostStore knownHostStore,
        Func<IVaultServer?> vaultServerFactory,
        ServerReconnectHandler reconnectHandler,
        Func<string, Task> presentProblem,
        ConnectionRecorder connectionRecorder,
        VaultVisibility visibility,
        ISshReachabilityProbe reachabilityProbe,
        ISpelunkTunnel spelunkTunnel,
        ISpelunkAccounts spelunkAccounts,
        Func<string, CancellationToken, Task> openInBrowser)
    {
        this.session = session;
        this.workspace = workspace;
        this.knownHostStore = knownHostStore;
        this.vaultServerFactory = vaultServerFactory;
        this.reconnectHandler = reconnectHandler;
        this.presentProblem = presentProblem;
        this.connectionRecorder = connectionRecorder;
        this.visibility = visibility;
        this.reachabilityProbe = reachabilityProbe;
        this.spelunkTunnel = spelunkTunnel;
        this.spelunkAccounts = spelunkAccounts;
        this.openInBrowser = openInBrowser;
        editorTagIds = TagSet.Empty;
        workspace.ConnectionLog = connectionRecorder;
        workspace.SessionEnded += OnSessionEnded;
    }

    /// <summary>Every host of the shown vaults, inheritance resolved.</summary>
    internal ReplaceableCollection<HostRowViewModel> Hosts { get; } = [];

    /// <summary>The hosts the filter lets through, in the board's order.</summary>
    internal ReplaceableCollection<HostRowViewModel> HostBoardOrder { get; } = [];

    /// <summary>The sidebar: each group's heading, then (unless collapsed) its hosts; ungrouped hosts first.</summary>
    internal ReplaceableCollection<ISidebarRow> SidebarRows { get; } = [];

    internal ReplaceableCollection<HostGroupRowViewModel> HostGroups { get; } = [];

    internal ReplaceableCollection<SshKeyRowViewModel> Keys { get; } = [];

    internal ReplaceableCollection<CredentialRowViewModel> Credentials { get; } = [];

    internal ReplaceableCollection<ObjectStoreRowViewModel> ObjectStores { get; } = [];

    internal ReplaceableCollection<TagRowViewModel> Tags { get; } = [];

    internal ReplaceableCollection<KnownHostRowViewModel> KnownHostPins { get; } = [];

    /// <summary>The keychain list, by <see cref="Section"/> and <see cref="ItemFilter"/>.</summary>
    internal ReplaceableCollection<VaultItemRowViewModel> VaultItems { get; } = [];

    internal ReplaceableCollection<VaultChoiceViewModel> VaultChoices { get; } = [];

    internal ReplaceableCollection<AuthenticationChoice> AuthenticationChoices { get; } = [];

    internal ReplaceableCollection<GroupFilterChoice> GroupFilterChoices { get; } = [];

    internal ReplaceableCollection<TagFilterChoice> TagFilterChoices { get; } = [];

    /// <summary>The host editor's tags, checked when the edited host carries them.</summary>
    internal ReplaceableCollection<TagFilterChoice> TagChoices { get; } = [];

    /// <summary>The host editor's pinned paths and port forwards, saved with the host.</summary>
    internal ReplaceableCollection<string> EditorPins { get; } = [];

    internal ReplaceableCollection<PortForwardRule> EditorForwards { get; } = [];

    internal ReplaceableCollection<ConflictRowViewModel> ConflictRows { get; } = [];

    /// <summary>The Hosts board: the ungrouped hosts the filter lets through, then a section per group.</summary>
    internal ReplaceableCollection<HostSectionViewModel> VisibleSections { get; } = [];

    /// <summary>The groups a host in the editor's vault can be filed under, "no group" first.</summary>
    internal IReadOnlyList<GroupChoice> GroupChoices =>
        groupsByVault.GetValueOrDefault(EditorSelectedVault?.VaultId ?? session.ActiveVaultId) ?? [];

    /// <summary>Every group of every shown vault, for regrouping chosen hosts.</summary>
    internal IReadOnlyList<GroupChoice> AllGroupChoices => [.. groupsByVault.Values.SelectMany(choices => choices)];

    /// <summary>The vault new records go to.</summary>
    internal string VaultName => session.Vaults.FirstOrDefault(vault => vault.VaultId == session.ActiveVaultId)?.Name ?? string.Empty;

    internal bool IsVaultShown(Guid vaultId) => visibility.IsShown(vaultId);

    internal bool HasHostBoardEntries => HostBoardOrder.Count > 0;

    internal bool IsChoosingHosts => chosenHostIds.Count > 0;

    internal int ChosenHostCount => chosenHostIds.Count;

    internal bool IsConfirmingDeletion => PendingDeletion is not null;

    /// <summary>A deletion the board asks about above its panels; deleting the chosen hosts is asked below them.</summary>
    internal bool DeleteConfirmationOpen => PendingDeletion is { Target: not DeletionTarget.ChosenHosts };

    /// <summary>
    /// This is the complement of DeleteConfirmationOpen for the same PendingDeletion: at most one
    /// of the two is true, and both are false when no deletion is pending.
    /// </summary>
    internal bool SelectionDeleteConfirmationOpen => PendingDeletion is { Target: DeletionTarget.ChosenHosts };

    // ---- The Hosts board ----
    internal bool BoardIsEmpty => HostBoardOrder.Count == 0;

    /// <summary>
    /// The order of the checks matters: an address refusal from the filter box wins even when hosts
    /// exist, an empty Hosts list comes next, and only then is the filter blamed. So with ten hosts
    /// and a refused address in the box, the refusal text is shown.
    /// </summary>
    internal string EmptyMessage =>
        FilterAddressRefusal is { Length: > 0 } refusal ? refusal
        : Hosts.Count == 0 ? "No hosts yet. Add one with + New host, or type user@host:port above to connect to an address."
        : "No host matches the filter.";

    /// <summary>The groups the board is narrowed to, or how many hosts it shows.</summary>
    internal string AppliedPathLabel => NoGroupFilterSelected
        ? HostBoardOrder.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
        : string.Join(", ", HostGroups.Where(group => checkedGroupFilterIds.Contains(group.EntityId) || group == GroupFilter).Select(group => group.Path));

    /// <summary>
    /// Both ways of narrowing by group count: the checked filter ids and the single GroupFilter
    /// row. AppliedPathLabel and the board's filtered test read this.
    /// </summary>
    internal bool NoGroupFilterSelected => checkedGroupFilterIds.Count == 0 && GroupFilter is null;

    internal bool NoTagFilterSelected => checkedTagFilterIds.Count == 0;

    /// <summary>Sync conflicts are waiting to be acknowledged.</summary>
    internal bool RemoteProposalOpen => ConflictRows.Count > 0;

    internal string ConnectAllLabel => "Connect all";

    /// <summary>The chosen hosts being moved use a key or credential of their own that can come along.</summary>
    internal bool SelectionVaultHasOption => !ChosenHostsAreBeingCopied && ChosenBindings().Count > 0;

    /// <summary>
    /// The list pattern matches only when ChosenBindings has exactly one entry, so one binding is
    /// named with its noun and label. Any other count, zero included, gets the plural wording.
    /// ChosenBindings is called again on each read.
    /// </summary>
    internal string SelectionVaultOptionLabel => ChosenBindings() is [var only]
        ? $"Bring the {only.Noun} '{only.Label}' along"
        : "Bring their keys and credentials along";

    internal string SelectionVaultOptionHint =>
        "It moves to the other vault too, and the other hosts and groups that use it are pointed at the moved copy.";

    internal bool HasTags => Tags.Count > 0;

    /// <summary>
    /// A host counts as ungrouped when it has no group id or its group id is not among the loaded
    /// groups. RebuildHostRows uses the same test, but here it runs over all hosts, not just the
    /// filtered ones.
    /// </summary>
    internal int UngroupedHostCount => Hosts.Count(row => row.Host.GroupId is not { } id || !groupsById.ContainsKey(id));

    internal string SaveGroupLabel => EditingGroupId is null ? "CREATE" : "SAVE";

    internal bool IsAskingAboutHostKey => PendingHostKey is not null;

    // ---- Derived state named by the fields' [NotifyPropertyChangedFor] ----
    internal bool AnEditorIsOpen =>
        IsEditing || IsEditingGroup || IsAddSheetOpen || GroupSheet is not null || IsHostActionSheetOpen || IsAskingForConnectPassword;

    internal bool ShowsAddButton => !AnEditorIsOpen && !AChosenHostPanelIsOpen;

    internal bool IsDrawerOpen => IsEditing || IsEditingGroup || IsHostPaneOpen;

    internal bool IsShowingHostDetail => IsHostPaneOpen && !IsEditing && !IsEditingGroup;

    internal bool ShowsHostPaneActions => IsShowingHostDetail && !IsMovingHost;

    internal bool ShowsHostList => !IsEditingGroup;

    /// <summary>
    /// The group editor takes precedence over the host editor, and that over the selected host. A
    /// null editing id means the editor is creating rather than changing.
    /// </summary>
    internal string DrawerTitle => IsEditingGroup
        ? EditingGroupId is null ? "New group" : "Edit group"
        : IsEditing ? editingEntityId is null ? "New host" : "Edit host" : SelectedHost?.Label ?? string.Empty;

    internal string DrawerSubtitle => IsEditingGroup
        ? EditingGroupId is null ? "Hosts filed under it inherit its port, user and sign-in." : GroupEditorLabel ?? string.Empty
        : IsEditing ? editingEntityId is null ? "Where to connect, and how to sign in." : EditorLabel ?? string.Empty : SelectedHost?.Address ?? string.Empty;

    /// <summary>The host pane's header: the host's name, its notes, and how it is reached.</summary>
    internal string HostAlias => SelectedHost?.Label ?? string.Empty;

    internal string? HostDescription => SelectedHost?.Host.Notes;

    /// <summary>
    /// Missing parts are dropped by OfType&lt;string&gt; before joining with " · ". A host reached
    /// through Spelunk shows "through Spelunk" even if the relay is also enabled. For example, a
    /// host with two pins and no forwards yields address · authentication · "2 pinned path(s)".
    /// </summary>
    internal string DetailsLine => SelectedHost is not { } row ? string.Empty : string.Join(" · ", new[]
    {
        row.Address,
        row.Host.SignsInThroughSpelunk ? SpelunkSignInIdentity : row.Authentication,
        row.Host.Spelunk is not null ? "through Spelunk" : row.Host.RelayEnabled ? "through the relay" : null,
        row.HasPins ? $"{row.PinCount} pinned path(s)" : null,
        row.HasForwards ? $"{row.Host.PortForwards.Count} forward(s)" : null,
    }.OfType<string>());

    internal bool ShowsItemActions => !IsMovingItem;

    internal bool HasMovingItemUsage => MovingItemUsage is { Length: > 0 };

    internal string GroupSheetLabel => GroupSheet?.Name ?? string.Empty;

    internal bool AChosenHostPanelIsOpen => IsSendingChosenHostsToAVault || IsRegroupingChosenHosts;

    internal string ChosenHostVaultPanelTitle => ChosenHostsAreBeingCopied ? "Copy to a vault" : "Move to a vault";

    internal string ChosenHostVaultPanelNote => ChosenHostsAreBeingCopied
        ? "The copies leave their group and tags behind; the originals stay where they are."
        : "The hosts leave their group and tags behind, which belong to the vault they are in now.";

    internal string ChosenHostVaultPanelVerb => ChosenHostsAreBeingCopied ? "COPY" : "MOVE";

    /// <summary>
    /// The placeholder shows the port the host would inherit from the editor's selected group. It
    /// is formatted with the invariant culture, so it never gets group separators.
    /// </summary>
    internal string EditorPortPlaceholder => EditorDefaults.Port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal string EditorUsernamePlaceholder => EditorDefaults.Username.Value ?? "username";

    /// <summary>
    /// Dynamic forwards are SOCKS proxies with no fixed target, so only the other kinds ask for
    /// one.
    /// </summary>
    internal bool EditorNewForwardHasTarget => EditorNewForwardKind != (int)PortForwardKind.Dynamic;

    internal string EditorNewForwardBindHint => EditorNewForwardKind == (int)PortForwardKind.Remote
        ? "port on the server" : "port on this machine";

    /// <summary>
    /// Any kind that is neither Remote nor Dynamic falls to the default branch and gets the
    /// local-forward wording.
    /// </summary>
    internal string EditorNewForwardKindHint => (PortForwardKind)EditorNewForwardKind switch
    {
        PortForwardKind.Remote => "The server listens and passes connections back to a target reached from here.",
        PortForwardKind.Dynamic => "A SOCKS proxy on this machine that goes out through the server.",
        _ => "This machine listens and passes connections through the server to a target.",
    };

    internal bool IsEditingAVaultItem => IsEditingTag || IsEditingKey || IsGeneratingKey || IsEditingCredential || IsEditingObjectStore;

    internal bool HasFilterAddress => FilterAddress is not null;

    internal string FilterAddressText => FilterAddress?.ToString() ?? string.Empty;

    internal bool HasFilterAddressRefusal => FilterAddressRefusal is { Length: > 0 };

    /// <summary>
    /// The login fields hide only when the host goes through Spelunk and also signs in through it.
    /// Either one alone still asks for a login.
    /// </summary>
    internal bool EditorAsksForLogin => !(EditorThroughSpelunk && EditorSpelunkSignIn);

    internal bool HasSpelunkSignInFormNote => SpelunkSignInFormNote is { Length: > 0 };

    internal bool ShowsGroupEditorVaultChoice => EditingGroupId is null;

    /// <summary>What a host in the editor's group would inherit when it sets nothing itself.</summary>
    private ResolvedHost EditorDefaults => HostInheritance.Resolve(
        new HostSecret { Label = string.Empty, Hostname = string.Empty, GroupId = EditorSelectedGroup?.EntityId }, groupsById);

    partial void OnHostFilterChanged(string? value)
    {
        // When the filter text parses as an endpoint, FilterAddress is set, and RebuildHostRows
        // then skips the text match, letting every host through that test. The refusal is stored
        // whether or not parsing succeeded.
        FilterAddress = ManualEndpoint.TryParse(value, out var endpoint, out var refusal) ? endpoint : null;
        FilterAddressRefusal = refusal;
        RebuildHostRows();
    }

    partial void OnGroupFilterChanged(HostGroupRowViewModel? value) => RebuildHostRows();

    partial void OnItemFilterChanged(string? value) => RebuildVaultItems();

    /// <summary>
    /// These three properties are all computed from PendingDeletion, so each must be raised here
    /// for the confirmation panels to update.
    /// </summary>
    partial void OnPendingDeletionChanged(DeletionRequest? value)
    {
        OnPropertyChanged(nameof(IsConfirmingDeletion));
        OnPropertyChanged(nameof(DeleteConfirmationOpen));
        OnPropertyChanged(nameof(SelectionDeleteConfirmationOpen));
    }

    partial void OnPendingHostKeyChanged(HostKeyPresentation? value) => OnPropertyChanged(nameof(IsAskingAboutHostKey));

    /// <summary>
    /// GroupChoices is keyed by the editor's vault, so changing the vault changes the list of
    /// groups offered.
    /// </summary>
    partial void OnEditorSelectedVaultChanged(VaultChoiceViewModel? value) => OnPropertyChanged(nameof(GroupChoices));

    partial void OnEditorPortTextChanged(string? value)
    {
        // The refusal is cleared first, so each edit is judged fresh. Empty or whitespace text
        // clears EditorPort rather than refusing.
        editorPortRefusal = null;
        // NumberStyles.None rejects signs, inner spaces and thousands separators, and the text is
        // trimmed first, so " 22 " gives 22 while "+22" or "2,200" is refused. Digits too large
        // for an int also fail and get the refusal.
        if (string.IsNullOrWhiteSpace(value))
            EditorPort = null;
        else if (int.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port))
            EditorPort = port;
        else
            editorPortRefusal = "The port must be a number between 1 and 65535.";
    }

    /// <summary>Reads every shown vault again and rebuilds the rows (after a vault is added, shown or hidden).</summary>
    internal async Task ReloadAsync(CancellationToken cancellationToken)
    {
        // Only vaults that are both readable and shown are read. `many` decides whether rows carry
        // their vault's name as a badge, so with a single vault every badge is empty.
        var vaults = session.ReadableVaults.Where(vault => visibility.IsShown(vault.VaultId)).ToList();
        var many = vaults.Count > 1;
        var groups = new List<VaultGroupItem>();
        var tags = new List<(Guid VaultId, VaultItem<TagSecret> Item)>();
        var hosts = new List<(Guid VaultId, string VaultName, VaultItem<HostSecret> Item)>();
        var keys = new List<SshKeyRowViewModel>();
        var credentials = new List<CredentialRowViewModel>();
        var stores = new List<ObjectStoreRowViewModel>();
        var pins = new List<(Guid VaultId, string VaultName, VaultItem<KnownHostSecret> Item)>();
        var unreadable = 0;
        // The vaults are read one after another, with seven listings each. ConfigureAwait(true)
        // returns to the captured context, which matters because the bound collections are
        // replaced later in the same method.
        foreach (var vault in vaults)
        {
            var badge = many ? vault.Name : string.Empty;
            var groupListing = await session.HostGroups.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            groups.AddRange(groupListing.Items.Select(item => new VaultGroupItem(vault.VaultId, vault.Name, item)));
            var tagListing = await session.Tags.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            tags.AddRange(tagListing.Items.Select(item => (vault.VaultId, item)));
            var hostListing = await session.Hosts.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            hosts.AddRange(hostListing.Items.Select(item => (vault.VaultId, vault.Name, item)));
            var keyListing = await session.SshKeys.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            keys.AddRange(keyListing.Items.Select(item => new SshKeyRowViewModel(item, vault.VaultId, vault.Name) { VaultBadge = badge }));
            var credentialListing = await session.Credentials.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            credentials.AddRange(credentialListing.Items.Select(item => new CredentialRowViewModel(item, vault.VaultId, vault.Name) { VaultBadge = badge }));
            var storeListing = await session.ObjectStores.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            stores.AddRange(storeListing.Items.Select(item => new ObjectStoreRowViewModel(item)));
            // Object store rows do not carry their vault, so each store id is recorded against its
            // vault here. A repeated id overwrites the earlier entry.
            foreach (var item in storeListing.Items)
                objectStoreVaults[item.EntityId] = vault.VaultId;
            var pinListing = await session.KnownHosts.ListAsync(vault.VaultId, cancellationToken).ConfigureAwait(true);
            pins.AddRange(pinListing.Items.Select(item => (vault.VaultId, vault.Name, item)));
            // This total counts every item that failed to read across all seven listings of every
            // shown vault, and it becomes UnreadableItems.
            unreadable += groupListing.Unreadable + tagListing.Unreadable + hostListing.Unreadable + keyListing.Unreadable
                + credentialListing.Unreadable + storeListing.Unreadable + pinListing.Unreadable;
        }

        // The group and tag dictionaries must be in place before the host rows are built, because
        // HostInheritance.Resolve, PathOf and the tag lookups below read them. ToDictionary throws
        // if two listings share an entity id.
        groupItems = groups;
        groupsById = groups.ToDictionary(group => group.Item.EntityId, group => group.Item.Secret);
        tagItems = [.. tags.Select(tag => tag.Item)];
        tagsById = tags.ToDictionary(tag => tag.Item.EntityId, tag => tag.Item.Secret);

        // Each host is resolved against its group chain. Only tag ids that still exist become
        // labels, so a dangling tag id is silently skipped. The group label is the full path, or
        // empty when the group is unknown. Rows are sorted by label with a case-insensitive
        // comparison in the current culture.
        var hostRows = hosts.Select(host => new HostRowViewModel(
                host.Item,
                HostInheritance.Resolve(host.Item.Secret, groupsById),
                [.. host.Item.Secret.TagIds.Where(tagsById.ContainsKey).Select(id => tagsById[id].Label)],
                host.VaultId,
                host.VaultName)
            {
                VaultBadge = many ? host.VaultName : string.Empty,
                GroupLabel = host.Item.Secret.GroupId is { } groupId && groupsById.ContainsKey(groupId) ? PathOf(groupId) : string.Empty,
            })
            .OrderBy(row => row.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var row in hostRows)
        {
            // Connection state is found among the values of connectedHosts, so a host is marked
            // connected if any entry maps to it. The last-connected time is shown in local time in
            // the short "g" pattern.
            row.IsConnected = connectedHosts.ContainsValue(row.EntityId);
            if (lastConnectedAt.TryGetValue(row.EntityId, out var at))
                row.LastConnectedText = at.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }

        // The selected id is captured before Hosts is replaced, so the selection can be restored
        // onto the new row object after the board is rebuilt.
        var selectedHostId = SelectedHost?.EntityId;
        Hosts.ReplaceAll(hostRows);
        // Chosen hosts that no longer exist, for example after a vault is hidden, are dropped so
        // the chosen count stays true.
        chosenHostIds.IntersectWith(hostRows.Select(row => row.EntityId));

        // Each group's count covers only hosts filed directly under it, not hosts in its
        // subgroups. The groups are sorted by path, and both the sidebar and the board follow that
        // order.
        HostGroups.ReplaceAll(groups
            .Select(group => new HostGroupRowViewModel(group.Item, group.VaultId, group.VaultName, PathOf(group.Item.EntityId),
                hostRows.Count(row => row.Host.GroupId == group.Item.EntityId)))
            .OrderBy(group => group.Path, StringComparer.CurrentCultureIgnoreCase));
        // Every shown vault gets an entry, read-only ones included. Each list starts with "No
        // group" and then lists that vault's groups in HostGroups' path order.
        groupsByVault = vaults.ToDictionary(
            vault => vault.VaultId,
            vault => (List<GroupChoice>)[new GroupChoice(null, vault.VaultId, "No group"),
                .. HostGroups.Where(group => group.VaultId == vault.VaultId).Select(group => new GroupChoice(group.EntityId, vault.VaultId, group.Path))]);
        Keys.ReplaceAll(keys.OrderBy(key => key.Label, StringComparer.CurrentCultureIgnoreCase));
        Credentials.ReplaceAll(credentials.OrderBy(credential => credential.Label, StringComparer.CurrentCultureIgnoreCase));
        ObjectStores.ReplaceAll(stores.OrderBy(store => store.Label, StringComparer.CurrentCultureIgnoreCase));
        Tags.ReplaceAll(tags
            .Select(tag => new TagRowViewModel(tag.Item, tag.VaultId, hostRows.Count(row => row.Host.TagIds.Contains(tag.Item.EntityId))))
            .OrderBy(tag => tag.Label, StringComparer.CurrentCultureIgnoreCase));
        // A pin is flagged as in use when some host's hostname matches the pinned host under
        // KnownHostIdentity.Comparer and the host's resolved port, inheritance included, equals
        // the pinned port.
        KnownHostPins.ReplaceAll(pins.Select(pin => new KnownHostRowViewModel(
            pin.Item,
            hostRows.Any(row => KnownHostIdentity.Comparer.Equals(row.Host.Hostname, pin.Item.Secret.Host) && row.Resolved.Port.Value == pin.Item.Secret.Port),
            pin.VaultId,
            pin.VaultName)));
        // Only vaults this session can write to are offered as places to save a record.
        VaultChoices.ReplaceAll(vaults.Where(vault => vault.CanWrite).Select(vault => new VaultChoiceViewModel(vault.VaultId, vault.Name, vault.IsPersonal)));
        // The order is fixed: typed, inherited, then keys and credentials in their sorted label
        // order. This list is built from Keys and Credentials, so it must come after both are
        // replaced.
        AuthenticationChoices.ReplaceAll([
            AuthenticationChoice.Typed,
            AuthenticationChoice.Inherited,
            .. Keys.Select(key => AuthenticationChoice.ForKey(key.EntityId, key.Label)),
            .. Credentials.Select(credential => AuthenticationChoice.ForCredential(credential.EntityId, credential.Label))]);
        UnreadableItems = unreadable;
        // The pending change count and the conflicts come from the session after the rows are in
        // place. RemoteProposalOpen is raised by RebuildHostRows just below.
        PendingChanges = await session.PendingChangeCountAsync(cancellationToken).ConfigureAwait(true);
        var conflicts = await session.ReadConflictsAsync(cancellationToken).ConfigureAwait(true);
        ConflictRows.ReplaceAll(conflicts.Select(conflict => new ConflictRowViewModel(conflict)));

        // GroupChoices and AllGroupChoices are computed from groupsByVault, which was just
        // replaced, so both are raised by hand.
        OnPropertyChanged(nameof(GroupChoices));
        OnPropertyChanged(nameof(AllGroupChoices));
        RebuildHostRows();
        // After the board holds the new rows: the palette's list, bound both ways to SelectedHost, drops a row it does not hold.
        SelectedHost = hostRows.FirstOrDefault(row => row.EntityId == selectedHostId);
        // RebuildVaultItems reads Keys, Credentials, Tags and ObjectStores, and it reads Hosts for
        // the used-by counts, so it runs after all of them are filled.
        RebuildVaultItems();
        // BuildTagChoices reads the new Tags together with the editor's current tag ids.
        BuildTagChoices();
    }

    /// <summary>Applies the text, group and tag filters to the hosts and lays out the board and the sidebar.</summary>
    private void RebuildHostRows()
    {
        // Checked filter ids whose group or tag has gone away are dropped first. Otherwise a stale
        // id would keep the filter on while matching nothing.
        checkedGroupFilterIds.IntersectWith(groupsById.Keys);
        checkedTagFilterIds.IntersectWith(tagsById.Keys);
        var text = HostFilter?.Trim() ?? string.Empty;
        // A host must pass all four tests. Text is ignored while the box holds an address. Group
        // filters include subgroups through InGroup, and a host passes the checked tags when it
        // carries any one of them. For example, checking tags A and B shows hosts tagged A, B or
        // both.
        var shown = Hosts.Where(row =>
                (FilterAddress is not null || text.Length == 0 || Matches(row, text))
                && (checkedGroupFilterIds.Count == 0 || InGroup(row, checkedGroupFilterIds))
                && (GroupFilter is null || InGroup(row, [GroupFilter.EntityId]))
                && (checkedTagFilterIds.Count == 0 || row.Host.TagIds.Any(checkedTagFilterIds.Contains)))
            .ToList();
        HostBoardOrder.ReplaceAll(shown);

        // A host whose group id points at no loaded group is treated as ungrouped, so it is not
        // lost from the board or the sidebar.
        var ungrouped = shown.Where(row => row.Host.GroupId is not { } id || !groupsById.ContainsKey(id)).ToList();
        var rows = new List<ISidebarRow>(ungrouped);
        var sections = new List<HostSectionViewModel>();
        // Unfiltered, every group has its section, empty ones too; filtered, only those with a host let through.
        var filtered = text.Length > 0 || !NoGroupFilterSelected || !NoTagFilterSelected;
        // HostGroups is already in path order, so a parent's header comes before its subgroups'
        // headers. The header's child count counts direct subgroups only.
        foreach (var group in HostGroups)
        {
            var filed = shown.Where(row => row.Host.GroupId == group.EntityId).ToList();
            var collapsed = collapsedGroups.Contains(group.EntityId);
            var header = new SidebarGroupHeader(group.EntityId, group.VaultId, group.Label, group.Path, filed.Count,
                HostGroups.Count(child => child.Group.ParentId == group.EntityId), collapsed, group);
            rows.Add(header);
            // Collapsing hides a group's hosts in the sidebar only; its board section still lists
            // them.
            if (!collapsed)
                rows.AddRange(filed);
            if (filed.Count > 0 || !filtered)
                sections.Add(new HostSectionViewModel(group.Path, false, header, filed));
        }

        // The ungrouped section goes first. The flag passed is whether any group section follows
        // it.
        if (ungrouped.Count > 0)
            sections.Insert(0, new HostSectionViewModel("No group", sections.Count > 0, null, ungrouped));
        // The sidebar list is replaced on every rebuild, unlike VisibleSections below.
        SidebarRows.ReplaceAll(rows);
        // Choosing hosts rebuilds the rows too: the sections are swapped only when they change, so the board keeps its cards.
        if (sections.Count != VisibleSections.Count || sections.Zip(VisibleSections).Any(pair =>
                pair.First with { Hosts = pair.Second.Hosts } != pair.Second || !pair.First.Hosts.SequenceEqual(pair.Second.Hosts)))
            VisibleSections.ReplaceAll(sections);
        // The filter choices are rebuilt from the pruned sets, so their checked state matches what
        // was applied.
        GroupFilterChoices.ReplaceAll(HostGroups.Select(group => new GroupFilterChoice(group.EntityId, group.Path, checkedGroupFilterIds.Contains(group.EntityId))));
        TagFilterChoices.ReplaceAll(Tags.Select(tag => new TagFilterChoice(tag.EntityId, tag.Label, checkedTagFilterIds.Contains(tag.EntityId))));
        // IsChosen is refreshed on every host, including those the filter hides.
        foreach (var row in Hosts)
            row.IsChosen = chosenHostIds.Contains(row.EntityId);
        // These properties are computed from the collections and filters just changed and have no
        // notification of their own.
        OnPropertyChanged(nameof(HasHostBoardEntries));
        OnPropertyChanged(nameof(IsChoosingHosts));
        OnPropertyChanged(nameof(ChosenHostCount));
        foreach (var name in (string[])[nameof(BoardIsEmpty), nameof(EmptyMessage), nameof(AppliedPathLabel), nameof(NoGroupFilterSelected),
                     nameof(NoTagFilterSelected), nameof(RemoteProposalOpen), nameof(HasTags), nameof(UngroupedHostCount)])
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The match is a case-insensitive substring test in the current culture over the label,
    /// hostname, resolved username, group path, notes and every tag label. Null fields are skipped
    /// by the `== true` test.
    /// </summary>
    private static bool Matches(HostRowViewModel row, string text) =>
        new[] { row.Label, row.Host.Hostname, row.Resolved.Username.Value, row.GroupLabel, row.Host.Notes }
            .Concat(row.TagLabels)
            .Any(field => field?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true);

    /// <summary>Whether the host is filed under one of the groups, directly or through a subgroup.</summary>
    private bool InGroup(HostRowViewModel row, IReadOnlyCollection<Guid> groupIds) =>
        HostInheritance.Chain(row.Host.GroupId, groupsById).Any(link => groupIds.Contains(link.GroupId));

    /// <summary>
    /// The path joins the labels of the group's chain with " / " after reversing the order Chain
    /// yields them.
    /// </summary>
    private string PathOf(Guid groupId) =>
        string.Join(" / ", HostInheritance.Chain(groupId, groupsById).Select(link => link.Group.Label).Reverse());

    /// <summary>The keychain rows of the chosen section that match the item filter.</summary>
    private void RebuildVaultItems()
    {
        // `many` is recomputed here rather than reused from ReloadAsync, because this method also
        // runs on section and item filter changes.
        var many = session.ReadableVaults.Count(vault => visibility.IsShown(vault.VaultId)) > 1;
        IEnumerable<VaultItemRowViewModel> rows = [];
        // With the All section, the list holds keys, then credentials, then tags, then object
        // stores, each in its own sorted order.
        if (Section is VaultSection.All or VaultSection.Keys)
            rows = rows.Concat(Keys.Select(key => new VaultItemRowViewModel(VaultItemKind.Key, key.EntityId, key.Label, "SSH key", key.Description, key.Badge, key.HasUnsyncedChanges)
                { VaultBadge = many ? key.VaultName : string.Empty, UsedBySummary = UsedBy(ResolvedBindingKind.SshKey, key.EntityId) }));
        if (Section is VaultSection.All or VaultSection.Credentials)
            rows = rows.Concat(Credentials.Select(credential => new VaultItemRowViewModel(VaultItemKind.Credential, credential.EntityId, credential.Label, "credential", credential.Description, credential.Badge, credential.HasUnsyncedChanges)
                { VaultBadge = many ? credential.VaultName : string.Empty, UsedBySummary = UsedBy(ResolvedBindingKind.Credential, credential.EntityId) }));
        // Tag rows use their usage text as the detail and carry no badge and no unsynced flag.
        if (Section is VaultSection.All or VaultSection.Tags)
            rows = rows.Concat(Tags.Select(tag => new VaultItemRowViewModel(VaultItemKind.Tag, tag.EntityId, tag.Label, "tag", tag.UsageText, string.Empty, false)));
        // Object store rows get no vault badge and no used-by summary.
        if (Section is VaultSection.All or VaultSection.ObjectStores)
            rows = rows.Concat(ObjectStores.Select(store => new VaultItemRowViewModel(VaultItemKind.ObjectStore, store.EntityId, store.Label, "object store", store.Description, store.Badge, store.HasUnsyncedChanges)));
        var text = ItemFilter?.Trim() ?? string.Empty;
        // The filter matches the name or the detail, case-insensitively. Empty or whitespace text
        // shows every row of the section.
        VaultItems.ReplaceAll(rows.Where(row => text.Length == 0 || row.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Detail.Contains(text, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>
    /// Counting uses the resolved binding, so hosts that inherit the key or credential from a group
    /// count too. For example, three hosts give "used by 3 hosts", and none gives an empty string.
    /// </summary>
    private string UsedBy(ResolvedBindingKind kind, Guid entityId)
    {
        var users = Hosts.Count(row => row.Resolved.Binding.Kind == kind && row.Resolved.Binding.Id == entityId);
        return users switch { 0 => string.Empty, 1 => "used by 1 host", _ => $"used by {users} hosts" };
    }

    /// <summary>The host editor's tag list: the tags of the editor's vault, checked when the host carries them.</summary>
    private void BuildTagChoices()
    {
        // With no vault chosen in the editor, the active vault's tags are offered, and each is
        // checked when editorTagIds holds its id.
        var vaultId = EditorSelectedVault?.VaultId ?? session.ActiveVaultId;
        TagChoices.ReplaceAll(Tags.Where(tag => tag.VaultId == vaultId)
            .Select(tag => new TagFilterChoice(tag.EntityId, tag.Label, editorTagIds.Contains(tag.EntityId))));
    }

    /// <summary>Whether this session may write to the vault.</summary>
    private bool CanWriteTo(Guid vaultId) => session.Vaults.FirstOrDefault(vault => vault.VaultId == vaultId)?.CanWrite == true;

    /// <summary>The hosts and groups bound to one key or credential.</summary>
    private (IEnumerable<HostRowViewModel> Hosts, IEnumerable<HostGroupRowViewModel> Groups) PointingAt(ResolvedBindingKind kind, Guid entityId) =>
        kind == ResolvedBindingKind.SshKey
            ? (Hosts.Where(row => row.Host.SshKeyId == entityId).ToList(), HostGroups.Where(group => group.Group.DefaultSshKeyId == entityId).ToList())
            : (Hosts.Where(row => row.Host.CredentialId == entityId).ToList(), HostGroups.Where(group => group.Group.DefaultCredentialId == entityId).ToList());

    /// <summary>
    /// Both parts start with a space, so they can be appended to a sentence, and an empty string
    /// comes back when every count is zero. For example, Hosts 2, Groups 1 and Skipped 0 give " 2
    /// other host(s) and 1 group(s) now use the moved copy."
    /// </summary>
    private static string WhatFollowedIt(ReAimed followed) =>
        (followed.Hosts + followed.Groups > 0 ? $" {followed.Hosts} other host(s) and {followed.Groups} group(s) now use the moved copy." : string.Empty)
        + (followed.Skipped > 0 ? $" {followed.Skipped} could not be changed here and still point at the old one." : string.Empty);
}
