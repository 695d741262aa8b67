/*
 * Declares the state of a vault screen view model: the services it works through, cached group and
 * tag lookups, and the fields behind host, group, tag, key, credential and object-store editors,
 * move and regroup panels, deletion prompts, connection prompts and the spelunk options. The
 * toolkit's source generator turns each field marked ObservableProperty into a public property
 * with a capitalised name that raises PropertyChanged when its value changes. Each
 * NotifyPropertyChangedFor attribute also raises PropertyChanged for the named computed property,
 * so bindings to derived values refresh when the field changes. Unmarked fields hold state that no
 * binding observes directly, such as the ids of the entity being edited or moved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Sync;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Internal rather than private, so other types in the assembly can use the same tag text as
    /// this class.
    /// </summary>
    internal const string SpelunkTag = "spelunk";

    private const string SpelunkSignInIdentity = "Spelunk sign-in";

    private VaultSession session;
    private TerminalWorkspace workspace;
    private VaultKnownHostStore knownHostStore;
    /// <summary>
    /// The factory's return type is nullable, so each caller has to handle a null server.
    /// </summary>
    private Func<IVaultServer?> vaultServerFactory;
    private ServerReconnectHandler reconnectHandler;
    /// <summary>
    /// Takes the problem text and returns a Task, so a caller can await the presentation.
    /// </summary>
    private Func<string, Task> presentProblem;
    private ConnectionRecorder connectionRecorder;
    private VaultVisibility visibility;
    private ISshReachabilityProbe reachabilityProbe;
    private ISpelunkTunnel spelunkTunnel;
    private ISpelunkAccounts spelunkAccounts;
    /// <summary>
    /// Takes the address string and a CancellationToken, so opening the browser can be cancelled.
    /// </summary>
    private Func<string, CancellationToken, Task> openInBrowser;
    /// <summary>
    /// Nullable, and it starts null until a time is stored.
    /// </summary>
    private DateTimeOffset? lastPruned;
    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller holds the gate at a time and
    /// later WaitAsync callers queue until Release. A Release beyond the maximum throws
    /// SemaphoreFullException, so each Release must follow a successful wait.
    /// </summary>
    private readonly SemaphoreSlim syncGate = new(1, 1);
    /// <summary>
    /// The lookups start as empty collections, so a read before the first load sees no groups or
    /// tags rather than null.
    /// </summary>
    private IReadOnlyList<VaultGroupItem> groupItems = [];
    private Dictionary<Guid, HostGroupSecret> groupsById = [];
    /// <summary>
    /// Each vault id maps to its own list of group choices.
    /// </summary>
    private Dictionary<Guid, List<GroupChoice>> groupsByVault = [];
    private IReadOnlyList<VaultItem<TagSecret>> tagItems = [];
    private Dictionary<Guid, TagSecret> tagsById = [];
    /// <summary>
    /// Hash sets keep each id at most once, so adding an id that is already there changes nothing.
    /// </summary>
    private readonly HashSet<Guid> collapsedGroups = [];
    private readonly HashSet<Guid> checkedGroupFilterIds = [];
    private readonly HashSet<Guid> checkedTagFilterIds = [];
    /// <summary>
    /// The token source and the loop task both start null.
    /// </summary>
    private CancellationTokenSource? autoSync;
    private Task? autoSyncLoop;
    private bool disposed;

    /// <summary>
    /// Readonly, so the reference stays fixed while entries are added or replaced per id.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> lastConnectedAt = [];

    [ObservableProperty]
    private VaultChoiceViewModel? selectedTargetVault;

    /// <summary>
    /// Changing the selected host also raises change notifications for the five header and drawer
    /// properties listed, because they are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HostAlias))]
    [NotifyPropertyChangedFor(nameof(HostDescription))]
    [NotifyPropertyChangedFor(nameof(DetailsLine))]
    [NotifyPropertyChangedFor(nameof(DrawerTitle))]
    [NotifyPropertyChangedFor(nameof(DrawerSubtitle))]
    private HostRowViewModel? selectedHost;

    [ObservableProperty]
    private ISidebarRow? selectedSidebarRow;

    [ObservableProperty]
    private HostGroupRowViewModel? groupFilter;

    [ObservableProperty]
    private string? groupEditorLabel;

    [ObservableProperty]
    private int? groupEditorDefaultPort;

    [ObservableProperty]
    private string? groupEditorDefaultUsername;

    [ObservableProperty]
    private GroupChoice? groupEditorSelectedParent;

    [ObservableProperty]
    private VaultChoiceViewModel? groupEditorSelectedVault;

    [ObservableProperty]
    private AuthenticationChoice? groupEditorSelectedAuthentication;

    /// <summary>
    /// ShowsGroupEditorVaultChoice and SaveGroupLabel are re-announced whenever this id changes,
    /// including when it is set to or from null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsGroupEditorVaultChoice))]
    [NotifyPropertyChangedFor(nameof(SaveGroupLabel))]
    private Guid? editingGroupId;

    /// <summary>
    /// These two fields raise no change notification, so no binding refreshes when they alone
    /// change.
    /// </summary>
    private Guid? editingGroupVaultId;
    private string? editingGroupVaultName;

    [ObservableProperty]
    private SshKeyRowViewModel? selectedKey;

    [ObservableProperty]
    private CredentialRowViewModel? selectedCredential;

    [ObservableProperty]
    private ObjectStoreRowViewModel? selectedObjectStore;

    [ObservableProperty]
    private TagRowViewModel? selectedTag;

    /// <summary>
    /// IsEditingAVaultItem is re-announced by this flag and also by isEditingKey, isGeneratingKey,
    /// isEditingCredential and isEditingObjectStore.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isEditingTag;

    [ObservableProperty]
    private string? tagEditorLabel;

    private Guid? editingTagId;
    private Guid editingTagVaultId;

    [ObservableProperty]
    private KnownHostRowViewModel? selectedKnownHost;

    [ObservableProperty]
    private string? hostFilter;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private int pendingChanges;

    [ObservableProperty]
    private bool lastSyncFailed;

    [ObservableProperty]
    private int unreadableItems;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private VaultSection section;

    [ObservableProperty]
    private string? itemFilter;

    [ObservableProperty]
    private VaultItemRowViewModel? selectedVaultItem;

    /// <summary>
    /// isEditing and isEditingGroup re-announce the same editor and drawer properties, and
    /// isEditingGroup adds ShowsHostList. A property that depends on a new flag must be listed on
    /// that flag as well, or its bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(IsDrawerOpen))]
    [NotifyPropertyChangedFor(nameof(IsShowingHostDetail))]
    [NotifyPropertyChangedFor(nameof(ShowsHostPaneActions))]
    [NotifyPropertyChangedFor(nameof(DrawerTitle))]
    [NotifyPropertyChangedFor(nameof(DrawerSubtitle))]
    private bool isEditing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(IsDrawerOpen))]
    [NotifyPropertyChangedFor(nameof(IsShowingHostDetail))]
    [NotifyPropertyChangedFor(nameof(ShowsHostPaneActions))]
    [NotifyPropertyChangedFor(nameof(ShowsHostList))]
    [NotifyPropertyChangedFor(nameof(DrawerTitle))]
    [NotifyPropertyChangedFor(nameof(DrawerSubtitle))]
    private bool isEditingGroup;

    /// <summary>
    /// IsDrawerOpen, IsShowingHostDetail and ShowsHostPaneActions are re-announced here as well as
    /// by the two editing flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDrawerOpen))]
    [NotifyPropertyChangedFor(nameof(IsShowingHostDetail))]
    [NotifyPropertyChangedFor(nameof(ShowsHostPaneActions))]
    private bool isHostPaneOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsHostPaneActions))]
    private bool isMovingHost;

    /// <summary>
    /// Plain nullable field with no change notification.
    /// </summary>
    private Guid? movingHostId;

    [ObservableProperty]
    private VaultChoiceViewModel? selectedMoveVault;

    [ObservableProperty]
    private bool isMovingGroup;

    private Guid? movingGroupId;

    [ObservableProperty]
    private VaultChoiceViewModel? selectedMoveGroupVault;

    [ObservableProperty]
    private string? movingGroupLabel;

    [ObservableProperty]
    private bool bringsTheBindingAlong;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsItemActions))]
    private bool isMovingItem;

    /// <summary>
    /// Only the id is nullable. The kind and vault id keep their defaults, the first enum value and
    /// Guid.Empty, until they are assigned.
    /// </summary>
    private Guid? movingItemId;
    private VaultItemKind movingItemKind;
    private Guid movingItemVaultId;

    [ObservableProperty]
    private VaultChoiceViewModel? selectedMoveItemVault;

    [ObservableProperty]
    private string? movingItemLabel;

    /// <summary>
    /// HasMovingItemUsage is re-announced when this text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMovingItemUsage))]
    private string? movingItemUsage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    private bool isAddSheetOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(GroupSheetLabel))]
    private SidebarGroupHeader? groupSheet;

    /// <summary>
    /// Readonly sets, so the collections persist while their contents change, and each host id
    /// counts at most once.
    /// </summary>
    private readonly HashSet<Guid> chosenHostIds = [];
    private readonly HashSet<Guid> deletionAskedAbout = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    private bool isHostActionSheetOpen;

    /// <summary>
    /// Seven panel properties are re-announced when this flag flips, and ChosenHostVaultPanelTitle,
    /// Note and Verb are also re-announced by chosenHostsAreBeingCopied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AChosenHostPanelIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelTitle))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelNote))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelVerb))]
    [NotifyPropertyChangedFor(nameof(SelectionVaultHasOption))]
    [NotifyPropertyChangedFor(nameof(SelectionVaultOptionLabel))]
    private bool isSendingChosenHostsToAVault;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelTitle))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelNote))]
    [NotifyPropertyChangedFor(nameof(ChosenHostVaultPanelVerb))]
    private bool chosenHostsAreBeingCopied;

    [ObservableProperty]
    private bool bringsTheChosenBindingAlong;

    [ObservableProperty]
    private VaultChoiceViewModel? selectedChosenHostVault;

    /// <summary>
    /// AChosenHostPanelIsOpen and ShowsAddButton are re-announced by this flag as well as by
    /// isSendingChosenHostsToAVault.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AChosenHostPanelIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    private bool isRegroupingChosenHosts;

    [ObservableProperty]
    private GroupChoice? selectedChosenHostGroup;

    [ObservableProperty]
    private string? editorLabel;

    [ObservableProperty]
    private string? editorHostname;

    /// <summary>
    /// EditorPortPlaceholder is re-announced both here and when editorSelectedGroup changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorPortPlaceholder))]
    private int? editorPort;

    /// <summary>The port box as typed: empty inherits the group's port; what is no number leaves <see cref="editorPortRefusal"/> for the save.</summary>
    [ObservableProperty]
    private string? editorPortText;

    /// <summary>
    /// Plain field with no change notification.
    /// </summary>
    private string? editorPortRefusal;

    [ObservableProperty]
    private string? editorUsername;

    [ObservableProperty]
    private string? editorNotes;

    [ObservableProperty]
    private bool editorRelayEnabled;

    [ObservableProperty]
    private AuthenticationChoice? editorSelectedAuthentication;

    [ObservableProperty]
    private bool isAddingEditorCredential;

    [ObservableProperty]
    private string? editorNewCredentialLabel;

    [ObservableProperty]
    private string? editorNewCredentialUsername;

    [ObservableProperty]
    private string? editorNewCredentialPassword;

    [ObservableProperty]
    private string? editorNewCredentialNotes;

    [ObservableProperty]
    private VaultChoiceViewModel? editorSelectedVault;

    /// <summary>
    /// Both placeholder properties are re-announced when the chosen group changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorPortPlaceholder))]
    [NotifyPropertyChangedFor(nameof(EditorUsernamePlaceholder))]
    private GroupChoice? editorSelectedGroup;

    /// <summary>
    /// Not observable, so changing the editor's tag set raises no change notification by itself.
    /// </summary>
    private TagSet editorTagIds;

    [ObservableProperty]
    private string? editorNewTag;

    [ObservableProperty]
    private string? editorNewPin;

    /// <summary>
    /// Held as an int. EditorNewForwardHasTarget and both hint properties are re-announced whenever
    /// it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardHasTarget))]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardBindHint))]
    [NotifyPropertyChangedFor(nameof(EditorNewForwardKindHint))]
    private int editorNewForwardKind;

    [ObservableProperty]
    private string? editorNewForwardBindPort;

    [ObservableProperty]
    private string? editorNewForwardTarget;

    /// <summary>
    /// The vault ids are non-nullable Guids and start as Guid.Empty. Only editingEntityId uses
    /// null.
    /// </summary>
    private Guid? editingEntityId;
    private Guid editingHostVaultId;
    private Guid editingKeyVaultId;
    private Guid editingCredentialVaultId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isEditingKey;

    [ObservableProperty]
    private string? keyEditorLabel;

    [ObservableProperty]
    private string? keyEditorPrivateKey;

    [ObservableProperty]
    private string? keyEditorPassphrase;

    [ObservableProperty]
    private string? keyEditorPublicKey;

    [ObservableProperty]
    private string? keyEditorNotes;

    private Guid? editingKeyId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isGeneratingKey;

    [ObservableProperty]
    private string? generateComment;

    [ObservableProperty]
    private SshKeyAlgorithm generateAlgorithm;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isEditingCredential;

    [ObservableProperty]
    private string? credentialEditorLabel;

    [ObservableProperty]
    private string? credentialEditorUsername;

    [ObservableProperty]
    private string? credentialEditorPassword;

    [ObservableProperty]
    private string? credentialEditorNotes;

    private Guid? editingCredentialId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAVaultItem))]
    private bool isEditingObjectStore;

    [ObservableProperty]
    private string? bucketEditorLabel;

    [ObservableProperty]
    private string? bucketEditorBucket;

    [ObservableProperty]
    private string? bucketEditorAccessKeyId;

    [ObservableProperty]
    private string? bucketEditorSecretAccessKey;

    [ObservableProperty]
    private string? bucketEditorRegion;

    [ObservableProperty]
    private string? bucketEditorEndpoint;

    [ObservableProperty]
    private bool bucketEditorUsePathStyle;

    [ObservableProperty]
    private string? bucketEditorNotes;

    private Guid? editingObjectStoreId;

    /// <summary>
    /// Nullable request that starts null.
    /// </summary>
    [ObservableProperty]
    private DeletionRequest? pendingDeletion;

    [ObservableProperty]
    private bool deletionTakesTheHostsToo;

    [ObservableProperty]
    private string? connectPassword;

    /// <summary>
    /// Opening or closing the password prompt re-announces AnEditorIsOpen, ShowsAddButton and
    /// ConnectPasswordFor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnEditorIsOpen))]
    [NotifyPropertyChangedFor(nameof(ShowsAddButton))]
    [NotifyPropertyChangedFor(nameof(ConnectPasswordFor))]
    private bool isAskingForConnectPassword;

    /// <summary>
    /// HasFilterAddress and FilterAddressText are re-announced when the endpoint changes, including
    /// when it is set to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilterAddress))]
    [NotifyPropertyChangedFor(nameof(FilterAddressText))]
    private ManualEndpoint? filterAddress;

    /// <summary>
    /// HasFilterAddressRefusal is re-announced with each change to the refusal text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilterAddressRefusal))]
    private string? filterAddressRefusal;

    [ObservableProperty]
    private string? filterAddressPassword;

    /// <summary>
    /// Nullable tuple that keeps a ConnectionTarget and its HostAuthentication together as one
    /// value. It starts null.
    /// </summary>
    private (ConnectionTarget, HostAuthentication)? pendingRetry;

    [ObservableProperty]
    private bool remembersConnectPassword;

    [ObservableProperty]
    private HostKeyPresentation? pendingHostKey;

    [ObservableProperty]
    private string? hostKeyMismatch;

    [ObservableProperty]
    private bool isKeychainAddSheetOpen;

    /// <summary>
    /// EditorAsksForLogin is re-announced when either this flag or editorSpelunkSignIn changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorAsksForLogin))]
    private bool editorThroughSpelunk;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorAsksForLogin))]
    private bool editorSpelunkSignIn;

    [ObservableProperty]
    private string? editorSpelunkApi;

    [ObservableProperty]
    private string? editorSpelunkServerId;

    [ObservableProperty]
    private string? spelunkSignInFormApi;

    /// <summary>
    /// HasSpelunkSignInFormNote is re-announced when the note text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpelunkSignInFormNote))]
    private string? spelunkSignInFormNote;

    [ObservableProperty]
    private bool isSigningInToSpelunk;

    [ObservableProperty]
    private string? editorSpelunkSignInNote;

    [ObservableProperty]
    private bool editorSpelunkNeedsSignIn;
}
