/*
 * Gathers the snippets of every readable vault into one private list sorted by name, and copies
 * the ones that pass the filter into Rows, which both the screen and the sidebar show. ReloadAsync
 * rebuilds the vault choices and that list from the session. Saving, moving and deleting each call
 * ReloadAsync afterwards, and saving and moving then select the affected snippet again by its
 * entity id. The Edit* fields plus editingId hold the form: a null editingId means a new snippet
 * and any other value means an update. Inserting pastes the command through the terminal workspace
 * into whichever tab chosenTab returns at that moment.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Sync;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>One saved snippet, in the Snippets screen and the session sidebar.</summary>
internal sealed class SnippetRowViewModel(VaultItem<SnippetSecret> item, Guid vaultId, string vaultName, bool isPersonal)
{
    internal Guid EntityId => item.EntityId;

    internal Guid VaultId { get; } = vaultId;

    internal SnippetSecret Snippet => item.Secret;

    internal string Name => Snippet.Label;

    internal string Command => Snippet.Command;

    internal bool RunImmediately => Snippet.RunsOnInsert;

    /// <summary>
    /// A blocked item is treated like a read-only one, and CanMove refuses either.
    /// </summary>
    internal bool IsReadOnly => item.IsReadOnly || item.IsBlocked;

    /// <summary>
    /// Empty for a snippet that does not run on insert, so nothing shows for it.
    /// </summary>
    internal string Warning => RunImmediately ? "runs as soon as it is inserted" : string.Empty;

    /// <summary>A snippet from a shared vault says which.</summary>
    internal bool HasScope => !isPersonal;

    /// <summary>
    /// Every row keeps its vault's name, personal ones too; HasScope decides whether it is shown.
    /// </summary>
    internal string ScopeLabel { get; } = vaultName;
}

/// <summary>
/// The Snippets screen: saved commands, written and edited here, inserted into the chosen terminal
/// tab (and run, when asked).
/// </summary>
internal sealed partial class SnippetsViewModel : ObservableObject
{
    private readonly VaultSession session;
    private readonly TerminalWorkspace workspace;
    /// <summary>
    /// Called each time it is needed rather than cached, so CanInsert and InsertLabel reflect the
    /// tab chosen when they are read; it may return null when no tab is chosen.
    /// </summary>
    private readonly Func<TerminalTabViewModel?> chosenTab;
    /// <summary>
    /// Every loaded snippet, unfiltered; Rows holds only the filtered subset. EmptyHint counts this
    /// list to tell "nothing saved" from "nothing matches".
    /// </summary>
    private readonly List<SnippetRowViewModel> all = [];
    /// <summary>
    /// Null while a new snippet is being written, and the snippet's entity id while an existing one
    /// is edited. SaveAsync chooses create or update from it, and ShowVaultChoice hides the vault
    /// picker for an existing snippet, which leaves moving as the only way to change its vault.
    /// </summary>
    private Guid? editingId;

    internal SnippetsViewModel(VaultSession session, TerminalWorkspace workspace, Func<TerminalTabViewModel?> chosenTab)
    {
        this.session = session;
        this.workspace = workspace;
        this.chosenTab = chosenTab;
    }

    /// <summary>The snippets the filter lets through; the sidebar lists them too.</summary>
    internal ObservableCollection<SnippetRowViewModel> Rows { get; } = [];

    /// <summary>The vaults this account reads, rebuilt on every reload (a vault created or shared in since).</summary>
    internal IReadOnlyList<VaultChoiceViewModel> VaultChoices { get; private set; } = [];

    /// <summary>
    /// Depends on editingId, a plain field, so NewSnippet and EditSnippet raise its change by hand.
    /// </summary>
    internal bool ShowVaultChoice => VaultChoices.Count > 1 && editingId is null;

    internal bool HasSnippets => Rows.Count > 0;

    /// <summary>
    /// With ten snippets saved and a filter matching none of them, this reads "No snippet
    /// matches."; with none saved it reads the first hint.
    /// </summary>
    internal string EmptyHint => all.Count == 0 ? "No snippets yet. Save a command you type often." : "No snippet matches.";

    [ObservableProperty]
    private string filter = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanInsert), nameof(CanMove), nameof(SelectedVaultName), nameof(ShowVault),
        nameof(SelectedRunsOnInsert), nameof(ShowInsertActions), nameof(DeleteTitle))]
    [NotifyCanExecuteChangedFor(nameof(InsertCommand), nameof(InsertAndRunCommand), nameof(EditSnippetCommand), nameof(DeleteCommand))]
    private SnippetRowViewModel? selectedSnippet;

    internal bool HasSelection => SelectedSnippet is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInsertActions))]
    private bool isEditing;

    [ObservableProperty]
    private string editName = string.Empty;

    [ObservableProperty]
    private string editText = string.Empty;

    [ObservableProperty]
    private string? editNotes;

    [ObservableProperty]
    private bool editRunsOnInsert;

    [ObservableProperty]
    private VaultChoiceViewModel? editVault;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private bool isConfirmingDelete;

    internal string DeleteTitle => SelectedSnippet is { } row ? $"Delete “{row.Name}”?" : string.Empty;

    internal string DeleteWarning => "It goes from every device that syncs this vault.";

    internal string SelectedVaultName => SelectedSnippet?.ScopeLabel ?? string.Empty;

    internal bool ShowVault => VaultChoices.Count > 1 && SelectedSnippet is not null;

    internal bool SelectedRunsOnInsert => SelectedSnippet?.RunImmediately == true;

    /// <summary>
    /// Hides the insert buttons while the edit form or the move panel is open; the attributes on
    /// selectedSnippet, isEditing and isMoving raise its change.
    /// </summary>
    internal bool ShowInsertActions => SelectedSnippet is not null && !IsEditing && !IsMoving;

    internal string RunLabel => "INSERT AND RUN";

    /// <summary>A snippet can move to another vault this account can write.</summary>
    internal bool CanMove => SelectedSnippet is { IsReadOnly: false } && VaultChoices.Count > 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInsertActions))]
    private bool isMoving;

    [ObservableProperty]
    private IReadOnlyList<VaultChoiceViewModel> moveTargets = [];

    [ObservableProperty]
    private VaultChoiceViewModel? moveTarget;

    [RelayCommand]
    private void BeginMove()
    {
        // A read-only selection, or a single readable vault, makes this a no-op.
        if (SelectedSnippet is not { } row || !CanMove)
        {
            return;
        }

        // The snippet's own vault is left out; with three readable vaults, two targets remain.
        MoveTargets = [.. VaultChoices.Where(choice => choice.VaultId != row.VaultId)];
        // Preselects the first target, or null when none is left.
        MoveTarget = MoveTargets.FirstOrDefault();
        IsMoving = true;
    }

    [RelayCommand]
    private void CancelMove() => IsMoving = false;

    [RelayCommand]
    private async Task ConfirmMoveAsync(CancellationToken cancellationToken)
    {
        // The panel closes first, so it also closes when nothing is selected or no target was
        // chosen.
        IsMoving = false;
        if (SelectedSnippet is not { } row || MoveTarget is not { } target)
        {
            return;
        }

        // After the reload the row is found by the id MoveAsync returns, not by the old row's id.
        var movedId = await session.Snippets.MoveAsync(row.VaultId, target.VaultId, row.EntityId, row.Snippet, cancellationToken);
        // The reload replaces every row object, so the selection has to be set again afterwards.
        await ReloadAsync(cancellationToken);
        SelectedSnippet = Rows.FirstOrDefault(each => each.EntityId == movedId);
    }

    /// <summary>
    /// A tab only has a SessionId once its shell is open, so a tab that is still connecting or has
    /// failed cannot take an insert.
    /// </summary>
    internal bool CanInsert => SelectedSnippet is not null && chosenTab()?.SessionId is not null;

    internal string InsertLabel => chosenTab() is { } tab ? "INSERT INTO " + tab.Title.ToUpperInvariant() : "INSERT";

    /// <summary>
    /// Generated hook for Filter, so the list is refiltered on every change to the filter text.
    /// </summary>
    partial void OnFilterChanged(string value) => ApplyFilter();

    internal async Task ReloadAsync(CancellationToken cancellationToken)
    {
        // Captured before VaultChoices is rebuilt, because the new choice objects replace the old
        // ones and the picker has to be matched again by vault id. The fallback is the session's
        // active vault.
        var chosen = EditVault?.VaultId ?? session.ActiveVaultId;
        VaultChoices = [.. session.ReadableVaults.Select(vault => new VaultChoiceViewModel(vault.VaultId, vault.Name, vault.IsPersonal))];
        // VaultChoices is not an observable property, so its change and that of ShowVaultChoice
        // are raised by hand.
        OnPropertyChanged(nameof(VaultChoices));
        OnPropertyChanged(nameof(ShowVaultChoice));
        // If the chosen vault is no longer readable this falls to the first choice, and to null
        // when no vault is readable.
        EditVault = VaultChoices.FirstOrDefault(choice => choice.VaultId == chosen) ?? VaultChoices.FirstOrDefault();
        // The list is emptied before the vaults are listed one after another, so it is only
        // complete once the loop ends.
        all.Clear();
        foreach (var vault in session.ReadableVaults)
        {
            var listing = await session.Snippets.ListAsync(vault.VaultId, cancellationToken);
            all.AddRange(listing.Items.Select(item => new SnippetRowViewModel(item, vault.VaultId, vault.Name, vault.IsPersonal)));
        }

        // Sorting spans all vaults together, by name, using the current culture and ignoring case.
        all.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The selection is remembered by id because ApplyFilter rebuilds Rows and a reload creates
        // new row objects.
        var kept = SelectedSnippet?.EntityId;
        Rows.Clear();
        // An empty filter keeps every row; otherwise a row stays when the text appears, ignoring
        // case, in either its name or its command.
        foreach (var row in all.Where(row => Filter.Length == 0
                     || row.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)
                     || row.Command.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)))
        {
            Rows.Add(row);
        }

        // If the selected snippet was filtered out, or deleted by a reload, this sets the
        // selection to null.
        SelectedSnippet = Rows.FirstOrDefault(row => row.EntityId == kept);
        // Both properties are computed from the collections, so their changes are raised here.
        OnPropertyChanged(nameof(HasSnippets));
        OnPropertyChanged(nameof(EmptyHint));
    }

    [RelayCommand]
    private void NewSnippet()
    {
        // Clearing the id makes SaveAsync create. EditVault keeps its value, either the vault
        // ReloadAsync picked or the one from the last edit.
        editingId = null;
        EditName = EditText = string.Empty;
        EditNotes = null;
        EditRunsOnInsert = false;
        Status = null;
        IsEditing = true;
        // Raised by hand because editingId is a plain field.
        OnPropertyChanged(nameof(ShowVaultChoice));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void EditSnippet()
    {
        if (SelectedSnippet is not { } row)
        {
            return;
        }

        editingId = row.EntityId;
        EditVault = VaultChoices.FirstOrDefault(choice => choice.VaultId == row.VaultId);
        EditName = row.Name;
        EditText = row.Command;
        EditNotes = row.Snippet.Notes;
        EditRunsOnInsert = row.RunImmediately;
        Status = null;
        IsEditing = true;
        OnPropertyChanged(nameof(ShowVaultChoice));
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    [RelayCommand]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // The label is trimmed and the command is kept as typed. When TryValidate rejects the
        // snippet, its reason goes to Status and the form stays open.
        var snippet = new SnippetSecret { Label = EditName.Trim(), Command = EditText, Notes = EditNotes, RunsOnInsert = EditRunsOnInsert };
        if (!snippet.TryValidate(out var reason))
        {
            Status = reason;
            return;
        }

        // Checked after validation, so an invalid snippet reports its own reason first.
        if (EditVault is not { } target)
        {
            Status = "Choose a vault for the snippet.";
            return;
        }

        Guid savedId;
        // An existing snippet is updated in place, and a new one takes the id CreateAsync returns.
        if (editingId is { } id)
        {
            await session.Snippets.UpdateAsync(target.VaultId, id, snippet, cancellationToken);
            savedId = id;
        }
        else
        {
            savedId = await session.Snippets.CreateAsync(target.VaultId, snippet, cancellationToken);
        }

        IsEditing = false;
        Status = null;
        // The reload rebuilds every row object, so the saved snippet is selected again by id.
        await ReloadAsync(cancellationToken);
        SelectedSnippet = Rows.FirstOrDefault(row => row.EntityId == savedId);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Delete() => IsConfirmingDelete = SelectedSnippet is not null;

    [RelayCommand]
    private void CancelDelete() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync(CancellationToken cancellationToken)
    {
        // The confirmation closes first, so it closes even when nothing is selected.
        IsConfirmingDelete = false;
        if (SelectedSnippet is { } row)
        {
            await session.Snippets.DeleteAsync(row.VaultId, row.EntityId, cancellationToken);
            // The deleted id is gone after the reload, so ApplyFilter leaves nothing selected.
            await ReloadAsync(cancellationToken);
        }
    }

    [RelayCommand(CanExecute = nameof(CanInsert))]
    private Task InsertAsync(CancellationToken cancellationToken) => InsertChosenAsync(run: false, cancellationToken);

    [RelayCommand(CanExecute = nameof(CanInsert))]
    private Task InsertAndRunAsync(CancellationToken cancellationToken) => InsertChosenAsync(run: true, cancellationToken);

    /// <summary>
    /// A snippet marked to run on insert is submitted even by plain Insert: run false and
    /// RunsOnInsert true still pass true. Without a selection or an open session nothing happens.
    /// </summary>
    private Task InsertChosenAsync(bool run, CancellationToken cancellationToken) =>
        SelectedSnippet is { } row && chosenTab()?.SessionId is { } id
            ? InsertIntoAsync(id, row.Snippet, run || row.RunImmediately, cancellationToken)
            : Task.CompletedTask;

    /// <summary>Types the snippet into one session, and submits it when <paramref name="run"/>.</summary>
    internal async Task InsertIntoAsync(uint sessionId, SnippetSecret snippet, bool run, CancellationToken cancellationToken)
    {
        // A false result from PasteAsync is reported as the session having ended; success clears
        // any earlier status.
        Status = await workspace.PasteAsync(sessionId, snippet.Command, run, cancellationToken)
            ? null
            : "That session has ended.";
    }
}
