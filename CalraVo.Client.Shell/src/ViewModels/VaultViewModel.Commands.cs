/*
 * Exposes the vault screen's user actions as bindable commands. Each private method carries
 * RelayCommand, so the CommunityToolkit source generator emits a public command property named
 * after it, dropping any Async suffix (SyncAsync becomes SyncCommand). Each body only forwards to
 * a matching Internal method elsewhere in this partial class, which holds the behaviour. Most
 * commands are grouped into open, confirm and cancel sets for one sheet or flow. Only
 * ConnectToChosenHostAsync opts into overlapping runs; every other async command blocks a second
 * run while one is pending.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Import;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Session;
using CalraVo.Client.Sync;
using CalraVo.Client.Transfer;

namespace CalraVo.Client.Shell.ViewModels;

internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// A parameter typed GroupFilterChoice makes the generator emit a RelayCommand of that type, so
    /// the binding must pass the choice as its CommandParameter.
    /// </summary>
    [RelayCommand] private void ToggleGroupFilter(GroupFilterChoice choice) => ToggleGroupFilterInternal(choice);
    [RelayCommand] private void ResetGroupFilter() => ResetGroupFilterInternal();

    [RelayCommand] private void ToggleTagFilter(TagFilterChoice choice) => ToggleTagFilterInternal(choice);
    [RelayCommand] private void ResetTagFilter() => ResetTagFilterInternal();

    /// <summary>
    /// The header passed here is the sidebar heading being toggled, the same type the group heading
    /// context menu commands receive further down.
    /// </summary>
    [RelayCommand] private void ToggleGroup(SidebarGroupHeader header) => ToggleGroupInternal(header);

    [RelayCommand]
    private void ToggleAllGroups() => ToggleAllGroupsInternal();

    /// <summary>
    /// Setting false keeps the generated async command unable to execute while a sync is pending,
    /// so repeated taps never overlap. Calling Cancel on the generated command signals this token.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SyncAsync(CancellationToken cancellationToken) => SyncAsyncInternal(cancellationToken);

    // ---- Segmented control + Add FAB ----
    [RelayCommand]
    private void ShowSection(VaultSection section) => ShowSectionInternal(section);

    [RelayCommand] private void OpenAddSheet() => OpenAddSheetInternal();
    [RelayCommand] private void CloseAddSheet() => CloseAddSheetInternal();

    [RelayCommand] private void OpenKeychainAddSheet() => OpenKeychainAddSheetInternal();
    [RelayCommand] private void CloseKeychainAddSheet() => CloseKeychainAddSheetInternal();

    // Tap → chosen-host sheet.
    [RelayCommand] private void ChooseHost(HostRowViewModel row) => ChooseHostInternal(row);
    /// <summary>
    /// Toggle and Extend take the tapped row so the Internal methods can add or remove it, or widen
    /// the current choice to reach it. ClearHostChoice takes no row because it drops the whole
    /// choice.
    /// </summary>
    [RelayCommand]
    private void ToggleHostChoice(HostRowViewModel row) => ToggleHostChoiceInternal(row);
    [RelayCommand]
    private void ExtendHostChoice(HostRowViewModel row) => ExtendHostChoiceInternal(row);
    [RelayCommand] private void ClearHostChoice() => ClearHostChoiceInternal();

    // "..." → bulk action sheet.
    [RelayCommand] private void OpenHostActionSheet() => OpenHostActionSheetInternal();
    [RelayCommand] private void CloseHostActionSheet() => CloseHostActionSheetInternal();

    // Chosen-host sheet actions.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ConnectToChosenHostAsync() => ConnectToChosenHostAsyncInternal();

    [RelayCommand]
    private void BrowseChosenHost() => BrowseChosenHostInternal();

    [RelayCommand]
    private void EditChosenHost() => EditChosenHostInternal();
    [RelayCommand]
    private void MoveChosenHostsToVault() => MoveChosenHostsToVaultInternal();
    [RelayCommand]
    private void CopyChosenHostsToVault() => CopyChosenHostsToVaultInternal();
    /// <summary>
    /// The generated name CancelSendChosenHostsToAVaultCommand keeps the A, and the Internal method
    /// it calls has a different name from the command.
    /// </summary>
    [RelayCommand] private void CancelSendChosenHostsToAVault() => CancelSendingChosenHostsInternal();
    /// <summary>
    /// This confirm step finishes the send started by MoveChosenHostsToVault or
    /// CopyChosenHostsToVault. Cancelling the generated command signals this token.
    /// </summary>
    [RelayCommand]
    private Task ConfirmSendChosenHostsToAVaultAsync(CancellationToken cancellationToken) =>
        ConfirmChosenHostsTransferAsyncInternal(cancellationToken);
    [RelayCommand]
    private void RegroupChosenHosts() => RegroupChosenHostsInternal();
    [RelayCommand] private void CancelRegroupChosenHosts() => CancelRegroupChosenHostsInternal();
    [RelayCommand]
    private Task ConfirmRegroupChosenHostsAsync(CancellationToken cancellationToken) =>
        ConfirmRegroupChosenHostsAsyncInternal(cancellationToken);

    /// <summary>
    /// Without an explicit AllowConcurrentExecutions setting, the toolkit default applies, so a
    /// second duplicate request is refused while one is still running.
    /// </summary>
    [RelayCommand]
    private Task DuplicateChosenHostsAsync(CancellationToken cancellationToken) =>
        DuplicateChosenHostsAsyncInternal(cancellationToken);

    [RelayCommand]
    private void DeleteChosenHosts() => DeleteChosenHostsInternal();

    [RelayCommand] private void OpenHostPane(HostRowViewModel row) => OpenHostPaneInternal(row);
    [RelayCommand] private void CloseDrawer() => CloseDrawerInternal();

    [RelayCommand] private void NewHost() => NewHostInternal();
    [RelayCommand] private void EditSelectedHost() => EditSelectedHostInternal();
    // Timeline rows open the scoped editor for their kind.
    [RelayCommand] private void EditSelectedItem() => EditSelectedItemInternal();
    [RelayCommand] private void DeleteSelectedItem() => DeleteSelectedItemInternal();

    // Create-first Groups editor
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SaveGroupAsync(CancellationToken cancellationToken) => SaveGroupAsyncInternal(cancellationToken);

    /// <summary>
    /// The row-based group commands take a HostGroupRowViewModel, while the heading commands below
    /// take a SidebarGroupHeader, so each binds from a different list.
    /// </summary>
    [RelayCommand] private void EditGroup(HostGroupRowViewModel row) => EditGroupInternal(row);
    // Edit / Move / Delete from the persisted group heading context menu.
    [RelayCommand] private void OpenGroupSheet(SidebarGroupHeader header) => OpenGroupSheetInternal(header);
    [RelayCommand] private void CloseGroupSheet() => CloseGroupSheetInternal();
    [RelayCommand] private void EditGroupFromHeading(SidebarGroupHeader header) => EditGroupFromHeadingInternal(header);
    [RelayCommand] private void MoveGroupFromHeading(SidebarGroupHeader header) => MoveGroupFromHeadingInternal(header);
    [RelayCommand] private void DeleteGroupFromHeading(SidebarGroupHeader header) => DeleteGroupFromHeadingInternal(header);
    [RelayCommand] private void NewGroup() => NewGroupInternal();
    [RelayCommand] private void CancelGroupEdit() => CancelGroupEditInternal();
    [RelayCommand] private void DeleteGroup(HostGroupRowViewModel row) => DeleteGroupInternal(row);

    [RelayCommand] private void CancelEdit() => CancelEditInternal();

    /// <summary>
    /// Re-entry is blocked so that a second save tap cannot write the same host edit twice while
    /// the first save is pending.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SaveHostAsync(CancellationToken cancellationToken) => SaveHostAsyncInternal(cancellationToken);

    [RelayCommand] private void MoveHost() => MoveHostInternal();
    [RelayCommand] private void CancelMoveHost() => CancelMoveHostInternal();

    /// <summary>
    /// This command confirms the flow that MoveHost opens and CancelMoveHost abandons; it also
    /// blocks re-entry while a move is pending.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task ConfirmMoveHostAsync(CancellationToken cancellationToken) => ConfirmMoveHostAsyncInternal(cancellationToken);

    [RelayCommand] private void MoveGroup(HostGroupRowViewModel row) => MoveGroupInternal(row);
    [RelayCommand] private void CancelMoveGroup() => CancelMoveGroupInternal();

    /// <summary>
    /// This is the group counterpart of ConfirmMoveHostAsync and follows the same blocking and
    /// cancellation rules.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task ConfirmMoveGroupAsync(CancellationToken cancellationToken) => ConfirmMoveGroupAsyncInternal(cancellationToken);
}
