using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Domain;
using CalraVo.Client.Import;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// The secret a confirmed import takes along with an imported host: the login password, or the
/// key file's contents. It rides next to the <see cref="ImportRowViewModel"/> rather than on it —
/// <see cref="ImportedHost"/> is a description without secrets.
/// </summary>
internal sealed record ImportedHostRequest(HostSecret? Host, SshKeySecret? Key, string? KeyPath = null);

/// <summary>
/// What a confirmed import produced.
/// </summary>
internal sealed record ImportOutcome(int Hosts, int Keys, int Refused = 0, string? Failure = null)
{
    /// <summary>The caveats a card reports — hosts that were skipped, a failure partway.</summary>
    internal string Caveats =>
        (Refused switch
        {
            0 => string.Empty,
            1 => " 1 was skipped because it is not a host this keychain can connect to.",
            _ => $" {Refused} were skipped because they are not hosts this keychain can connect to.",
        })
        + (Failure is null ? string.Empty : $" The import stopped early: {Failure}");
}

/// <summary>
/// One imported host on the review screen: a checkbox, the alias, the <c>address</c> column (and
/// the <c>HostName</c> under it), the user, the port, a badge for a host already here, the way
/// the host authenticates, and the host's warnings.
/// </summary>
/// <remarks>
/// <para>
/// The checkbox defaults off for a host already here — clicking <c>Import</c> twice saves the
/// rows you checked, not the whole file again.
/// </para>
///
/// <para>
/// The key checkbox only starts on for a host that names a key file; clearing it changes the
/// Authentication description to say the key stays on disk.
/// </para>
/// </remarks>
internal sealed partial class ImportRowViewModel : ObservableObject
{
    private readonly ImportedHost host;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Toggling the key checkbox also raises a change for Authentication, whose text depends on
    /// this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Authentication))]
    private bool importsItsKey;

    internal ImportRowViewModel(ImportedHost host, bool alreadyPresent, bool importsItsKey)
    {
        // Assigned first, because HasKeyFile, read a few lines below, depends on host.
        this.host = host;
        AlreadyPresent = alreadyPresent;

        // A host here already is what the next click on Import would save twice — its row
        // defaults off.
        this.importsItsKey = importsItsKey && HasKeyFile;
        IsSelected = !alreadyPresent;
    }

    internal ImportedHost Host => host;

    internal string Alias => host.Alias;

    /// <summary>The address the host reaches — <see cref="ImportedHost.Address"/> as the column names it.</summary>
    internal string Address => host.Address;

    /// <summary>The host's <c>HostName</c> — the subtitle.</summary>
    internal string Hostname => host.Hostname;

    /// <summary>
    /// A null or empty username shows a dash so the cell is never blank.
    /// </summary>
    internal string User => string.IsNullOrEmpty(host.Username) ? "—" : host.Username!;

    /// <summary>
    /// Formatted with the invariant culture, so the text does not depend on the user's locale.
    /// </summary>
    internal string Port => host.Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>True for a host already in the library — the row defaults unchecked.</summary>
    internal bool AlreadyPresent { get; }

    /// <summary>The badge cell's words — empty for a new host.</summary>
    internal string Badge => AlreadyPresent ? "already here" : string.Empty;

    /// <summary>True for a host already here; a new host's badge is empty.</summary>
    internal bool HasBadge => AlreadyPresent;

    /// <summary>
    /// The row's status, said once: the host's warnings, a host here already, or a new host.
    /// </summary>
    internal string Meaning => HasWarnings ? Warnings : AlreadyPresent ? "already here" : "new host";

    /// <summary>
    /// Exactly one of these three flags is true, matching the branch Meaning takes. Warnings
    /// outrank "already here".
    /// </summary>
    internal bool IsMeaningWarned => HasWarnings;

    internal bool IsMeaningExisting => !HasWarnings && AlreadyPresent;

    internal bool IsMeaningNew => !HasWarnings && !AlreadyPresent;

    /// <summary>True when the host names a key file — what the key cell offers to import.</summary>
    internal bool HasKeyFile => host.IdentityFiles.Count > 0;

    /// <summary>The first when several are named, as <see cref="ImportedHost.IdentityFiles"/> keeps them.</summary>
    internal string KeyPath => HasKeyFile ? host.IdentityFiles[0] : string.Empty;

    /// <summary>
    /// The authentication column's summary: a password login, a key this row's checkbox imports,
    /// or one or more keys left on disk.
    /// </summary>
    internal string Authentication
    {
        get
        {
            var count = host.IdentityFiles.Count;
            // No key file means "password" even if ImportsItsKey were set. Otherwise the checkbox
            // wins over the count. Only the first path is shown: three files with the box cleared
            // read "3 keys on disk · " plus the first path.
            return count == 0
                ? "password"
                : ImportsItsKey
                    ? $"a key, imported · {host.IdentityFiles[0]}"
                    : count == 1
                        ? $"a key on disk · {host.IdentityFiles[0]}"
                        : $"{count} keys on disk · {host.IdentityFiles[0]}";
        }
    }

    /// <summary>True when the host carries any warnings.</summary>
    internal bool HasWarnings => host.Warnings.Count > 0;

    /// <summary>The host's warnings as one line.</summary>
    internal string Warnings => string.Join(" ", host.Warnings);
}
