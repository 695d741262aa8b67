using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Auth;
using CalraVo.Client.Domain;
using CalraVo.Client.Import;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// Everything a signed-in session shows. Nothing here touches the vault
/// stores directly — it asks its Sync repositories.
/// </summary>
internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Writes one batch of imported hosts into a vault. Each host's key is
    /// bound first; keys already bound in this batch are reused through the
    /// shared lookup. Hosts that fail validation are counted as refused and
    /// skipped.
    /// </summary>
    private async Task ImportBatchAsync(
        IReadOnlyList<ImportedHostRequest> batch, ImportTally tally, Guid into, CancellationToken token)
    {
        // Case-insensitive so two requests naming the same key in different case share one bound
        // key rather than creating two. The lookup lives only for this batch, so a later batch can
        // bind the same key again.
        var boundKeys = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (ImportedHostRequest request in batch)
        {
            // A refused host is skipped before its key is bound, so an invalid host never leaves a
            // stray key behind.
            if (!request.Host.TryValidate(out _))
            {
                tally.Refused++;
                continue;
            }
            (Guid? keyId, bool created) = await BindImportedKeyAsync(request, boundKeys, into, token)
                .ConfigureAwait(true);
            // Only newly created keys count; a key reused from boundKeys binds the host without
            // adding to the tally.
            if (created) tally.Keys++;
            // A request with no key keeps whatever SshKeyId the imported host already carried.
            HostSecret host = keyId is { } key
                ? request.Host with { SshKeyId = key }
                : request.Host;
            await session.Hosts.CreateAsync(into, host, token).ConfigureAwait(true);
            tally.Hosts++;
        }
    }

    /// <summary>
    /// Moves the key or credential a binding points at into another vault.
    /// Returns the moved record's new id, or null when the row is gone.
    /// </summary>
    private async Task<Guid?> MoveBindingAsync(
        MovableBinding binding, Guid vaultId, CancellationToken cancellationToken)
    {
        if (binding.Kind == ResolvedBindingKind.SshKey)
        {
            // The row is looked up by both vault and entity id, since the same entity id may
            // appear in more than one vault.
            SshKeyRowViewModel? keyRow = Keys.FirstOrDefault(
                row => row.VaultId == binding.VaultId && row.EntityId == binding.EntityId);
            // The row supplies the key body to write into the target vault; without it there is
            // nothing to move, so null is returned instead of throwing.
            return keyRow is null
                ? null
                : await session.SshKeys.MoveAsync(
                    binding.VaultId, vaultId, binding.EntityId, keyRow.Key, cancellationToken).ConfigureAwait(true);
        }
        CredentialRowViewModel? credentialRow = Credentials.FirstOrDefault(
            row => row.VaultId == binding.VaultId && row.EntityId == binding.EntityId);
        return credentialRow is null
            ? null
            : await session.Credentials.MoveAsync(
                binding.VaultId, vaultId, binding.EntityId, credentialRow.Credential, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Points every writable host and group at the key or credential that
    /// just landed. Read-only rows, and rows in vaults this session can't
    /// write to, are counted as skipped.
    /// </summary>
    private async Task<ReAimed> ReAimAsync(
        IEnumerable<HostRowViewModel> hosts, IEnumerable<HostGroupRowViewModel> groups,
        ResolvedBindingKind kind, Guid landedId, CancellationToken cancellationToken)
    {
        int hostsReAimed = 0;
        int groupsReAimed = 0;
        int skipped = 0;
        foreach (HostRowViewModel host in hosts)
        {
            // Skipped rows are counted together across hosts and groups, so ReAimed.Skipped cannot
            // tell which kind was left pointing at the old id.
            if (host.IsReadOnly || !CanWriteTo(host.VaultId))
            {
                skipped++;
                continue;
            }
            // Only the field matching the kind is replaced; a host bound to both a key and a
            // credential keeps the other binding.
            HostSecret updated = kind == ResolvedBindingKind.SshKey
                ? host.Host with { SshKeyId = landedId }
                : host.Host with { CredentialId = landedId };
            await session.Hosts.UpdateAsync(host.VaultId, host.EntityId, updated, cancellationToken)
                .ConfigureAwait(true);
            hostsReAimed++;
        }
        foreach (HostGroupRowViewModel group in groups)
        {
            if (group.IsReadOnly || !CanWriteTo(group.VaultId))
            {
                skipped++;
                continue;
            }
            HostGroupSecret updated = kind == ResolvedBindingKind.SshKey
                ? group.Group with { DefaultSshKeyId = landedId }
                : group.Group with { DefaultCredentialId = landedId };
            await session.HostGroups.UpdateAsync(group.VaultId, group.EntityId, updated, cancellationToken)
                .ConfigureAwait(true);
            groupsReAimed++;
        }
        return new ReAimed(hostsReAimed, groupsReAimed, skipped);
    }

    /// <summary>
    /// Moves a group, its subgroups and the hosts filed in them into
    /// another vault. The first row of <paramref name="subtree"/> is the
    /// root, which lands at the target vault's top level; every other
    /// group keeps its parent under the parent's new id. Moved hosts lose
    /// their tags. Returns the root's new id.
    /// </summary>
    private async Task<Guid> MoveGroupSubtreeAsync(
        List<HostGroupRowViewModel> subtree, IEnumerable<HostRowViewModel> filed,
        Guid vaultId, CancellationToken cancellationToken)
    {
        // The subtree must be ordered parents before children: a child's new parent id is read
        // from newIds, so a child listed before its parent throws KeyNotFoundException. An empty
        // subtree throws here.
        Guid rootId = subtree[0].EntityId;
        var newIds = new Dictionary<Guid, Guid>();
        foreach (HostGroupRowViewModel group in subtree)
        {
            // The root's parent is cleared so it lands at the top level even if it had a parent in
            // the source vault.
            Guid? parentId = group.EntityId == rootId
                ? null
                : newIds[group.Group.ParentId!.Value];
            newIds[group.EntityId] = await session.HostGroups.MoveAsync(
                    group.VaultId, vaultId, group.EntityId, group.Group with { ParentId = parentId }, cancellationToken)
                .ConfigureAwait(true);
        }
        foreach (HostRowViewModel host in filed)
        {
            HostSecret moved = host.Host with
            {
                GroupId = newIds[host.Host.GroupId!.Value],
                TagIds = TagSet.Empty,
            };
            await session.Hosts.MoveAsync(host.VaultId, vaultId, host.EntityId, moved, cancellationToken)
                .ConfigureAwait(true);
        }
        return newIds[rootId];
    }

    /// <summary>Validates the credential editor, saves it, then syncs.</summary>
    private async Task SaveCredentialAsync(CancellationToken cancellationToken)
    {
        CredentialSecret credential = BuildCredential();
        if (!credential.TryValidate(out string? reason))
        {
            Status = reason;
            return;
        }
        await RunAsync("Saving…", () => WriteCredentialAsync(credential, cancellationToken)).ConfigureAwait(true);
        // Sync runs even when the write inside RunAsync fails, unless RunAsync rethrows; only a
        // validation failure returns early.
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Validates the group editor, saves it, then syncs.</summary>
    private async Task SaveGroupAsyncInternal(CancellationToken cancellationToken)
    {
        var group = new HostGroupSecret
        {
            Label = GroupEditorLabel.Trim(),
            ParentId = GroupEditorSelectedParent?.EntityId,
            DefaultPort = GroupEditorDefaultPort,
            DefaultUsername = string.IsNullOrWhiteSpace(GroupEditorDefaultUsername)
                ? null : GroupEditorDefaultUsername.Trim(),
            DefaultSshKeyId = GroupBound(AuthenticationKind.SshKey),
            DefaultCredentialId = GroupBound(AuthenticationKind.Credential),
        };
        if (!group.TryValidate(out string? reason))
        {
            Status = reason;
            return;
        }
        // Captured before the await so the write uses the group that was being edited when Save
        // was pressed, even if the editor changes while saving.
        var renaming = EditingGroupId;
        await RunAsync("Saving…", () => WriteGroupAsync(group, renaming, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Validates the host editor, saves it, then syncs.</summary>
    private async Task SaveHostAsyncInternal(CancellationToken cancellationToken)
    {
        HostSecret host = BuildHost();
        if (editorPortRefusal is not null)
        {
            Status = editorPortRefusal;
            return;
        }
        if (!host.TryValidate(out string? reason))
        {
            Status = reason;
            return;
        }
        await RunAsync("Saving…", () => WriteHostAsync(host, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }
}
