using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Import;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Session;
using CalraVo.Client.Sync;
using CalraVo.Client.Terminal;
using CalraVo.Crypto;

namespace CalraVo.Client.Shell.ViewModels;

internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>Stores the tag being edited, as a rename when it already exists or as a new tag.</summary>
    private async Task StoreTagAsync(TagSecret tag, Guid? renaming, CancellationToken cancellationToken)
    {
        if (renaming is { } tagId)
            await session.Tags.UpdateAsync(editingTagVaultId, tagId, tag, cancellationToken).ConfigureAwait(true);
        else
            await session.Tags.CreateAsync(editingTagVaultId, tag, cancellationToken).ConfigureAwait(true);

        // The editor is closed before reloading so the reload does not show rows while the edit is
        // still open.
        CancelTagEdit();
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        // The message is chosen from the argument, because the editor state has been cleared by
        // this point.
        Status = renaming is null ? $"Added the tag '{tag.Label}'." : $"Renamed to '{tag.Label}'.";
    }

    /// <summary>Stores the credential being edited and selects it once the rows are reloaded.</summary>
    private async Task WriteCredentialAsync(CredentialSecret credential, CancellationToken cancellationToken)
    {
        if (editingCredentialId is { } credentialId)
            await session.Credentials.UpdateAsync(editingCredentialVaultId, credentialId, credential, cancellationToken).ConfigureAwait(true);
        else
            editingCredentialId = await session.Credentials.CreateAsync(editingCredentialVaultId, credential, cancellationToken).ConfigureAwait(true);

        IsEditingCredential = false;
        ClearCredentialEditor();
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        // The id is read before it is cleared, so a newly created credential is found by the id
        // that CreateAsync returned.
        SelectedCredential = Credentials.FirstOrDefault(row => row.EntityId == editingCredentialId);
        // Cleared only after selection; clearing earlier would leave nothing to match and the new
        // row would not be selected.
        editingCredentialId = null;
        Status = vaultServerFactory() is null
            ? $"Saved '{credential.Label}'. It will sync when you are online."
            : $"Saved '{credential.Label}'.";
    }

    /// <summary>Makes a credential from the editor's new-credential fields, stores it and syncs.</summary>
    private async Task AddNewCredentialAsync(CancellationToken cancellationToken)
    {
        var credential = new CredentialSecret
        {
            Label = EditorNewCredentialLabel.Trim(),
            Password = EditorNewCredentialPassword,
            Username = string.IsNullOrWhiteSpace(EditorNewCredentialUsername) ? null : EditorNewCredentialUsername.Trim(),
            Notes = string.IsNullOrWhiteSpace(EditorNewCredentialNotes) ? null : EditorNewCredentialNotes,
        };
        // On a validation error nothing is stored and no sync runs; the error is only shown.
        if (!credential.TryValidate(out var error))
        {
            Status = error;
            return;
        }

        await RunAsync("Saving…", () => StoreNewCredentialAsync(credential, cancellationToken)).ConfigureAwait(true);
        // Sync runs after RunAsync returns, so it begins only once the store step has finished.
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Adds the typed tag to the editor. A tag with that label already in the keychain is reused
    /// rather than stored a second time.
    /// </summary>
    private async Task AddEditorTagAsync(CancellationToken cancellationToken)
    {
        var label = EditorNewTag.Trim();
        if (label.Length == 0)
            return;

        // Labels match without regard to case, so "Prod" and "prod" count as one tag.
        var existing = Tags.FirstOrDefault(row => string.Equals(row.Label, label, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Building through TagSet lets it decide how a repeated id is treated when the tag is
            // already chosen.
            editorTagIds = TagSet.Create([.. editorTagIds, existing.EntityId]);
            EditorNewTag = string.Empty;
            BuildTagChoices();
            Status = $"'{existing.Label}' is already in this keychain, so it was used rather than repeated.";
            return;
        }

        var tag = new TagSecret { Label = label };
        if (!tag.TryValidate(out var error))
        {
            Status = error;
            return;
        }

        await RunAsync("Saving…", () => StoreNewTagAsync(tag, cancellationToken)).ConfigureAwait(true);
        await AutoSyncAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Resolves the key an imported host points at: one already bound for the same path, one already
    /// in the keychain with the same private key, or a newly stored one. <c>Created</c> is true only
    /// for the last.
    /// </summary>
    private async Task<(Guid? KeyId, bool Created)> BindImportedKeyAsync(
        ImportedHostRequest request, Dictionary<string, Guid> bound, Guid vaultId, CancellationToken cancellationToken)
    {
        if (request.Key is not { } key || request.KeyPath is not { } keyPath)
            return (null, false);

        // Several imported hosts can share one key file, so the first id bound for a path is
        // reused and the key is stored only once.
        if (bound.TryGetValue(keyPath, out var alreadyBound))
            return (alreadyBound, false);

        // Compared by private key text alone, so the same key found under another path or label is
        // reused rather than copied.
        var existing = Keys.FirstOrDefault(row => string.Equals(row.Key.PrivateKeyPem, key.PrivateKeyPem, StringComparison.Ordinal));
        if (existing is not null)
        {
            // Recording the path means later hosts with this path skip the keychain scan.
            bound[keyPath] = existing.EntityId;
            return (existing.EntityId, false);
        }

        // A key that fails validation leaves the host with no key rather than failing the whole
        // import.
        if (!key.TryValidate(out _))
            return (null, false);

        var created = await session.SshKeys.CreateAsync(vaultId, key, cancellationToken).ConfigureAwait(true);
        bound[keyPath] = created;
        return (created, true);
    }

    /// <summary>
    /// Moves the credential or key a moving host uses along with it, re-aims the other hosts and groups
    /// that pointed at it, and returns the host aimed at the moved copy with a note saying what followed.
    /// </summary>
    private async Task<(HostSecret Host, string Note)> BringBindingAlongAsync(
        HostSecret moved, Guid movingHostId, MovableBinding bring, Guid vaultId, CancellationToken cancellationToken)
    {
        var (hosts, groups) = PointingAt(bring.Kind, bring.EntityId);
        // The pointing hosts and groups are gathered before the move, because afterwards the
        // binding has a new id and they could no longer be found by the old one.
        if (await MoveBindingAsync(bring, vaultId, cancellationToken).ConfigureAwait(true) is not { } movedId)
            return (moved, string.Empty);

        var followed = await ReAimAsync(
            hosts.Where(row => row.EntityId != movingHostId),
            groups,
            bring.Kind,
            movedId,
            cancellationToken).ConfigureAwait(true);

        var carried = bring.Kind == ResolvedBindingKind.SshKey
            ? moved with { SshKeyId = movedId }
            : moved with { CredentialId = movedId };
        return (carried, $" The {bring.Noun} '{bring.Label}' came with it.{WhatFollowedIt(followed)}");
    }
}
