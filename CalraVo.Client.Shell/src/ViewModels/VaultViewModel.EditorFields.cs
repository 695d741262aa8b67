/*
 * Holds the bindable state for the vault screen's chosen-host panels and host editor. The
 * CommunityToolkit generator turns each field into a public property that raises PropertyChanged.
 * Fields marked NotifyPropertyChangedFor also raise it for the listed derived properties, so
 * bindings on those properties refresh whenever the field changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalraVo.Client.Shell.ViewModels;

internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>Opens the action-sheet modal.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    private bool isHostActionSheetOpen;

    /// <summary>True while the "Send to a vault" panel is open, so its controls render.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AChosenHostPanelIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelTitle))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelNote))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelVerb))]
    private bool isSendingChosenHostsToAVault;

    /// <summary>
    /// Raises change notifications for the panel's title, note and verb, so those texts refresh as
    /// soon as this flag flips while the panel is already open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelTitle))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelNote))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelVerb))]
    private bool chosenHostsAreBeingCopied;

    [ObservableProperty]
    private bool bringsTheChosenBindingAlong;

    [ObservableProperty]
    private VaultChoiceViewModel? selectedChosenHostVault;

    /// <summary>True while the "Move to another group" panel is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AChosenHostPanelIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    private bool isRegroupingChosenHosts;

    [ObservableProperty]
    private GroupChoice? selectedChosenHostGroup;

    /// <summary>
    /// The editor fields from here down have no per-field change hooks in this file, so setting
    /// them only updates their own bindings.
    /// </summary>
    [ObservableProperty]
    private string editorLabel;

    [ObservableProperty]
    private string editorHostname;

    /// <summary>
    /// Null means no port was entered. Any change, including to or from null, also refreshes
    /// EditorPortPlaceholder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorPortPlaceholder))]
    private int? editorPort;

    [ObservableProperty]
    private string editorUsername;

    [ObservableProperty]
    private string editorNotes;

    [ObservableProperty]
    private bool editorRelayEnabled;

    [ObservableProperty]
    private AuthenticationChoice? editorSelectedAuthentication;

    [ObservableProperty]
    private bool isAddingEditorCredential;

    [ObservableProperty]
    private string editorNewCredentialLabel;

    [ObservableProperty]
    private string editorNewCredentialUsername;

    [ObservableProperty]
    private string editorNewCredentialPassword;

    [ObservableProperty]
    private string editorNewCredentialNotes;

    [ObservableProperty]
    private VaultChoiceViewModel? editorSelectedVault;

    /// <summary>
    /// Changing the group refreshes both the port and username placeholders, so their text follows
    /// the selected group.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorPortPlaceholder))]
    [NotifyPropertyChangedFor(nameof(EditorUsernamePlaceholder))]
    private GroupChoice? editorSelectedGroup;

    [ObservableProperty]
    private string editorNewTag;

    /// <summary>A new host's pin — left empty it isn't pinned.</summary>
    [ObservableProperty]
    private string editorNewPin;

    /// <summary>
    /// An integer selector for the new forward's kind. Each change refreshes
    /// EditorNewForwardHasTarget and both hint texts together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardHasTarget))]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardBindHint))]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardKindHint))]
    private int editorNewForwardKind;

    [ObservableProperty]
    private string editorNewForwardBindPort;

    [ObservableProperty]
    private string editorNewForwardTarget;

    /// <summary>
    /// Also raises a notification for IsEditingAVaultItem, so anything bound to that property
    /// refreshes when key editing starts or stops.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isEditingKey;
}
