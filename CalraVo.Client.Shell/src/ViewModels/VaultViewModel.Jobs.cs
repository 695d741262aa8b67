using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>What the commands of VaultViewModel.Commands.cs forward to, and the editors' steps in .Writes.cs, .MovesAndSaves.cs and .Saves.cs call.</summary>
internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    // ---- Filters and the sidebar ----
    private void ToggleGroupFilterInternal(GroupFilterChoice choice)
    {
        if (!checkedGroupFilterIds.Remove(choice.EntityId))
            checkedGroupFilterIds.Add(choice.EntityId);
        RebuildHostRows();
    }

    private void ResetGroupFilterInternal()
    {
        checkedGroupFilterIds.Clear();
        GroupFilter = null;
        RebuildHostRows();
    }

    private void ToggleTagFilterInternal(TagFilterChoice choice)
    {
        if (!checkedTagFilterIds.Remove(choice.EntityId))
            checkedTagFilterIds.Add(choice.EntityId);
        RebuildHostRows();
    }

    private void ResetTagFilterInternal()
    {
        checkedTagFilterIds.Clear();
        RebuildHostRows();
    }

    /// <summary>Narrows the board to the group of a section's bar (and its subgroups).</summary>
    [RelayCommand]
    private void OpenGroup(SidebarGroupHeader header)
    {
        checkedGroupFilterIds.Clear();
        if (header.GroupId is { } groupId)
            checkedGroupFilterIds.Add(groupId);
        GroupFilter = null;
        RebuildHostRows();
    }

    /// <summary>Connects every host of a board section's group that the filter lets through.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ConnectAllAsync(SidebarGroupHeader header)
    {
        foreach (var row in HostBoardOrder.Where(row => row.Host.GroupId == header.GroupId).ToList())
            await ConnectHostAsync(row).ConfigureAwait(true);
    }

    /// <summary>Acknowledges every sync conflict shown, which clears them from this device's list.</summary>
    [RelayCommand]
    private async Task DismissConflictsAsync(CancellationToken cancellationToken)
    {
        foreach (var row in ConflictRows.ToList())
            await session.AcknowledgeConflictAsync(row.Id, cancellationToken).ConfigureAwait(true);
        ConflictRows.ReplaceAll([]);
        OnPropertyChanged(nameof(RemoteProposalOpen));
    }

    private void ToggleGroupInternal(SidebarGroupHeader header)
    {
        if (header.GroupId is { } groupId && !collapsedGroups.Remove(groupId))
            collapsedGroups.Add(groupId);
        RebuildHostRows();
    }

    private void ToggleAllGroupsInternal()
    {
        if (collapsedGroups.Count > 0)
            collapsedGroups.Clear();
        else
            collapsedGroups.UnionWith(HostGroups.Select(group => group.EntityId));
        RebuildHostRows();
    }

    private void ShowSectionInternal(VaultSection section)
    {
        Section = section;
        RebuildVaultItems();
    }

    private void OpenAddSheetInternal() => IsAddSheetOpen = true;

    private void CloseAddSheetInternal() => IsAddSheetOpen = false;

    private void OpenKeychainAddSheetInternal() => IsKeychainAddSheetOpen = true;

    private void CloseKeychainAddSheetInternal() => IsKeychainAddSheetOpen = false;

    // ---- Choosing hosts ----
    private void ChooseHostInternal(HostRowViewModel row) => ChooseHosts([row], replace: true);

    private void ToggleHostChoiceInternal(HostRowViewModel row)
    {
        if (!chosenHostIds.Remove(row.EntityId))
            chosenHostIds.Add(row.EntityId);
        SelectedHost = row;
        RebuildHostRows();
    }

    private void ExtendHostChoiceInternal(HostRowViewModel row) => ChooseHosts([row], replace: false);

    private void ClearHostChoiceInternal()
    {
        chosenHostIds.Clear();
        IsHostActionSheetOpen = false;
        RebuildHostRows();
    }

    /// <summary>Chooses the hosts, in place of the chosen ones or besides them.</summary>
    internal void ChooseHosts(IEnumerable<HostRowViewModel> rows, bool replace)
    {
        if (replace)
            chosenHostIds.Clear();
        foreach (var row in rows)
        {
            chosenHostIds.Add(row.EntityId);
            SelectedHost = row;
        }

        RebuildHostRows();
    }

    /// <summary>Chooses the board's hosts from the anchor to the row, both included.</summary>
    internal void ChooseHostRun(HostRowViewModel? anchor, HostRowViewModel row, bool replace)
    {
        var from = anchor is null ? -1 : HostBoardOrder.IndexOf(anchor);
        var to = HostBoardOrder.IndexOf(row);
        if (from < 0 || to < 0)
        {
            ChooseHosts([row], replace);
            return;
        }

        ChooseHosts(HostBoardOrder.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).ToList(), replace);
        SelectedHost = row;
    }

    private List<HostRowViewModel> ChosenHosts() => [.. Hosts.Where(row => chosenHostIds.Contains(row.EntityId))];

    /// <summary>The keys and credentials of their own that the chosen hosts use, each once.</summary>
    private List<MovableBinding> ChosenBindings() => [.. ChosenHosts().Select(BindingOf).OfType<MovableBinding>().Distinct()];

    private void OpenHostActionSheetInternal() => IsHostActionSheetOpen = true;

    private void CloseHostActionSheetInternal() => IsHostActionSheetOpen = false;

    private void BrowseChosenHostInternal()
    {
        if ((ChosenHosts().FirstOrDefault() ?? SelectedHost) is { } row)
            HostFilesRequested?.Invoke(this, new HostFilesEventArgs(row));
    }

    private void EditChosenHostInternal()
    {
        if (ChosenHosts() is [var only])
        {
            SelectedHost = only;
            EditSelectedHostInternal();
        }
    }

    private void MoveChosenHostsToVaultInternal() => OpenChosenHostVaultPanel(copy: false);

    private void CopyChosenHostsToVaultInternal() => OpenChosenHostVaultPanel(copy: true);

    private void OpenChosenHostVaultPanel(bool copy)
    {
        ChosenHostsAreBeingCopied = copy;
        SelectedChosenHostVault = VaultChoices.FirstOrDefault(choice => ChosenHosts().Any(row => row.VaultId != choice.VaultId));
        IsHostActionSheetOpen = false;
        IsSendingChosenHostsToAVault = true;
    }

    private void CancelSendingChosenHostsInternal() => IsSendingChosenHostsToAVault = false;

    private async Task ConfirmChosenHostsTransferAsyncInternal(CancellationToken cancellationToken)
    {
        if (SelectedChosenHostVault is not { } target)
            return;

        var copy = ChosenHostsAreBeingCopied;
        var rows = ChosenHosts().Where(row => row.VaultId != target.VaultId).ToList();
        await RunAsync(copy ? "Copying…" : "Moving…", async () =>
        {
            var notes = string.Empty;
            // A key or credential several chosen hosts share moves once; the later hosts take the moved copy.
            var carried = new Dictionary<Guid, Guid>();
            foreach (var row in rows)
            {
                // A group and tags belong to the vault the host leaves.
                var landed = row.Host with { GroupId = null, TagIds = TagSet.Empty };
                if (copy)
                {
                    await session.Hosts.CreateAsync(target.VaultId, landed, cancellationToken).ConfigureAwait(true);
                    continue;
                }

                if (BringsTheChosenBindingAlong && BindingOf(row) is { } bring)
                {
                    if (!carried.TryGetValue(bring.EntityId, out var movedId))
                    {
                        (landed, var note) = await BringBindingAlongAsync(landed, row.EntityId, bring, target.VaultId, cancellationToken).ConfigureAwait(true);
                        notes += note;
                        movedId = (bring.Kind == ResolvedBindingKind.SshKey ? landed.SshKeyId : landed.CredentialId) ?? bring.EntityId;
                        carried[bring.EntityId] = movedId;
                    }

                    landed = bring.Kind == ResolvedBindingKind.SshKey ? landed with { SshKeyId = movedId } : landed with { CredentialId = movedId };
                }

                await session.Hosts.MoveAsync(row.VaultId, target.VaultId, row.EntityId, landed, cancellationToken).ConfigureAwait(true);
            }

            IsSendingChosenHostsToAVault = false;
            chosenHostIds.Clear();
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"{(copy ? "Copied" : "Moved")} {rows.Count} host(s) to '{target.Name}'.{notes}";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>The host's own key or credential, when it can follow the host to another vault.</summary>
    private MovableBinding? BindingOf(HostRowViewModel row) => row.Host switch
    {
        { SshKeyId: { } keyId } when Keys.FirstOrDefault(key => key.EntityId == keyId && key.VaultId == row.VaultId) is { } key
            => new MovableBinding(ResolvedBindingKind.SshKey, keyId, row.VaultId, key.Label),
        { CredentialId: { } credentialId } when Credentials.FirstOrDefault(c => c.EntityId == credentialId && c.VaultId == row.VaultId) is { } credential
            => new MovableBinding(ResolvedBindingKind.Credential, credentialId, row.VaultId, credential.Label),
        _ => null,
    };

    private void RegroupChosenHostsInternal()
    {
        SelectedChosenHostGroup = null;
        IsHostActionSheetOpen = false;
        IsRegroupingChosenHosts = true;
    }

    private void CancelRegroupChosenHostsInternal() => IsRegroupingChosenHosts = false;

    private async Task ConfirmRegroupChosenHostsAsyncInternal(CancellationToken cancellationToken)
    {
        if (SelectedChosenHostGroup is not { } group)
            return;

        // A group lives in one vault, so only the chosen hosts of that vault can be filed under it.
        var rows = ChosenHosts().Where(row => row.VaultId == group.VaultId && !row.IsReadOnly).ToList();
        await RunAsync("Saving…", async () =>
        {
            foreach (var row in rows)
                await session.Hosts.UpdateAsync(row.VaultId, row.EntityId, row.Host with { GroupId = group.EntityId }, cancellationToken).ConfigureAwait(true);
            IsRegroupingChosenHosts = false;
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"Filed {rows.Count} host(s) under '{group.Label}'.";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task DuplicateChosenHostsAsyncInternal(CancellationToken cancellationToken)
    {
        var rows = ChosenHosts();
        await RunAsync("Copying…", async () =>
        {
            foreach (var row in rows)
                await session.Hosts.CreateAsync(row.VaultId, row.Host with { Label = row.Label + " (copy)" }, cancellationToken).ConfigureAwait(true);
            IsHostActionSheetOpen = false;
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"Duplicated {rows.Count} host(s).";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    private void DeleteChosenHostsInternal()
    {
        var rows = ChosenHosts();
        if (rows.Count == 0)
            return;
        IsHostActionSheetOpen = false;
        PendingDeletion = new DeletionRequest(DeletionTarget.ChosenHosts, Guid.Empty,
            rows.Count == 1 ? $"Delete '{rows[0].Label}'?" : $"Delete {rows.Count} hosts?",
            "They are removed from every device this vault syncs to.", string.Empty);
    }

    // ---- The host pane and the host editor ----
    private void OpenHostPaneInternal(HostRowViewModel row)
    {
        SelectedHost = row;
        IsHostPaneOpen = true;
    }

    private void CloseDrawerInternal()
    {
        IsEditing = false;
        IsEditingGroup = false;
        IsHostPaneOpen = false;
        IsMovingHost = false;
        editingEntityId = null;
        EditingGroupId = null;
    }

    private void NewHostInternal()
    {
        editingEntityId = null;
        EditorSelectedVault = VaultChoices.FirstOrDefault(choice => choice.VaultId == session.ActiveVaultId) ?? VaultChoices.FirstOrDefault();
        FillHostEditor(null);
        IsAddSheetOpen = false;
        IsEditing = true;
    }

    private void EditSelectedHostInternal()
    {
        if (SelectedHost is not { } row)
            return;
        editingEntityId = row.EntityId;
        editingHostVaultId = row.VaultId;
        EditorSelectedVault = VaultChoices.FirstOrDefault(choice => choice.VaultId == row.VaultId) ?? new VaultChoiceViewModel(row.VaultId, row.VaultName, false);
        FillHostEditor(row.Host);
        IsEditing = true;
    }

    private void FillHostEditor(HostSecret? host)
    {
        EditorLabel = host?.Label;
        EditorHostname = host?.Hostname;
        (EditorPort, EditorPortText) = (host?.Port, host?.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        EditorUsername = host?.Username;
        EditorNotes = host?.Notes;
        EditorRelayEnabled = host?.RelayEnabled ?? false;
        EditorSelectedGroup = GroupChoices.FirstOrDefault(choice => choice.EntityId == host?.GroupId);
        EditorSelectedAuthentication = host switch
        {
            { SshKeyId: { } keyId } => AuthenticationChoices.FirstOrDefault(choice => choice.EntityId == keyId) ?? AuthenticationChoice.Missing(AuthenticationKind.SshKey, keyId),
            { CredentialId: { } credentialId } => AuthenticationChoices.FirstOrDefault(choice => choice.EntityId == credentialId) ?? AuthenticationChoice.Missing(AuthenticationKind.Credential, credentialId),
            { AsksForPassword: true } => AuthenticationChoice.Typed,
            _ => AuthenticationChoice.Inherited,
        };
        editorTagIds = host?.TagIds ?? TagSet.Empty;
        EditorNewTag = string.Empty;
        EditorNewCredentialLabel = string.Empty;
        IsAddingEditorCredential = false;
        EditorPins.ReplaceAll(host?.PinnedPaths ?? PinnedPathList.Empty);
        EditorForwards.ReplaceAll(host?.PortForwards ?? PortForwardList.Empty);
        (EditorNewPin, EditorNewForwardKind, EditorNewForwardBindPort, EditorNewForwardTarget) = (string.Empty, 0, null, null);
        FillSpelunkEditor(host?.Spelunk);
        BuildTagChoices();
    }

    [RelayCommand]
    private void AddEditorPin()
    {
        if (EditorNewPin?.Trim() is { Length: > 0 } path && !EditorPins.Contains(path))
            EditorPins.Add(path);
        EditorNewPin = string.Empty;
    }

    [RelayCommand]
    private void UnpinPath(string path) => EditorPins.Remove(path);

    /// <summary>Adds the forward the editor describes: a listening port and, but for a dynamic one, a <c>host:port</c> target.</summary>
    [RelayCommand]
    private void AddEditorForward()
    {
        var kind = (PortForwardKind)EditorNewForwardKind;
        var target = kind == PortForwardKind.Dynamic ? string.Empty : EditorNewForwardTarget?.Trim() ?? string.Empty;
        var colon = target.LastIndexOf(':');
        var rule = new PortForwardRule
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            BindPort = int.TryParse(EditorNewForwardBindPort, System.Globalization.CultureInfo.InvariantCulture, out var bind) ? bind : 0,
            TargetHost = kind == PortForwardKind.Dynamic ? null : colon < 0 ? target : target[..colon],
            TargetPort = colon >= 0 && int.TryParse(target[(colon + 1)..], System.Globalization.CultureInfo.InvariantCulture, out var port) ? port : null,
        };
        if (!rule.TryValidate(out var reason))
        {
            Status = reason;
            return;
        }

        EditorForwards.Add(rule);
        (EditorNewForwardBindPort, EditorNewForwardTarget) = (null, null);
    }

    [RelayCommand]
    private void RemoveForward(PortForwardRule rule) => EditorForwards.Remove(rule);

    [RelayCommand]
    private void ToggleTag(TagFilterChoice choice)
    {
        editorTagIds = editorTagIds.Contains(choice.EntityId)
            ? TagSet.Create(editorTagIds.Where(id => id != choice.EntityId))
            : TagSet.Create([.. editorTagIds, choice.EntityId]);
        BuildTagChoices();
    }

    [RelayCommand]
    private Task AddEditorTag(CancellationToken cancellationToken) => AddEditorTagAsync(cancellationToken);

    [RelayCommand]
    private Task AddNewCredential(CancellationToken cancellationToken) => AddNewCredentialAsync(cancellationToken);

    private void CancelEditInternal()
    {
        IsEditing = false;
        editingEntityId = null;
    }

    /// <summary>The host the editor describes, over the edited host so what the editor does not show is kept.</summary>
    private HostSecret BuildHost()
    {
        var existing = editingEntityId is { } id ? Hosts.FirstOrDefault(row => row.EntityId == id)?.Host : null;
        var authentication = EditorSelectedAuthentication;
        return (existing ?? new HostSecret { Label = string.Empty, Hostname = string.Empty }) with
        {
            Label = EditorLabel?.Trim() ?? string.Empty,
            Hostname = EditorHostname?.Trim() ?? string.Empty,
            Port = EditorPort,
            Username = string.IsNullOrWhiteSpace(EditorUsername) ? null : EditorUsername.Trim(),
            Notes = string.IsNullOrWhiteSpace(EditorNotes) ? null : EditorNotes,
            RelayEnabled = EditorRelayEnabled,
            GroupId = EditorSelectedGroup?.EntityId,
            TagIds = editorTagIds,
            PinnedPaths = PinnedPathList.Create(EditorPins),
            PortForwards = PortForwardList.Create(EditorForwards),
            Spelunk = BuildSpelunkRoute(existing?.Spelunk),
            SshKeyId = authentication?.Kind == AuthenticationKind.SshKey ? authentication.EntityId : null,
            CredentialId = authentication?.Kind == AuthenticationKind.Credential ? authentication.EntityId : null,
            AsksForPassword = authentication?.Kind == AuthenticationKind.Typed ? true : null,
        };
    }

    private async Task WriteHostAsync(HostSecret host, CancellationToken cancellationToken)
    {
        if (editingEntityId is { } hostId)
            await session.Hosts.UpdateAsync(editingHostVaultId, hostId, host, cancellationToken).ConfigureAwait(true);
        else
            await session.Hosts.CreateAsync(EditorSelectedVault?.VaultId ?? session.ActiveVaultId, host, cancellationToken).ConfigureAwait(true);
        IsEditing = false;
        editingEntityId = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        Status = $"Saved '{host.Label}'.";
    }

    // ---- Groups ----
    private void NewGroupInternal()
    {
        EditingGroupId = null;
        editingGroupVaultId = null;
        editingGroupVaultName = null;
        GroupEditorSelectedVault = VaultChoices.FirstOrDefault(choice => choice.VaultId == session.ActiveVaultId) ?? VaultChoices.FirstOrDefault();
        FillGroupEditor(null);
        IsAddSheetOpen = false;
        IsEditingGroup = true;
    }

    private void EditGroupInternal(HostGroupRowViewModel row)
    {
        EditingGroupId = row.EntityId;
        editingGroupVaultId = row.VaultId;
        editingGroupVaultName = row.VaultName;
        FillGroupEditor(row);
        IsEditingGroup = true;
    }

    private void FillGroupEditor(HostGroupRowViewModel? row)
    {
        var group = row?.Group;
        GroupEditorLabel = group?.Label ?? string.Empty;
        GroupEditorDefaultPort = group?.DefaultPort;
        GroupEditorDefaultUsername = group?.DefaultUsername;
        GroupEditorSelectedParent = groupsByVault.GetValueOrDefault(row?.VaultId ?? GroupEditorSelectedVault?.VaultId ?? session.ActiveVaultId)
            ?.FirstOrDefault(choice => choice.EntityId == group?.ParentId);
        GroupEditorSelectedAuthentication = group switch
        {
            { DefaultSshKeyId: { } keyId } => AuthenticationChoices.FirstOrDefault(choice => choice.EntityId == keyId) ?? AuthenticationChoice.Missing(AuthenticationKind.SshKey, keyId),
            { DefaultCredentialId: { } credentialId } => AuthenticationChoices.FirstOrDefault(choice => choice.EntityId == credentialId) ?? AuthenticationChoice.Missing(AuthenticationKind.Credential, credentialId),
            _ => AuthenticationChoice.Inherited,
        };
    }

    /// <summary>The key or credential the group editor binds, when it binds one of that kind.</summary>
    private Guid? GroupBound(AuthenticationKind kind) =>
        GroupEditorSelectedAuthentication is { } choice && choice.Kind == kind ? choice.EntityId : null;

    private async Task WriteGroupAsync(HostGroupSecret group, Guid? renaming, CancellationToken cancellationToken)
    {
        if (renaming is { } groupId)
            await session.HostGroups.UpdateAsync(editingGroupVaultId ?? session.ActiveVaultId, groupId, group, cancellationToken).ConfigureAwait(true);
        else
            await session.HostGroups.CreateAsync(GroupEditorSelectedVault?.VaultId ?? session.ActiveVaultId, group, cancellationToken).ConfigureAwait(true);
        IsEditingGroup = false;
        EditingGroupId = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        Status = $"Saved the group '{group.Label}'.";
    }

    private void CancelGroupEditInternal()
    {
        IsEditingGroup = false;
        EditingGroupId = null;
    }

    private void OpenGroupSheetInternal(SidebarGroupHeader header) => GroupSheet = header;

    private void CloseGroupSheetInternal() => GroupSheet = null;

    private void EditGroupFromHeadingInternal(SidebarGroupHeader header) => FromHeading(header, EditGroupInternal);

    private void MoveGroupFromHeadingInternal(SidebarGroupHeader header) => FromHeading(header, MoveGroupInternal);

    private void DeleteGroupFromHeadingInternal(SidebarGroupHeader header) => FromHeading(header, DeleteGroupInternal);

    private void FromHeading(SidebarGroupHeader header, Action<HostGroupRowViewModel> act)
    {
        GroupSheet = null;
        if (header.Model is { } row)
            act(row);
    }

    private void DeleteGroupInternal(HostGroupRowViewModel row)
    {
        DeletionTakesTheHostsToo = false;
        PendingDeletion = new DeletionRequest(DeletionTarget.Group, row.EntityId, $"Delete the group '{row.Label}'?",
            "Its subgroups move up a level.", row.HasHosts ? $"{row.HostCount} host(s) are filed under it." : string.Empty)
        {
            Choice = row.HasHosts ? "Delete its hosts too" : string.Empty,
        };
    }

    // ---- Moving a host or a group to another vault ----
    private void MoveHostInternal()
    {
        if (SelectedHost is not { } row)
            return;
        movingHostId = row.EntityId;
        SelectedMoveVault = VaultChoices.FirstOrDefault(choice => choice.VaultId != row.VaultId);
        IsMovingHost = true;
    }

    private void CancelMoveHostInternal()
    {
        IsMovingHost = false;
        movingHostId = null;
    }

    private async Task ConfirmMoveHostAsyncInternal(CancellationToken cancellationToken)
    {
        if (SelectedMoveVault is not { } target || Hosts.FirstOrDefault(row => row.EntityId == movingHostId) is not { } row)
            return;
        await RunAsync("Moving…", async () =>
        {
            var landed = row.Host with { GroupId = null, TagIds = TagSet.Empty };
            var note = string.Empty;
            if (BringsTheBindingAlong && BindingOf(row) is { } bring)
                (landed, note) = await BringBindingAlongAsync(landed, row.EntityId, bring, target.VaultId, cancellationToken).ConfigureAwait(true);
            await session.Hosts.MoveAsync(row.VaultId, target.VaultId, row.EntityId, landed, cancellationToken).ConfigureAwait(true);
            CancelMoveHostInternal();
            IsHostPaneOpen = false;
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"Moved '{row.Label}' to '{target.Name}'.{note}";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    private void MoveGroupInternal(HostGroupRowViewModel row)
    {
        movingGroupId = row.EntityId;
        MovingGroupLabel = row.Label;
        SelectedMoveGroupVault = VaultChoices.FirstOrDefault(choice => choice.VaultId != row.VaultId);
        IsMovingGroup = true;
    }

    private void CancelMoveGroupInternal()
    {
        IsMovingGroup = false;
        movingGroupId = null;
    }

    private async Task ConfirmMoveGroupAsyncInternal(CancellationToken cancellationToken)
    {
        if (SelectedMoveGroupVault is not { } target || HostGroups.FirstOrDefault(group => group.EntityId == movingGroupId) is not { } root)
            return;

        // Parents before children: a group joins once its parent has.
        var subtree = new List<HostGroupRowViewModel> { root };
        for (var i = 0; i < subtree.Count; i++)
            subtree.AddRange(HostGroups.Where(group => group.VaultId == root.VaultId && group.Group.ParentId == subtree[i].EntityId));
        var ids = subtree.Select(group => group.EntityId).ToHashSet();
        var filed = Hosts.Where(row => row.VaultId == root.VaultId && row.Host.GroupId is { } groupId && ids.Contains(groupId)).ToList();
        await RunAsync("Moving…", async () =>
        {
            await MoveGroupSubtreeAsync(subtree, filed, target.VaultId, cancellationToken).ConfigureAwait(true);
            CancelMoveGroupInternal();
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"Moved '{root.Label}' with {subtree.Count - 1} subgroup(s) and {filed.Count} host(s) to '{target.Name}'.";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    // ---- Deleting, once confirmed ----
    [RelayCommand]
    private void CancelDelete() => PendingDeletion = null;

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ConfirmDeleteAsync(CancellationToken cancellationToken)
    {
        if (PendingDeletion is not { } request)
            return;
        PendingDeletion = null;
        await RunAsync("Deleting…", async () =>
        {
            switch (request.Target)
            {
                case DeletionTarget.Host or DeletionTarget.ChosenHosts:
                    var rows = request.Target == DeletionTarget.Host ? Hosts.Where(row => row.EntityId == request.EntityId).ToList() : ChosenHosts();
                    foreach (var row in rows)
                        await session.Hosts.DeleteAsync(row.VaultId, row.EntityId, cancellationToken).ConfigureAwait(true);
                    chosenHostIds.Clear();
                    break;
                case DeletionTarget.Group when HostGroups.FirstOrDefault(group => group.EntityId == request.EntityId) is { } doomed:
                    await DeleteGroupAsync(doomed, DeletionTakesTheHostsToo, cancellationToken).ConfigureAwait(true);
                    break;
                case DeletionTarget.Key when Keys.FirstOrDefault(key => key.EntityId == request.EntityId) is { } key:
                    await session.SshKeys.DeleteAsync(key.VaultId, key.EntityId, cancellationToken).ConfigureAwait(true);
                    break;
                case DeletionTarget.Credential when Credentials.FirstOrDefault(c => c.EntityId == request.EntityId) is { } credential:
                    await session.Credentials.DeleteAsync(credential.VaultId, credential.EntityId, cancellationToken).ConfigureAwait(true);
                    break;
                case DeletionTarget.Tag when Tags.FirstOrDefault(tag => tag.EntityId == request.EntityId) is { } tag:
                    await session.Tags.DeleteAsync(tag.VaultId, tag.EntityId, cancellationToken).ConfigureAwait(true);
                    break;
                case DeletionTarget.ObjectStore when objectStoreVaults.TryGetValue(request.EntityId, out var storeVault):
                    await session.ObjectStores.DeleteAsync(storeVault, request.EntityId, cancellationToken).ConfigureAwait(true);
                    break;
            }

            IsHostPaneOpen = false;
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = "Deleted.";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Deletes a group; its subgroups and (unless they go too) its hosts move up to its parent.</summary>
    private async Task DeleteGroupAsync(HostGroupRowViewModel doomed, bool withHosts, CancellationToken cancellationToken)
    {
        var parentId = doomed.Group.ParentId;
        foreach (var child in HostGroups.Where(group => group.VaultId == doomed.VaultId && group.Group.ParentId == doomed.EntityId))
            await session.HostGroups.UpdateAsync(child.VaultId, child.EntityId, child.Group with { ParentId = parentId }, cancellationToken).ConfigureAwait(true);
        foreach (var row in Hosts.Where(row => row.VaultId == doomed.VaultId && row.Host.GroupId == doomed.EntityId))
        {
            if (withHosts)
                await session.Hosts.DeleteAsync(row.VaultId, row.EntityId, cancellationToken).ConfigureAwait(true);
            else
                await session.Hosts.UpdateAsync(row.VaultId, row.EntityId, row.Host with { GroupId = parentId }, cancellationToken).ConfigureAwait(true);
        }

        await session.HostGroups.DeleteAsync(doomed.VaultId, doomed.EntityId, cancellationToken).ConfigureAwait(true);
    }

    // ---- The keychain ----
    private void EditSelectedItemInternal()
    {
        switch (SelectedVaultItem)
        {
            case { Kind: VaultItemKind.Key } item when Keys.FirstOrDefault(key => key.EntityId == item.EntityId) is { } key:
                editingKeyId = key.EntityId;
                editingKeyVaultId = key.VaultId;
                (KeyEditorLabel, KeyEditorPrivateKey, KeyEditorPassphrase, KeyEditorPublicKey, KeyEditorNotes) =
                    (key.Key.Label, key.Key.PrivateKeyPem, key.Key.Passphrase, key.Key.PublicKey, key.Key.Notes);
                IsEditingKey = true;
                break;
            case { Kind: VaultItemKind.Credential } item when Credentials.FirstOrDefault(c => c.EntityId == item.EntityId) is { } credential:
                editingCredentialId = credential.EntityId;
                editingCredentialVaultId = credential.VaultId;
                (CredentialEditorLabel, CredentialEditorUsername, CredentialEditorPassword, CredentialEditorNotes) =
                    (credential.Credential.Label, credential.Credential.Username, credential.Credential.Password, credential.Credential.Notes);
                IsEditingCredential = true;
                break;
            case { Kind: VaultItemKind.Tag } item when Tags.FirstOrDefault(tag => tag.EntityId == item.EntityId) is { } tag:
                editingTagId = tag.EntityId;
                editingTagVaultId = tag.VaultId;
                TagEditorLabel = tag.Label;
                IsEditingTag = true;
                break;
            case { Kind: VaultItemKind.ObjectStore } item when ObjectStores.FirstOrDefault(store => store.EntityId == item.EntityId) is { } store:
                editingObjectStoreId = store.EntityId;
                (BucketEditorLabel, BucketEditorBucket, BucketEditorAccessKeyId, BucketEditorSecretAccessKey) =
                    (store.Store.Label, store.Store.Bucket, store.Store.AccessKeyId, store.Store.SecretAccessKey);
                (BucketEditorRegion, BucketEditorEndpoint, BucketEditorUsePathStyle, BucketEditorNotes) =
                    (store.Store.Region, store.Store.Endpoint, store.Store.UsePathStyle, store.Store.Notes);
                IsEditingObjectStore = true;
                break;
        }
    }

    private void DeleteSelectedItemInternal()
    {
        if (SelectedVaultItem is not { } item)
            return;
        var target = item.Kind switch
        {
            VaultItemKind.Key => DeletionTarget.Key,
            VaultItemKind.Credential => DeletionTarget.Credential,
            VaultItemKind.Tag => DeletionTarget.Tag,
            _ => DeletionTarget.ObjectStore,
        };
        PendingDeletion = new DeletionRequest(target, item.EntityId, $"Delete '{item.Name}'?",
            "It is removed from every device this vault syncs to.", item.UsedBySummary);
    }

    /// <summary>Asks where the selected key or credential should move; tags and object stores stay in their vault.</summary>
    [RelayCommand]
    private void MoveSelectedItem()
    {
        var vaultId = SelectedVaultItem switch
        {
            { Kind: VaultItemKind.Key } item => Keys.FirstOrDefault(key => key.EntityId == item.EntityId)?.VaultId,
            { Kind: VaultItemKind.Credential } item => Credentials.FirstOrDefault(c => c.EntityId == item.EntityId)?.VaultId,
            _ => null,
        };
        if (SelectedVaultItem is not { } moving || vaultId is not { } from)
        {
            Status = "Only keys and credentials move between vaults.";
            return;
        }

        (movingItemId, movingItemKind, movingItemVaultId) = (moving.EntityId, moving.Kind, from);
        MovingItemLabel = moving.Name;
        MovingItemUsage = moving.UsedBySummary;
        SelectedMoveItemVault = VaultChoices.FirstOrDefault(choice => choice.VaultId != from);
        IsMovingItem = true;
    }

    [RelayCommand]
    private void CancelMoveItem()
    {
        IsMovingItem = false;
        movingItemId = null;
    }

    /// <summary>Moves the key or credential and points the hosts and groups that used it at the moved copy.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ConfirmMoveItemAsync(CancellationToken cancellationToken)
    {
        if (movingItemId is not { } itemId || SelectedMoveItemVault is not { } target)
            return;
        var kind = movingItemKind == VaultItemKind.Key ? ResolvedBindingKind.SshKey : ResolvedBindingKind.Credential;
        var binding = new MovableBinding(kind, itemId, movingItemVaultId, MovingItemLabel ?? string.Empty);
        await RunAsync("Moving…", async () =>
        {
            var (hosts, groups) = PointingAt(kind, itemId);
            if (await MoveBindingAsync(binding, target.VaultId, cancellationToken).ConfigureAwait(true) is { } movedId)
            {
                var followed = await ReAimAsync(hosts, groups, kind, movedId, cancellationToken).ConfigureAwait(true);
                Status = $"Moved '{binding.Label}' to '{target.Name}'.{WhatFollowedIt(followed)}";
            }

            CancelMoveItem();
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private void NewKey()
    {
        editingKeyId = null;
        editingKeyVaultId = session.ActiveVaultId;
        (KeyEditorLabel, KeyEditorPrivateKey, KeyEditorPassphrase, KeyEditorPublicKey, KeyEditorNotes) = (null, null, null, null, null);
        IsKeychainAddSheetOpen = false;
        IsEditingKey = true;
    }

    /// <summary>Stores the key the editor holds: a pasted or imported private key.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveKeyAsync(CancellationToken cancellationToken)
    {
        var key = new SshKeySecret
        {
            Label = KeyEditorLabel?.Trim() ?? string.Empty,
            PrivateKeyPem = KeyEditorPrivateKey?.Trim() ?? string.Empty,
            Passphrase = string.IsNullOrEmpty(KeyEditorPassphrase) ? null : KeyEditorPassphrase,
            PublicKey = string.IsNullOrWhiteSpace(KeyEditorPublicKey) ? null : KeyEditorPublicKey.Trim(),
            Notes = string.IsNullOrWhiteSpace(KeyEditorNotes) ? null : KeyEditorNotes,
        };
        if (!key.TryValidate(out var reason))
        {
            Status = reason;
            return;
        }

        await RunAsync("Saving…", () => WriteKeyAsync(editingKeyId, editingKeyVaultId, key, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private void OpenKeyGenerator()
    {
        (GenerateComment, KeyEditorLabel, KeyEditorPublicKey, KeyEditorNotes) = (string.Empty, null, null, null);
        IsKeychainAddSheetOpen = false;
        IsGeneratingKey = true;
    }

    /// <summary>Makes a new key pair here and stores it.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task GenerateKeyAsync(CancellationToken cancellationToken)
    {
        var comment = string.IsNullOrWhiteSpace(GenerateComment) ? $"calravo-{Environment.MachineName}" : GenerateComment.Trim();
        var generated = SshKeyGenerator.Generate(GenerateAlgorithm, comment);
        var key = new SshKeySecret
        {
            Label = string.IsNullOrWhiteSpace(KeyEditorLabel) ? comment : KeyEditorLabel.Trim(),
            PrivateKeyPem = generated.PrivateKeyArmour,
            PublicKey = generated.PublicKeyLine,
            Notes = string.IsNullOrWhiteSpace(KeyEditorNotes) ? null : KeyEditorNotes,
        };
        await RunAsync("Saving…", () => WriteKeyAsync(null, session.ActiveVaultId, key, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task WriteKeyAsync(Guid? keyId, Guid vaultId, SshKeySecret key, CancellationToken cancellationToken)
    {
        if (keyId is { } id)
            await session.SshKeys.UpdateAsync(vaultId, id, key, cancellationToken).ConfigureAwait(true);
        else
            await session.SshKeys.CreateAsync(vaultId, key, cancellationToken).ConfigureAwait(true);
        IsEditingKey = false;
        IsGeneratingKey = false;
        editingKeyId = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        Status = $"Saved the key '{key.Label}'.";
    }

    [RelayCommand]
    private void NewCredential()
    {
        editingCredentialId = null;
        editingCredentialVaultId = session.ActiveVaultId;
        ClearCredentialEditor();
        IsKeychainAddSheetOpen = false;
        IsEditingCredential = true;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SaveCredential(CancellationToken cancellationToken) => SaveCredentialAsync(cancellationToken);

    private CredentialSecret BuildCredential() => new()
    {
        Label = CredentialEditorLabel?.Trim() ?? string.Empty,
        Username = string.IsNullOrWhiteSpace(CredentialEditorUsername) ? null : CredentialEditorUsername.Trim(),
        Password = string.IsNullOrEmpty(CredentialEditorPassword) ? null : CredentialEditorPassword,
        Notes = string.IsNullOrWhiteSpace(CredentialEditorNotes) ? null : CredentialEditorNotes,
    };

    /// <summary>Empties the credential editor's fields; which credential is edited is kept.</summary>
    private void ClearCredentialEditor() =>
        (CredentialEditorLabel, CredentialEditorUsername, CredentialEditorPassword, CredentialEditorNotes) = (null, null, null, null);

    /// <summary>Stores the credential the host editor made, and binds the edited host to it.</summary>
    private async Task StoreNewCredentialAsync(CredentialSecret credential, CancellationToken cancellationToken)
    {
        var id = await session.Credentials.CreateAsync(EditorSelectedVault?.VaultId ?? session.ActiveVaultId, credential, cancellationToken).ConfigureAwait(true);
        IsAddingEditorCredential = false;
        (EditorNewCredentialLabel, EditorNewCredentialUsername, EditorNewCredentialPassword, EditorNewCredentialNotes) = (string.Empty, null, null, null);
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        EditorSelectedAuthentication = AuthenticationChoices.FirstOrDefault(choice => choice.EntityId == id);
        Status = $"Added '{credential.Label}'.";
    }

    [RelayCommand]
    private void NewTag()
    {
        editingTagId = null;
        editingTagVaultId = session.ActiveVaultId;
        TagEditorLabel = string.Empty;
        IsKeychainAddSheetOpen = false;
        IsEditingTag = true;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SaveTag(CancellationToken cancellationToken) => SaveTagAsync(cancellationToken);

    /// <summary>Opens the tag editor on one tag of Settings › Tags.</summary>
    [RelayCommand]
    private void RenameTag(TagRowViewModel tag)
    {
        editingTagId = tag.EntityId;
        editingTagVaultId = tag.VaultId;
        TagEditorLabel = tag.Label;
        IsEditingTag = true;
    }

    [RelayCommand]
    private void DeleteTag(TagRowViewModel tag) =>
        PendingDeletion = new DeletionRequest(DeletionTarget.Tag, tag.EntityId, $"Delete the tag '{tag.Label}'?",
            "Hosts that carry it simply stop showing it.", tag.Usage > 0 ? $"used by {tag.UsageText}" : string.Empty);

    [RelayCommand]
    private void CancelTagEdit()
    {
        IsEditingTag = false;
        editingTagId = null;
        TagEditorLabel = string.Empty;
    }

    /// <summary>Stores the tag the host editor made, and puts it on the edited host.</summary>
    private async Task StoreNewTagAsync(TagSecret tag, CancellationToken cancellationToken)
    {
        var id = await session.Tags.CreateAsync(EditorSelectedVault?.VaultId ?? session.ActiveVaultId, tag, cancellationToken).ConfigureAwait(true);
        editorTagIds = TagSet.Create([.. editorTagIds, id]);
        EditorNewTag = string.Empty;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        Status = $"Added the tag '{tag.Label}'.";
    }

    [RelayCommand]
    private void NewObjectStore()
    {
        editingObjectStoreId = null;
        (BucketEditorLabel, BucketEditorBucket, BucketEditorAccessKeyId, BucketEditorSecretAccessKey) = (null, null, null, null);
        (BucketEditorRegion, BucketEditorEndpoint, BucketEditorUsePathStyle, BucketEditorNotes) = (null, null, false, null);
        IsKeychainAddSheetOpen = false;
        IsEditingObjectStore = true;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SaveObjectStore(CancellationToken cancellationToken) => SaveObjectStoreAsync(cancellationToken);

    private ObjectStoreSecret BuildObjectStore() => new()
    {
        Label = BucketEditorLabel?.Trim() ?? string.Empty,
        Bucket = BucketEditorBucket?.Trim() ?? string.Empty,
        AccessKeyId = BucketEditorAccessKeyId?.Trim() ?? string.Empty,
        SecretAccessKey = BucketEditorSecretAccessKey ?? string.Empty,
        Region = string.IsNullOrWhiteSpace(BucketEditorRegion) ? null : BucketEditorRegion.Trim(),
        Endpoint = string.IsNullOrWhiteSpace(BucketEditorEndpoint) ? null : BucketEditorEndpoint.Trim(),
        UsePathStyle = BucketEditorUsePathStyle,
        Notes = string.IsNullOrWhiteSpace(BucketEditorNotes) ? null : BucketEditorNotes,
    };

    private async Task ApplyObjectStoreAsync(ObjectStoreSecret store, CancellationToken cancellationToken)
    {
        if (editingObjectStoreId is { } id)
            await session.ObjectStores.UpdateAsync(objectStoreVaults.GetValueOrDefault(id, session.ActiveVaultId), id, store, cancellationToken).ConfigureAwait(true);
        else
            await session.ObjectStores.CreateAsync(session.ActiveVaultId, store, cancellationToken).ConfigureAwait(true);
        IsEditingObjectStore = false;
        editingObjectStoreId = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        Status = $"Saved '{store.Label}'.";
    }

    private async Task StoreSnippetAsync(Guid? entityId, Guid vaultId, SnippetSecret snippet, CancellationToken cancellationToken)
    {
        if (entityId is { } id)
            await session.Snippets.UpdateAsync(vaultId, id, snippet, cancellationToken).ConfigureAwait(true);
        else
            await session.Snippets.CreateAsync(vaultId, snippet, cancellationToken).ConfigureAwait(true);
        Status = $"Saved '{snippet.Label}'.";
    }

    // ---- Known-host pins ----
    [RelayCommand]
    private async Task ForgetPinAsync(CancellationToken cancellationToken)
    {
        if (SelectedKnownHost is not { } pin)
            return;
        await RunAsync("Forgetting…", async () =>
        {
            await session.KnownHosts.DeleteAsync(pin.VaultId, pin.EntityId, cancellationToken).ConfigureAwait(true);
            await knownHostStore.RefreshAsync(cancellationToken).ConfigureAwait(true);
            SelectedKnownHost = null;
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            Status = $"Forgot the host key of {pin.Host}:{pin.Port}. The next connection asks again.";
        }).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task CopyPinFingerprintAsync()
    {
        if (SelectedKnownHost is { } pin)
            CopyRequested?.Invoke(this, pin.Fingerprint);
        return Task.CompletedTask;
    }

    // ---- Import ----
    /// <summary>Writes imported hosts (and the keys they bring) into a vault, the active one unless another is named.</summary>
    internal async Task<ImportOutcome> ImportHostsAsync(
        IReadOnlyList<ImportedHostRequest> requests, Guid? into = null, CancellationToken cancellationToken = default)
    {
        var tally = new ImportTally();
        string? failure = null;
        try
        {
            foreach (var batch in requests.Chunk(ImportBatchSize))
                await ImportBatchAsync(batch, tally, into ?? session.ActiveVaultId, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failure = exception.Message;
        }

        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
        return new ImportOutcome(tally.Hosts, tally.Keys, tally.Refused, failure);
    }

    /// <summary>Runs one write with the busy flag up; a failure is reported, not thrown, so the sync after it still runs.</summary>
    private async Task RunAsync(string busyText, Func<Task> work)
    {
        IsBusy = true;
        Status = busyText;
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            Status = exception.Message;
            await presentProblem(exception.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
