/*
 * Holds two file lists and a transfer queue: a local folder on one side, and on the other a single
 * remote store, either an SFTP session or a bucket. AttachAsync swaps the remote side by first
 * detaching the previous store, its queue and its job rows, and then building a new
 * FileTransferQueue over the new store. The queue's Changed events are posted to the
 * synchronization context captured at construction and merged into Jobs by transfer id. A
 * completed transfer relists the folder it wrote into. Each side keeps its own sort column and
 * direction, and folders are always listed first.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;
using CalraVo.Client.Transfer;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>A column of a file list: its header, the sort mark, and its width.</summary>
internal sealed record TransferColumnVm(string Label, string Indicator, double Width);

/// <summary>A remote folder to go to: a crumb of the path showing, or a quick path.</summary>
internal sealed record RemotePathCrumb(string Label, string Path);

/// <summary>One file or folder on this machine, tickable for upload.</summary>
internal sealed partial class LocalEntryRowViewModel(LocalEntry entry) : ObservableObject
{
    internal LocalEntry Entry { get; } = entry;

    internal string Name => Entry.Name;

    internal string FullPath => Entry.FullPath;

    internal bool IsDirectory => Entry.IsDirectory;

    internal bool IsFile => !Entry.IsDirectory;

    internal long Size => Entry.Length;

    internal DateTimeOffset ModifiedUtc => Entry.LastWriteTimeUtc;

    /// <summary>
    /// The extension in lower case without its dot: "Report.PDF" gives "pdf", and a name with no
    /// extension gives an empty string.
    /// </summary>
    internal string Kind => IsDirectory ? "folder" : Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();

    internal string IconGlyph => IsDirectory ? "\uE2C7" : "\uE873";

    [ObservableProperty]
    private bool isChecked;
}

/// <summary>One file or folder on the far side (a host over SFTP, or a bucket), tickable for download.</summary>
internal sealed partial class RemoteEntryRowViewModel(SftpEntry entry) : ObservableObject
{
    internal SftpEntry Entry { get; } = entry;

    internal string Name => Entry.Name;

    internal string FullPath => Entry.FullName;

    internal bool IsDirectory => Entry.Kind == SftpEntryKind.Directory;

    internal long Size => Entry.Size;

    /// <summary>
    /// The remote time is kept in UTC and converted here, for display only.
    /// </summary>
    internal DateTimeOffset ModifiedLocal => Entry.LastWriteTimeUtc.ToLocalTime();

    internal string Kind => IsDirectory ? "folder" : Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();

    internal string IconGlyph => IsDirectory ? "\uE2C7" : "\uE873";

    [ObservableProperty]
    private bool isChecked;
}

/// <summary>One transfer in the queue: its progress and state, for the queue row.</summary>
internal sealed partial class TransferJobViewModel(TransferSnapshot snapshot) : ObservableObject
{
    /// <summary>
    /// Apply replaces the whole snapshot on each update, so every derived property is raised from
    /// here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Percent), nameof(PercentText), nameof(ProgressWidth), nameof(ProgressTip),
        nameof(IsRunning), nameof(IsDone), nameof(IsFailed), nameof(IsFinished), nameof(StatusText), nameof(CanStop),
        nameof(CanRetry), nameof(RetryTip))]
    private TransferSnapshot snapshot = snapshot;

    internal Guid Id => Snapshot.Id;

    internal string Name => Snapshot.Name;

    internal string FileName => Snapshot.Name;

    /// <summary>
    /// A fraction of 0.456 gives 45.6, which rounds to 46.
    /// </summary>
    internal int Percent => (int)Math.Round(Snapshot.Fraction * 100);

    internal string PercentText => Percent + "%";

    /// <summary>The bar's width in the queue row's 218-pixel track.</summary>
    internal double ProgressWidth => Snapshot.Fraction * 218;

    internal string ProgressTip => $"{Snapshot.Transferred:N0} of {Snapshot.Length:N0} bytes";

    /// <summary>
    /// A queued transfer counts as running, so Stop is offered while it is still waiting and the
    /// summary counts it as transferring.
    /// </summary>
    internal bool IsRunning => Snapshot.State is TransferState.Running or TransferState.Queued;

    internal bool IsDone => Snapshot.State == TransferState.Completed;

    /// <summary>
    /// A cancelled transfer counts as failed, which offers Retry and makes the summary count it
    /// among the failures.
    /// </summary>
    internal bool IsFailed => Snapshot.State is TransferState.Failed or TransferState.Cancelled;

    internal bool IsFinished => Snapshot.IsFinished;

    /// <summary>
    /// The fallback arm covers Failed and any other state, and shows the snapshot's failure text
    /// when there is one.
    /// </summary>
    internal string StatusText => Snapshot.State switch
    {
        TransferState.Queued => "waiting",
        TransferState.Running => Snapshot.Direction == TransferDirection.Upload ? "uploading" : "downloading",
        TransferState.Completed => "done",
        TransferState.Cancelled => "stopped",
        _ => Snapshot.Failure ?? "failed",
    };

    internal bool CanStop => IsRunning;

    internal bool CanRetry => IsFailed;

    internal string RetryTip => Snapshot.CanResume ? "Carries on from where it stopped." : "Starts again from the beginning.";
}

/// <summary>
/// The file browser: this machine on one side, a host over SFTP or an S3 bucket on the other, and
/// the queue of uploads and downloads between them.
/// </summary>
internal sealed partial class TransfersViewModel : ObservableObject, IAsyncDisposable
{
    private readonly VaultSession session;
    private readonly ISftpSessionFactory sftp;
    private readonly IObjectStoreFactory buckets;
    private readonly TimeProvider clock;
    /// <summary>
    /// The context of the thread that built this view model. OnTransferChanged posts queue updates
    /// to it; when it is null, updates run on whichever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    /// <summary>
    /// The remote side, or null when nothing is attached; most remote actions do nothing while it
    /// is null.
    /// </summary>
    private IRemoteFileStore? store;
    /// <summary>
    /// What DetachAsync disposes: the SFTP session for a host, and null for a bucket.
    /// </summary>
    private IAsyncDisposable? ownedStore;
    /// <summary>
    /// One queue per attached store; it is created in AttachAsync and disposed in DetachAsync.
    /// </summary>
    private FileTransferQueue? queue;

    internal TransfersViewModel(VaultSession session, ISftpSessionFactory sftp, IObjectStoreFactory buckets, TimeProvider clock)
    {
        this.session = session;
        this.sftp = sftp;
        this.buckets = buckets;
        this.clock = clock;
        // Lists the home folder straight away, so the local side never starts out empty.
        ShowLocal(LocalDirectory.Home);
    }

    /// <summary>
    /// The labels double as sort keys: Turn stores a label and Sorted switches on it.
    /// </summary>
    private static readonly (string Label, double Width)[] Columns = [("NAME", 280), ("SIZE", 90), ("MODIFIED", 150)];

    /// <summary>
    /// Both sides start sorted by name, ascending.
    /// </summary>
    private (string Column, bool Ascending) localSort = ("NAME", true);
    private (string Column, bool Ascending) remoteSort = ("NAME", true);

    internal IReadOnlyList<TransferColumnVm> LocalColumns => ColumnsFor(localSort);

    internal IReadOnlyList<TransferColumnVm> RemoteColumns => ColumnsFor(remoteSort);

    /// <summary>
    /// Only the sorted column carries a mark, ▲ for ascending and ▼ for descending.
    /// </summary>
    private static IReadOnlyList<TransferColumnVm> ColumnsFor((string Column, bool Ascending) sort) =>
        [.. Columns.Select(column => new TransferColumnVm(column.Label,
            column.Label == sort.Column ? sort.Ascending ? "▲" : "▼" : string.Empty, column.Width))];

    /// <summary>Sorts by the column; the same column again turns the order round. Folders stay first.</summary>
    [RelayCommand]
    private void ToggleLocalSort(TransferColumnVm? column)
    {
        localSort = Turn(localSort, column);
        OnPropertyChanged(nameof(LocalColumns));
        // The listing is read from disk again rather than re-sorted in memory.
        ShowLocal(LocalPath);
    }

    [RelayCommand]
    private Task ToggleRemoteSortAsync(TransferColumnVm? column, CancellationToken cancellationToken)
    {
        remoteSort = Turn(remoteSort, column);
        OnPropertyChanged(nameof(RemoteColumns));
        return ShowRemoteAsync(RemotePath, cancellationToken);
    }

    /// <summary>
    /// Starting from (NAME, ascending), clicking NAME gives (NAME, descending) and clicking it
    /// again gives ascending; clicking SIZE gives (SIZE, ascending). A null column leaves the sort
    /// as it is.
    /// </summary>
    private static (string, bool) Turn((string Column, bool Ascending) sort, TransferColumnVm? column) =>
        column is null ? sort : (column.Label, column.Label != sort.Column || !sort.Ascending);

    private static IEnumerable<T> Sorted<T>(IEnumerable<T> rows, (string Column, bool Ascending) sort,
        Func<T, bool> isDirectory, Func<T, string> name, Func<T, long> size, Func<T, DateTimeOffset> modified)
    {
        // Ordering descending on the folder flag puts folders (true) before files, and every arm
        // then sorts with ThenBy, so reversing the order never moves files above folders.
        var folders = rows.OrderByDescending(isDirectory);
        // Any column other than SIZE or MODIFIED sorts by name, ordinally and ignoring case.
        return sort.Column switch
        {
            "SIZE" => sort.Ascending ? folders.ThenBy(size) : folders.ThenByDescending(size),
            "MODIFIED" => sort.Ascending ? folders.ThenBy(modified) : folders.ThenByDescending(modified),
            _ => sort.Ascending ? folders.ThenBy(name, StringComparer.OrdinalIgnoreCase) : folders.ThenByDescending(name, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>A byte count as the file lists show it.</summary>
    internal static IValueConverter SizeConverter { get; } = new FuncValueConverter<long, string>(bytes =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
        : bytes < 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):0.#} MB"
        : $"{bytes / (1024.0 * 1024 * 1024):0.#} GB");

    /// <summary>
    /// Shows the time in local time with a fixed pattern, so only the digits follow the culture.
    /// </summary>
    internal static IValueConverter LocalDateConverter { get; } =
        new FuncValueConverter<DateTimeOffset, string>(when => when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture));

    internal ObservableCollection<LocalEntryRowViewModel> LocalItems { get; } = [];

    internal ObservableCollection<RemoteEntryRowViewModel> RemoteItems { get; } = [];

    internal ObservableCollection<TransferJobViewModel> Jobs { get; } = [];

    /// <summary>The hosts' folders or buckets the remote side is on, named for the tabs.</summary>
    [ObservableProperty]
    private string remoteLabel = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalPathText))]
    private string localPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemotePathText), nameof(RemoteCrumbs))]
    private string remotePath = string.Empty;

    internal string LocalPathText => LocalPath;

    /// <summary>
    /// For a store labelled "web" showing "/var/log", this reads "web:/var/log".
    /// </summary>
    internal string RemotePathText => store is null ? "Not connected" : RemoteLabel + ":" + RemotePath;

    /// <summary>The remote folder as crumbs: the side's name (its root), then each folder down to the one showing.</summary>
    internal IReadOnlyList<RemotePathCrumb> RemoteCrumbs
    {
        get
        {
            if (store is null)
            {
                return [];
            }

            // The first crumb is the side's label and always leads to "/".
            var crumbs = new List<RemotePathCrumb> { new(RemoteLabel + ":", "/") };
            var path = string.Empty;
            // Empty pieces are dropped: "/var//log/" gives the crumbs "var" at "/var" and "log" at
            // "/var/log".
            foreach (var name in RemotePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                path += "/" + name;
                crumbs.Add(new RemotePathCrumb(name, path));
            }

            return crumbs;
        }
    }

    /// <summary>The remote side's root and its home folder (a bucket's home is its root).</summary>
    internal IReadOnlyList<RemotePathCrumb> RemoteQuickPaths => store is null
        ? []
        : [.. new RemotePathCrumb[] { new("/ root", "/"), new("~ home", store.HomeDirectory) }.DistinctBy(quick => quick.Path)];

    [ObservableProperty]
    private string localEditPath = string.Empty;

    [ObservableProperty]
    private string remoteEditPath = string.Empty;

    [ObservableProperty]
    private bool isLocalPathEditing;

    [ObservableProperty]
    private bool isRemotePathEditing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    private LocalEntryRowViewModel? selectedLocalEntry;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    private RemoteEntryRowViewModel? selectedRemoteEntry;

    [ObservableProperty]
    private bool isLocalDropTarget;

    [ObservableProperty]
    private bool isRemoteDropTarget;

    [ObservableProperty]
    private bool isRemoteDropRefused;

    [ObservableProperty]
    private string? status;

    /// <summary>
    /// False both with no store and with a store that reports it is no longer connected, whereas
    /// HasOpenSession only asks whether a store is attached.
    /// </summary>
    internal bool IsConnected => store is { IsConnected: true };

    /// <summary>An open SFTP session or bucket, for the sign-out warning.</summary>
    internal bool HasOpenSession => store is not null;

    internal string QueueSummaryText
    {
        get
        {
            // Running transfers take precedence over failed ones: two running and one failed reads
            // "2 transferring", and no running and one failed reads "1 failed".
            var running = Jobs.Count(job => job.IsRunning);
            var failed = Jobs.Count(job => job.IsFailed);
            return running > 0 ? $"{running} transferring" : failed > 0 ? $"{failed} failed" : Jobs.Count > 0 ? "all done" : "nothing queued";
        }
    }

    /// <summary>The queue header's dot, as the summary reads: the theme's Live while transferring, Danger once one failed.</summary>
    internal IBrush? QueueStatusDotBrush => Application.Current?.FindResource(
        Jobs.Any(job => job.IsRunning) ? "Live" : Jobs.Any(job => job.IsFailed) ? "Danger" : "TextGhost") as IBrush;

    /// <summary>
    /// Wherever the summary's change is raised, the dot brush is raised with it, so the two always
    /// agree.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(QueueSummaryText))
        {
            OnPropertyChanged(nameof(QueueStatusDotBrush));
        }
    }

    /// <summary>Asks the view for a local folder to show (a folder picker).</summary>
    internal event EventHandler? PathPrompt;

    /// <summary>Opens a host's files over SFTP, at <paramref name="path"/> or its home folder.</summary>
    internal async Task BrowseHostAsync(HostRowViewModel host, string? path, CancellationToken cancellationToken)
    {
        try
        {
            // RequestForAsync throws for a host with neither a key nor a saved password, and that
            // message lands in Status here.
            await BrowseAsync(await RequestForAsync(host, cancellationToken), host.Label, path, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Status = "The host's files could not be opened: " + exception.Message;
        }
    }

    /// <summary>Opens an SFTP session with <paramref name="request"/> as the remote side.</summary>
    internal async Task BrowseAsync(SshConnectionRequest request, string label, string? path, CancellationToken cancellationToken)
    {
        // The opened session is passed both as the store and as its owner, so detaching disposes
        // it; a null path opens at the session's home folder.
        var opened = await sftp.OpenSftpAsync(request, cancellationToken);
        await AttachAsync(opened, opened, label, path ?? opened.HomeDirectory, cancellationToken);
    }

    /// <summary>Opens the first bucket of the vaults, as the S3 side.</summary>
    internal async Task ShowBucketsAsync(CancellationToken cancellationToken)
    {
        // Vaults are tried in the session's order, and the first bucket of the first vault that
        // has any is opened.
        foreach (var vault in session.ReadableVaults)
        {
            var listing = await session.ObjectStores.ListAsync(vault.VaultId, cancellationToken);
            if (listing.Items.FirstOrDefault() is { } bucket)
            {
                await BrowseBucketAsync(bucket.Secret, cancellationToken);
                return;
            }
        }

        Status = "No bucket is saved yet. Add one in the keychain.";
    }

    internal async Task BrowseBucketAsync(ObjectStoreSecret bucket, CancellationToken cancellationToken)
    {
        try
        {
            // A bucket is attached with no owner, so DetachAsync does not dispose it; the root "/"
            // is listed first.
            await AttachAsync(buckets.Open(bucket), null, bucket.Label, "/", cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Status = "The bucket could not be opened: " + exception.Message;
        }
    }

    private async Task AttachAsync(IRemoteFileStore opened, IAsyncDisposable? owner, string label, string path,
        CancellationToken cancellationToken)
    {
        // The old queue, its rows and the owned session are released before the new store takes
        // their place.
        await DetachAsync();
        store = opened;
        ownedStore = owner;
        Status = null;
        // The queue's store factory ignores its argument and returns this same store for every
        // transfer.
        queue = new FileTransferQueue(_ => Task.FromResult(opened), clock);
        queue.Changed += OnTransferChanged;
        RemoteLabel = label;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(HasOpenSession));
        OnPropertyChanged(nameof(RemoteQuickPaths));
        OnPropertyChanged(nameof(RemoteCrumbs));
        // If this listing fails, Status reports it, but the store stays attached with an empty
        // list.
        await ShowRemoteAsync(path, cancellationToken);
        // CanUpload and CanDownload depend on the queue existing, so both commands are
        // re-evaluated now.
        UploadCommand.NotifyCanExecuteChanged();
        DownloadCommand.NotifyCanExecuteChanged();
    }

    private async Task DetachAsync()
    {
        if (queue is not null)
        {
            // The handler is removed before the queue is disposed, so this view model stops
            // receiving events from that queue.
            queue.Changed -= OnTransferChanged;
            await queue.DisposeAsync();
            queue = null;
        }

        if (ownedStore is not null)
        {
            await ownedStore.DisposeAsync();
            ownedStore = null;
        }

        store = null;
        Jobs.Clear();
        RemoteItems.Clear();
        OnPropertyChanged(nameof(QueueSummaryText));
    }

    /// <summary>How a host is signed in to for its files: its key or saved credential.</summary>
    private async Task<SshConnectionRequest> RequestForAsync(HostRowViewModel host, CancellationToken cancellationToken)
    {
        var binding = host.Resolved.Binding;
        // Each guarded arm awaits the lookup of the bound secret. A key becomes a credential from
        // its PEM text in UTF-8 with its passphrase; a saved credential counts only when its
        // password is not null. Anything else, a credential with no password included, throws.
        SshCredential credential = binding.Kind switch
        {
            ResolvedBindingKind.SshKey when binding.Id is { } keyId
                && await FindAsync(session.SshKeys.ListAsync, keyId, cancellationToken) is { } key =>
                new SshPrivateKeyCredential(System.Text.Encoding.UTF8.GetBytes(key.PrivateKeyPem), key.Passphrase),
            ResolvedBindingKind.Credential when binding.Id is { } credentialId
                && await FindAsync(session.Credentials.ListAsync, credentialId, cancellationToken) is { Password: { } password } =>
                new SshPasswordCredential(password),
            _ => throw new InvalidOperationException(
                "This host asks for its password each time. Give it a key or a saved credential to browse its files."),
        };

        // With no username resolved for the host, the local operating-system user name is used.
        return new SshConnectionRequest(host.Host.Hostname, host.Resolved.Port.Value,
            host.Resolved.Username.Value ?? Environment.UserName, credential);
    }

    private async Task<TSecret?> FindAsync<TSecret>(
        Func<Guid, CancellationToken, Task<Sync.ItemListing<TSecret>>> list, Guid entityId, CancellationToken cancellationToken)
        where TSecret : class, IVaultSecret
    {
        // Each vault is listed in full, in order, and the first item with that id wins; null means
        // no readable vault holds it.
        foreach (var vault in session.ReadableVaults)
        {
            var listing = await list(vault.VaultId, cancellationToken);
            if (listing.Items.FirstOrDefault(item => item.EntityId == entityId) is { } found)
            {
                return found.Secret;
            }
        }

        return null;
    }

    internal void ShowLocal(string path)
    {
        try
        {
            // The folder is listed before anything is cleared, so on failure the previous list and
            // LocalPath stay as they were.
            var entries = LocalDirectory.List(path);
            LocalItems.Clear();
            foreach (var entry in Sorted(entries, localSort, each => each.IsDirectory, each => each.Name, each => each.Length,
                         each => each.LastWriteTimeUtc))
            {
                LocalItems.Add(new LocalEntryRowViewModel(entry));
            }

            LocalPath = path;
            Status = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status = "That folder could not be read: " + exception.Message;
        }
    }

    internal async Task ShowRemoteAsync(string path, CancellationToken cancellationToken)
    {
        if (store is null)
        {
            return;
        }

        try
        {
            // As on the local side, a failed listing leaves the previous rows and RemotePath in
            // place.
            var entries = await store.ListAsync(path, cancellationToken);
            RemoteItems.Clear();
            foreach (var entry in Sorted(entries, remoteSort, each => each.Kind == SftpEntryKind.Directory, each => each.Name,
                         each => each.Size, each => each.LastWriteTimeUtc))
            {
                RemoteItems.Add(new RemoteEntryRowViewModel(entry));
            }

            RemotePath = path;
            Status = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Status = "That folder could not be listed: " + exception.Message;
        }
    }

    [RelayCommand]
    private Task GoUpRemoteAsync(CancellationToken cancellationToken)
    {
        // "/var/log/" trims to "/var/log", whose last slash is at 4, giving "/var". In "/var" the
        // slash is at 0, which is not above 0, so the result is "/", and "/" itself stays "/".
        var trimmed = RemotePath.TrimEnd('/');
        var parent = trimmed.LastIndexOf('/') is > 0 and var cut ? trimmed[..cut] : "/";
        return ShowRemoteAsync(parent, cancellationToken);
    }

    /// <summary>Shows a remote folder: a crumb or a quick path.</summary>
    [RelayCommand]
    private Task NavigateAsync(string? path, CancellationToken cancellationToken) =>
        path is null ? Task.CompletedTask : ShowRemoteAsync(path, cancellationToken);

    [RelayCommand]
    private void GoUp()
    {
        // Parent gives null at the top of the local tree, and then nothing happens.
        if (LocalDirectory.Parent(LocalPath) is { } parent)
        {
            ShowLocal(parent);
        }
    }

    [RelayCommand]
    private void BrowseLocal() => PathPrompt?.Invoke(this, EventArgs.Empty);

    /// <summary>Shows the local path box, holding the folder showing.</summary>
    [RelayCommand]
    private void EditLocalPath()
    {
        LocalEditPath = LocalPath;
        IsLocalPathEditing = true;
    }

    [RelayCommand]
    private void EditRemotePath()
    {
        RemoteEditPath = RemotePath;
        IsRemotePathEditing = true;
    }

    [RelayCommand]
    private void CommitLocalPath()
    {
        IsLocalPathEditing = false;
        // The typed path is listed as it stands; a bad path leaves the old listing and sets
        // Status.
        ShowLocal(LocalEditPath);
    }

    [RelayCommand]
    private Task CommitRemotePathAsync(CancellationToken cancellationToken)
    {
        IsRemotePathEditing = false;
        return ShowRemoteAsync(RemoteEditPath, cancellationToken);
    }

    [RelayCommand]
    private void OpenLocal(LocalEntryRowViewModel? row)
    {
        // Falls back to the selection when no row is passed; local files are not opened.
        if ((row ?? SelectedLocalEntry) is { IsDirectory: true } folder)
        {
            ShowLocal(folder.FullPath);
        }
    }

    /// <summary>
    /// Opening a remote file queues its download into the local folder showing.
    /// </summary>
    [RelayCommand]
    private Task OpenRemoteAsync(RemoteEntryRowViewModel? row, CancellationToken cancellationToken) =>
        (row ?? SelectedRemoteEntry) switch
        {
            { IsDirectory: true } folder => ShowRemoteAsync(folder.FullPath, cancellationToken),
            { } file => Task.FromResult(QueueDownloads([file])),
            null => Task.CompletedTask,
        };

    internal void SetLocalChecked(LocalEntryRowViewModel row, bool value)
    {
        row.IsChecked = value;
        // The command does not observe IsChecked, so it has to be told that whether it can run may
        // have changed.
        UploadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>A remote row's box was ticked or cleared.</summary>
    internal void RemoteChecksChanged() => DownloadCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Folders never count: upload needs a ticked file, or the selection must be a file.
    /// </summary>
    private bool CanUpload => queue is not null && (LocalItems.Any(row => row.IsChecked && row.IsFile) || SelectedLocalEntry is { IsFile: true });

    private bool CanDownload => queue is not null && (RemoteItems.Any(row => row.IsChecked && !row.IsDirectory) || SelectedRemoteEntry is { IsDirectory: false });

    /// <summary>Uploads the ticked local files (or the chosen one) into the remote folder.</summary>
    [RelayCommand(CanExecute = nameof(CanUpload))]
    private void Upload()
    {
        var ticked = LocalItems.Where(row => row.IsChecked && row.IsFile).ToList();
        // The selection is used only when no box is ticked.
        if (ticked.Count == 0 && SelectedLocalEntry is { IsFile: true } chosen)
        {
            ticked.Add(chosen);
        }

        QueueUploads(ticked.Select(row => row.FullPath));
        foreach (var row in ticked)
        {
            // Ticks are cleared once the files are queued, whether or not each one was queued.
            row.IsChecked = false;
        }
    }

    /// <summary>Downloads the ticked remote files (or the chosen one) into the local folder.</summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private void Download()
    {
        var ticked = RemoteItems.Where(row => row.IsChecked && !row.IsDirectory).ToList();
        if (ticked.Count == 0 && SelectedRemoteEntry is { IsDirectory: false } chosen)
        {
            ticked.Add(chosen);
        }

        // QueueDownloads clears the ticks itself.
        QueueDownloads(ticked);
    }

    internal int QueueUploads(IEnumerable<string> paths)
    {
        if (queue is null)
        {
            Status = "Open a host or a bucket first.";
            return 0;
        }

        var count = 0;
        // File.Exists drops folders and paths that have vanished, and count includes only the
        // files actually queued.
        foreach (var path in paths.Where(File.Exists))
        {
            var file = new FileInfo(path);
            // The remote destination keeps the file's name, and the file's last write time goes
            // with the transfer as an attribute.
            queue.Enqueue(TransferDirection.Upload, path, Join(RemotePath, file.Name), file.Length,
                new TransferAttributes(null, file.LastWriteTimeUtc));
            count++;
        }

        return count;
    }

    internal int QueueDownloads(IReadOnlyList<RemoteEntryRowViewModel> rows)
    {
        if (queue is null)
        {
            return 0;
        }

        foreach (var row in rows.Where(row => !row.IsDirectory))
        {
            // The file is downloaded into the local folder showing, under its remote name.
            queue.Enqueue(TransferDirection.Download, Path.Combine(LocalPath, row.Name), row.FullPath, row.Size,
                new TransferAttributes(null, row.Entry.LastWriteTimeUtc));
            row.IsChecked = false;
        }

        return rows.Count;
    }

    [RelayCommand]
    private void ClearCompleted()
    {
        // Only completed rows are removed; failed, cancelled and running ones stay.
        queue?.ClearCompleted();
        foreach (var done in Jobs.Where(job => job.IsDone).ToList())
        {
            Jobs.Remove(done);
        }

        OnPropertyChanged(nameof(QueueSummaryText));
    }

    [RelayCommand]
    private void Stop(TransferJobViewModel? job)
    {
        if (job is not null)
        {
            // The row is not changed here; the new state arrives later through the queue's Changed
            // event.
            queue?.Cancel(job.Id);
        }
    }

    [RelayCommand]
    private void Retry(TransferJobViewModel? job)
    {
        if (job is not null)
        {
            queue?.Retry(job.Id);
        }
    }

    /// <summary>Drops a finished transfer's row, and its part file.</summary>
    [RelayCommand]
    private async Task DismissAsync(TransferJobViewModel? job, CancellationToken cancellationToken)
    {
        // The row stays unless DiscardAsync reports success.
        if (job is not null && queue is not null && await queue.DiscardAsync(job.Id, cancellationToken))
        {
            Jobs.Remove(job);
            OnPropertyChanged(nameof(QueueSummaryText));
        }
    }

    /// <summary>
    /// Joining "/home/u/" and "a.txt" gives "/home/u/a.txt": a trailing slash on the folder is
    /// never doubled.
    /// </summary>
    private static string Join(string folder, string name) => folder.TrimEnd('/') + "/" + name;

    private void OnTransferChanged(object? sender, TransferChangedEventArgs e)
    {
        // With no captured context the update runs on the thread that raised the event.
        if (context is null)
        {
            Apply(e.Transfer);
        }
        else
        {
            context.Post(_ => Apply(e.Transfer), null);
        }
    }

    private void Apply(TransferSnapshot snapshot)
    {
        // Events arriving after the queue is gone are ignored, so no job rows are added to an
        // empty list.
        if (queue is null)
        {
            return;
        }

        // Each transfer has exactly one row, found by id: the first event adds the row and later
        // ones replace its snapshot.
        if (Jobs.FirstOrDefault(job => job.Id == snapshot.Id) is { } job)
        {
            job.Snapshot = snapshot;
        }
        else
        {
            Jobs.Add(new TransferJobViewModel(snapshot));
        }

        OnPropertyChanged(nameof(QueueSummaryText));
        // Each completed transfer relists the side it wrote into. An upload's relist is not
        // awaited, and ShowRemoteAsync reports its own errors in Status.
        if (snapshot.State == TransferState.Completed)
        {
            if (snapshot.Direction == TransferDirection.Download)
            {
                ShowLocal(LocalPath);
            }
            else
            {
                _ = ShowRemoteAsync(RemotePath, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Disposing detaches the remote side, which disposes the queue and any owned SFTP session.
    /// </summary>
    public ValueTask DisposeAsync() => new(DetachAsync());
}
