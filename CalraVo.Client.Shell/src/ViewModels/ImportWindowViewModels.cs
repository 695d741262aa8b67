using CommunityToolkit.Mvvm.ComponentModel;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One Hetzner server as a row: its resolved address and a checkbox. What the
/// chosen kind of address will store, and whether that host is in this vault
/// already, is resolved here and shown BEFORE the import — not reconciled
/// after it.
///
/// A row that would only rewrite an existing host is said so in plain words.
/// A posture problem is carried as words on the row; it never hides the
/// server.
/// </summary>
internal sealed partial class HetznerRowViewModel : ObservableObject
{
    private readonly Import.HetznerServer server;
    private Import.HetznerAddress? resolved;

    public HetznerRowViewModel(Import.HetznerServer server) => this.server = server;

    internal Import.HetznerServer Server => server;
    internal string Name => server.Name;
    internal string Status => server.Status;

    /// <summary>Type · location — the description a console shows.</summary>
    internal string Kind
    {
        get
        {
            var type = server.ServerType;
            var location = server.Location;
            // An empty type or location is dropped rather than leaving a stray separator. For
            // example, ("cx22", "") shows just "cx22", and two empty strings show a dash.
            return (type, location) switch
            {
                ({ Length: > 0 } t, { Length: > 0 } l) => $"{t} · {l}",
                ({ Length: > 0 } t, _) => t,
                (_, { Length: > 0 } l) => l,
                _ => "—",
            };
        }
    }

    /// <summary>The address this row stores, or a dash when it has none.</summary>
    internal string Address => resolved?.Value ?? "—";

    /// <summary>False when this server has no usable address of the chosen kind.</summary>
    internal bool CanImport => resolved is not null;

    /// <summary>True when this host already exists in this vault.</summary>
    internal bool AlreadyPresent { get; private set; }

    /// <summary>A posture problem with the chosen kind — shown, not hidden.</summary>
    internal string Warning => resolved?.Warning ?? string.Empty;

    /// <summary>
    /// An empty warning string counts as no warning, so Warning can stay empty rather than null.
    /// </summary>
    internal bool HasWarning => resolved?.Warning is { Length: > 0 };

    /// <summary>
    /// What importing this row will DO, in words — the one column the operator
    /// reads before deciding to check a box. "new host" / "already here"
    /// answers that, and a posture problem — which is a decision the operator
    /// must not miss — leads.
    /// </summary>
    internal string Meaning
    {
        get
        {
            // The order matters. A missing address outranks a warning, and a warning outranks the
            // new or existing note, so the three IsMeaning flags below are mutually exclusive.
            if (!CanImport) return "no address of that kind";
            if (HasWarning) return Warning;
            return AlreadyPresent ? "already here" : "new host";
        }
    }

    /// <summary>The posture sentence is the one the operator must not miss.</summary>
    internal bool IsMeaningWarned => !CanImport || HasWarning;

    /// <summary>An ordinary row already in the vault — the warm accent, no caution colour.</summary>
    internal bool IsMeaningExisting => CanImport && !HasWarning && AlreadyPresent;

    /// <summary>A row that will add a host.</summary>
    internal bool IsMeaningNew => CanImport && !HasWarning && !AlreadyPresent;

    /// <summary>The resolved row — null when it has no usable address of the chosen kind.</summary>
    internal Import.HetznerAddress? Resolved => resolved;

    /// <summary>
    /// Resolve the address of <paramref name="kind"/> and give the checkbox a
    /// sane value. Re-checked whenever the kind changes, because the two kinds
    /// can disagree about which hosts already exist.
    ///
    /// When resetting, a row is checked only when it is new, so a re-import
    /// ticks the new servers and leaves the ones already here clear. Without a
    /// reset the operator's own choice survives, unless the row can no longer
    /// be imported.
    /// </summary>
    internal void Refresh(Import.HetznerAddressKind kind,
        Func<Import.HetznerAddress, bool> isAlreadyPresent, bool resetSelection)
    {
        // Re-resolved on every kind change, because an address of one kind can be missing while
        // the other kind exists.
        resolved = server.Resolve(kind);
        // Only a resolved address is asked about. A row with no address of this kind is never
        // reported as present.
        AlreadyPresent = resolved is not null && isAlreadyPresent(resolved);

        // On a reset the box follows the row's meaning, so only new hosts start ticked. Without a
        // reset the operator's tick stands, but an unimportable row is always cleared so it can't
        // be submitted.
        if (resetSelection)
            IsSelected = CanImport && !AlreadyPresent;
        else if (!CanImport)
            IsSelected = false;

        // These properties are all computed from resolved and AlreadyPresent, which raise no
        // change notice of their own. Each one must be raised here or the bound columns keep
        // showing the previous kind.
        OnPropertyChanged(nameof(Address));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(AlreadyPresent));
        OnPropertyChanged(nameof(Warning));
        OnPropertyChanged(nameof(HasWarning));
        OnPropertyChanged(nameof(Meaning));
        OnPropertyChanged(nameof(IsMeaningWarned));
        OnPropertyChanged(nameof(IsMeaningExisting));
        OnPropertyChanged(nameof(IsMeaningNew));
    }

    /// <summary>
    /// The toolkit generates IsSelected with change notification, and that property is what Refresh
    /// writes.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

/// <summary>
/// One candidate for PINNING as a host's key, resolved AT RENDER TIME from the
/// vault that is open then. The model carries only Ids — this is what lets
/// the key picker show a readable label and not a GUID.
/// </summary>
internal sealed record HetznerKeyChoice(Guid? KeyId, Guid? VaultId, string Label)
{
    /// <summary>"No key" — ask for a password at dial time. The default, and always valid.</summary>
    internal static HetznerKeyChoice None { get; } = new(null, null, "No key — ask for a password");
}
