using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One server connection in the log: a completed one read from the
/// encrypted vault, or a live one a *saved* tab is still making. Ad-hoc
/// tabs have no durable home and are not part of this.
/// </summary>
internal sealed class ConnectionLogRowViewModel
{
    private readonly VaultItem<ConnectionLogSecret> entry;
    private readonly bool isLive;

    public ConnectionLogRowViewModel(
        VaultItem<ConnectionLogSecret> entry,
        bool isLive)
    {
        this.entry = entry;
        this.isLive = isLive;
    }

    /// <summary>The entry's id — what selects it in the list.</summary>
    internal Guid EntityId => entry.EntityId;

    internal string HostLabel => entry.Secret.HostLabel;

    internal string Address => entry.Secret.Address;

    internal string Started
    {
        get
        {
            // The stored instant is shown at this machine's offset. "g" is short date plus short
            // time, so seconds are dropped.
            var localStarted = entry.Secret.StartedAt.ToLocalTime();
            return localStarted.ToString(
                "g", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// A live row's secret has no real duration, so its text comes from the live flag instead.
    /// </summary>
    internal string Duration =>
        isLive ? "still open" : Humanise(entry.Secret.Duration);

    internal bool IsLive => isLive;

    /// <summary>
    /// Completed and any unknown outcome both give an empty string, which turns HasOutcome off.
    /// Only failures get a label.
    /// </summary>
    internal string Outcome => entry.Secret.Outcome switch
    {
        ConnectionOutcome.Completed => string.Empty,
        ConnectionOutcome.Failed => "failed",
        ConnectionOutcome.HostKeyFailed => "host key refused",
        _ => string.Empty,
    };

    internal bool HasOutcome => Outcome.Length > 0;

    /// <summary>
    /// Every kind other than Sftp reads "terminal".
    /// </summary>
    internal string Kind =>
        entry.Secret.Kind == ConnectionKind.Sftp ? "files" : "terminal";

    /// <summary>
    /// The id of the host the connection went to. Null on entries that
    /// predate the field — older vaults still read fine, they just cannot
    /// be opened in a tab.
    /// </summary>
    internal Guid? HostId => entry.Secret.HostId;

    internal string DeviceName => entry.Secret.DeviceName;

    /// <summary>
    /// Each unit is truncated, not rounded, and hours are not wrapped into days: 59.9 s reads
    /// "59s", 45.5 min reads "45m", 26 h 3 min 40 s reads "26h 3m". A negative duration is below
    /// one minute, so it reads as negative seconds.
    /// </summary>
    private static string Humanise(TimeSpan duration)
    {
        if (duration < TimeSpan.FromMinutes(1))
            return string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"{(int)duration.TotalSeconds}s");

        if (duration < TimeSpan.FromHours(1))
            return string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"{(int)duration.TotalMinutes}m");

        return string.Create(
            System.Globalization.CultureInfo.CurrentCulture,
            $"{(int)duration.TotalHours}h {duration.Minutes}m");
    }
}

/// <summary>
/// One entry in the activity feed.
/// </summary>
internal sealed class ActivityLogRowViewModel
{
    private readonly VaultItem<ActivityLogSecret> entry;

    public ActivityLogRowViewModel(VaultItem<ActivityLogSecret> entry)
    {
        this.entry = entry;
    }

    /// <summary>The entry's id — what selects it in the list.</summary>
    internal Guid EntityId => entry.EntityId;

    internal string ItemLabel => entry.Secret.ItemLabel;

    internal string ItemKind => entry.Secret.ItemKind;

    /// <summary>
    /// Every operation other than Created and Deleted reads "changed".
    /// </summary>
    internal string Operation => entry.Secret.Operation switch
    {
        ActivityOperation.Created => "created",
        ActivityOperation.Deleted => "deleted",
        _ => "changed",
    };

    internal bool IsCreated => entry.Secret.Operation == ActivityOperation.Created;

    internal bool IsDeleted => entry.Secret.Operation == ActivityOperation.Deleted;

    internal string At
    {
        get
        {
            var localAt = entry.Secret.At.ToLocalTime();
            return localAt.ToString(
                "g", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    internal string ChangedFields => entry.Secret.ChangedFields;

    internal bool HasChangedFields => ChangedFields.Length > 0;

    internal string DeviceName => entry.Secret.DeviceName;
}

/// <summary>
/// ViewModel for the Logs page — two records of what was done: the
/// connection log (what was opened, when, how long it lasted, how it
/// ended) and the activity log (what was added, edited or deleted in the
/// keychain).
///
/// Both are read through <see cref="VaultSession.ConnectionLog"/> and
/// <see cref="VaultSession.ActivityLog"/>.
///
/// The connection log also shows live connections a *saved* tab is
/// making — open rows at the top. An entry is written when the connection
/// closes, so a terminal still open is not in the vault yet; the live row
/// is the only place it shows until then.
/// </summary>
internal sealed partial class LogsViewModel : ObservableObject
{
    private readonly VaultSession session;
    /// <summary>
    /// This is invoked on every connections reload, giving a fresh list of live connections each
    /// time.
    /// </summary>
    private readonly Func<IReadOnlyList<LiveConnection>> live;

    [ObservableProperty]
    private LogSection section;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>The connection log rows, newest first.</summary>
    internal ObservableCollection<ConnectionLogRowViewModel> Connections { get; }
        = new ObservableCollection<ConnectionLogRowViewModel>();

    /// <summary>The retained activity feed, newest first.</summary>
    internal ObservableCollection<ActivityLogRowViewModel> Activity { get; }
        = new ObservableCollection<ActivityLogRowViewModel>();

    [ObservableProperty]
    private string status = string.Empty;

    internal LogsViewModel(
        VaultSession session,
        Func<IReadOnlyList<LiveConnection>> live)
    {
        this.session = session;
        this.live = live;
    }

    internal bool ShowsConnections => Section == LogSection.Connections;

    internal bool ShowsActivity => Section == LogSection.Activity;

    internal bool HasConnections => Connections.Count > 0;

    internal bool HasActivity => Activity.Count > 0;

    /// <summary>
    /// The body message for the selected log's no records state.
    /// </summary>
    internal string EmptyMessage => Section switch
    {
        LogSection.Connections =>
            "Nothing here yet. A connection is recorded when it closes, so an open terminal appears at the top and gets its line when you close the tab.",
        _ =>
            "Nothing here yet. Adding, editing or deleting anything in the keychain is recorded here — the names of the fields that changed, never their contents.",
    };

    /// <summary>
    /// The quiet fact under the heading, describing the selected section
    /// (when a last-reload status does not take the line).
    /// </summary>
    internal string SectionFact => Section switch
    {
        LogSection.Connections => "an entry is written once, when a connection closes",
        _ => "one row per write, per device",
    };

    /// <summary>
    /// What the heading's right side reads — the last reload's status, or
    /// the selected section's fact when there is no status to show.
    /// </summary>
    internal string HeaderStatusLine =>
        Status.Length > 0 ? Status : SectionFact;

    [RelayCommand]
    private void ShowSection(LogSection section)
    {
        Section = section;
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Both lists are cleared and refilled across awaits, so a second refresh must not
        // interleave with a running one. ReloadAsync called directly has no such guard.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The continuation must stay on the UI thread, because the reload mutates bound
            // ObservableCollections.
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
            // The status is cleared only after both logs loaded. HeaderStatusLine then falls back
            // to SectionFact.
            Status = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // A cancelled reload leaves the status as it was.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The failure text replaces the section fact in the header. OutOfMemoryException is
            // left to propagate.
            Status = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads both logs — what opening the page does.
    /// </summary>
    internal async Task ReloadAsync(CancellationToken cancellationToken)
    {
        await ReloadConnectionsAsync(cancellationToken).ConfigureAwait(true);

        // The connections have already been replaced by now. If this listing fails, the activity
        // list keeps its previous rows.
        var listing = await session.ActivityLog
            .ListAsync(session.ActiveVaultId, cancellationToken)
            .ConfigureAwait(true);

        // Clearing happens only after the listing arrived, so a failed or cancelled fetch leaves
        // the old rows in place.
        Activity.Clear();
        foreach (var item in listing.Items.OrderByDescending(item => item.Secret.At))
        {
            Activity.Add(new ActivityLogRowViewModel(item));
        }

        // HasActivity is computed and is not raised by Clear or Add, so bindings are told here
        // once the list is filled.
        OnPropertyChanged(nameof(HasActivity));
    }

    /// <summary>
    /// Loads the connection log, live connections first.
    /// </summary>
    internal async Task ReloadConnectionsAsync(CancellationToken cancellationToken)
    {
        var listing = await session.ConnectionLog
            .ListAsync(session.ActiveVaultId, cancellationToken)
            .ConfigureAwait(true);

        // live() runs after the vault listing is awaited, so the snapshot reflects the tabs open
        // at fill time.
        Connections.Clear();
        // Open connections first — the live row exists for one that is not
        // in the vault yet.
        foreach (var connection in live())
        {
            // Every live row carries Guid.Empty as its EntityId, so two open tabs share one id.
            // Only label, address, start time and device are copied from the snapshot; Duration,
            // Outcome, Kind and HostId keep the secret's defaults.
            Connections.Add(new ConnectionLogRowViewModel(
                new VaultItem<ConnectionLogSecret>(
                    Guid.Empty,
                    new ConnectionLogSecret
                    {
                        HostLabel = connection.HostLabel,
                        Address = connection.Address,
                        StartedAt = connection.StartedAt,
                        DeviceName = connection.DeviceName,
                    },
                    0,
                    false,
                    false,
                    false),
                isLive: true));
        }

        // OrderByDescending is stable, so entries with equal start times keep the listing's order.
        foreach (var item in listing.Items.OrderByDescending(item => item.Secret.StartedAt))
        {
            Connections.Add(new ConnectionLogRowViewModel(item, isLive: false));
        }

        // HasConnections is computed, so it is raised by hand after the refill.
        OnPropertyChanged(nameof(HasConnections));
    }

    /// <summary>
    /// All five properties are derived from Section. HeaderStatusLine is included because it shows
    /// SectionFact whenever Status is empty.
    /// </summary>
    partial void OnSectionChanged(LogSection value)
    {
        OnPropertyChanged(nameof(ShowsConnections));
        OnPropertyChanged(nameof(ShowsActivity));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(SectionFact));
        OnPropertyChanged(nameof(HeaderStatusLine));
    }

    partial void OnStatusChanged(string value)
    {
        // HeaderStatusLine reads Status, so it must be re-raised on every status change.
        OnPropertyChanged(nameof(HeaderStatusLine));
    }
}

/// <summary>
/// A live connection as the log shows it — a snapshot, not a binding: the
/// tabs record their identity once, at construction.
/// </summary>
/// <param name="HostLabel">The label the tab carries.</param>
/// <param name="Address">The address it connects to.</param>
/// <param name="StartedAt">When the connection opened.</param>
/// <param name="DeviceName">The device it opened on.</param>
internal sealed record LiveConnection(
    string HostLabel,
    string Address,
    DateTimeOffset StartedAt,
    string DeviceName);
