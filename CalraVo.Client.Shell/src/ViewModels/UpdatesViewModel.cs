/*
 * Runs the update flow. CheckNowAsync asks the IUpdateChannel for an update, downloads whatever it
 * returns while reporting progress into DownloadProgress, and then sets IsUpdateReady. That flag
 * shows the banner, unless it has been dismissed, and enables Restart, which passes the stored
 * update back to the channel to apply. The found field carries the update from the check to the
 * restart. Each later change to the automatic-check preference is written back through the
 * callback given to the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Session;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// Updates, for the banner under the window and the General page: ask the channel, download what
/// it finds, and hand over to it when the person says restart.
/// </summary>
internal sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly IUpdateChannel channel;
    private readonly Action<bool> rememberAutomaticChecks;
    /// <summary>
    /// The update returned by the last check, or null when none was found. The titles, the banner
    /// text and Restart all read it.
    /// </summary>
    private AvailableUpdate? found;

    internal UpdatesViewModel(IUpdateChannel channel, bool checkAutomatically, Action<bool> rememberAutomaticChecks)
    {
        this.channel = channel;
        this.rememberAutomaticChecks = rememberAutomaticChecks;
        this.checkAutomatically = checkAutomatically;
    }

    internal string VersionText => "Version " + channel.CurrentVersion;

    /// <summary>A build that cannot update (a local build) says so instead of offering to.</summary>
    internal bool IsNotInstalled => !channel.IsSupported;

    internal bool CanUpdate => channel.IsSupported;

    /// <summary>
    /// A check is blocked while either checking or downloading is under way. The attributes on both
    /// flags re-raise this value and re-query CheckNowCommand whenever either flag changes.
    /// </summary>
    internal bool CanCheckNow => channel.IsSupported && !IsChecking && !IsDownloading;

    [ObservableProperty]
    private bool checkAutomatically;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheckNow))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool isChecking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheckNow))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool isDownloading;

    [ObservableProperty]
    private int downloadProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable), nameof(ReadyTitle), nameof(UpdateBannerText))]
    [NotifyCanExecuteChangedFor(nameof(RestartCommand))]
    private bool isUpdateReady;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    private bool isDismissed;

    [ObservableProperty]
    private string? statusText;

    [ObservableProperty]
    private string? errorText;

    /// <summary>The banner shows while a downloaded update waits and has not been put off.</summary>
    internal bool IsUpdateAvailable => IsUpdateReady && !IsDismissed;

    internal string ReadyTitle => found is null ? string.Empty : $"Version {found.Version} is ready";

    /// <summary>
    /// The wording depends on whether the channel's apply step ends this process itself. When it
    /// does not, the text describes an installer doing the restart.
    /// </summary>
    internal string ReadyCaption => channel.ApplyingEndsTheProcess
        ? "Restarting closes every open session."
        : "The installer closes CalraVo, replaces it and starts it again. Open sessions are closed.";

    internal string UpdateBannerText => found is null ? string.Empty : $"CalraVo {found.Version} is downloaded and ready.";

    internal string RestartToUpdateTooltip => ReadyCaption;

    /// <summary>
    /// Runs on each change after construction. The constructor writes the backing field directly,
    /// so the starting value is not reported back through the callback.
    /// </summary>
    partial void OnCheckAutomaticallyChanged(bool value) => rememberAutomaticChecks(value);

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    internal async Task CheckNowAsync(CancellationToken cancellationToken)
    {
        ErrorText = null;
        IsChecking = true;
        StatusText = "Checking for updates…";
        try
        {
            // Overwrites any earlier result. A null result stops here with the up-to-date message,
            // and finally clears both flags.
            found = await channel.CheckAsync(cancellationToken);
            if (found is null)
            {
                StatusText = "CalraVo is up to date.";
                return;
            }

            StatusText = $"Downloading version {found.Version}…";
            // Swapping the flags keeps CanCheckNow false the whole time, because either flag alone
            // blocks it.
            IsChecking = false;
            IsDownloading = true;
            // Progress<int> posts each percentage through the synchronization context it was
            // created on. So when the command starts on the UI thread, DownloadProgress changes
            // arrive there too.
            await channel.DownloadAsync(found, new Progress<int>(percent => DownloadProgress = percent), cancellationToken);
            StatusText = $"Version {found.Version} is downloaded.";
            IsUpdateReady = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusText = null;
            ErrorText = "The update could not be fetched: " + exception.Message;
        }
        finally
        {
            // Cancellation skips the catch and reaches the caller, but these resets still run, so
            // the command becomes available again.
            IsChecking = false;
            IsDownloading = false;
        }
    }

    /// <summary>Checks once at start, when the person has left automatic checks on.</summary>
    internal Task CheckAtStartAsync(CancellationToken cancellationToken) =>
        CheckAutomatically && CanCheckNow ? CheckNowAsync(cancellationToken) : Task.CompletedTask;

    [RelayCommand]
    private void DismissUpdate() => IsDismissed = true;

    [RelayCommand(CanExecute = nameof(IsUpdateReady))]
    private void Restart()
    {
        if (found is not null)
        {
            channel.ApplyAndRestart(found);
        }
    }
}
