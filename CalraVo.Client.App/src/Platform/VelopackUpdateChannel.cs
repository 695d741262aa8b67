using CalraVo.Client.Session;

using Velopack;
using Velopack.Sources;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// Updating CalraVo with <see href="https://velopack.io">Velopack</see>.
///
/// <para>The update screen was written against <see cref="IUpdateChannel"/>, so performing a real update is
/// implementing that interface: <see cref="CheckAsync"/> asks Velopack, <see cref="DownloadAsync"/> downloads, and
/// <see cref="ApplyAndRestart"/> hands over to Velopack's own updater process.</para>
///
/// <para>Packages are read from a Gitea repository's releases. Nightly builds are published as prereleases and
/// follow their own channel (<c>win-nightly</c>, <c>osx-nightly</c>); release builds follow <c>win</c> and
/// <c>osx</c>.</para>
/// </summary>
internal sealed class VelopackUpdateChannel : IUpdateChannel
{
    private const string RepositoryUrl = "https://git.updates.example/public/client";

    private const string WindowsReleaseChannel = "win";
    private const string WindowsNightlyChannel = "win-nightly";
    private const string MacReleaseChannel = "osx";
    private const string MacNightlyChannel = "osx-nightly";

    private readonly UpdateManager manager;

    // The Velopack objects behind the last check and the last completed download, so that an
    // AvailableUpdate handed back by the caller can be matched to what Velopack produced.
    private UpdateInfo found;
    private UpdateInfo fetched;

    /// <summary>
    /// The manager comes in already pointed at its source, built by <see cref="CreateManager"/>.
    /// </summary>
    internal VelopackUpdateChannel(UpdateManager manager)
    {
        this.manager = manager;
    }

    public bool IsSupported { get; } = true;

    /// <summary>
    /// Velopack's apply replaces the binary and starts the new one itself, so applying ends this process.
    /// </summary>
    public bool ApplyingEndsTheProcess { get; } = true;

    /// <summary>
    /// The running client's own version.
    /// </summary>
    public string CurrentVersion => ClientVersion.Current;

    /// <summary>
    /// The one construction site for this channel: the source and the explicit channel are decided here.
    /// </summary>
    internal static UpdateManager CreateManager()
    {
        // Nightly builds read prereleases and follow their own channel; release builds follow the release channel.
        bool nightly = DesktopChannel.IsNightly;
        // The prerelease flag and the channel both come from the same nightly value, so a build
        // never reads prereleases on a release channel, or the reverse.
        return new UpdateManager(
            new GiteaSource(RepositoryUrl, accessToken: null, prerelease: nightly),
            new UpdateOptions { ExplicitChannel = ChannelFor(nightly) });
    }

    private static string ChannelFor(bool nightly)
    {
        // Any platform that is not macOS is given a Windows channel name, so a Linux build would
        // also follow win or win-nightly.
        if (OperatingSystem.IsMacOS()) return nightly ? MacNightlyChannel : MacReleaseChannel;
        return nightly ? WindowsNightlyChannel : WindowsReleaseChannel;
    }

    /// <summary>
    /// Null when the running client is current.
    /// <para>
    /// Whether an update is newer is Velopack's decision, not a string comparison made here.
    /// </para>
    /// </summary>
    public async Task<AvailableUpdate> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        UpdateInfo info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);

        // Checked again after the await because the Velopack call takes no token; a cancel during
        // the check still discards its result.
        cancellationToken.ThrowIfCancellationRequested();

        if (info is null)
        {
            // Cleared so that a stale earlier result can no longer be matched once the client is
            // current.
            found = null;
            return null;
        }

        found = info;
        // This version string is the only link back to the UpdateInfo; Matched compares it
        // ordinally, so it must stay exactly as ToString produced it.
        return new AvailableUpdate(info.TargetFullRelease.Version.ToString());
    }

    public Task DownloadAsync(AvailableUpdate update, IProgress<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(progress);

        // Matched runs before the task starts, so an unknown update throws synchronously to the
        // caller rather than faulting the returned task.
        return DownloadAndRememberAsync(Matched(update), progress, cancellationToken);
    }

    // Async because the fetch has to finish before remembering, and remembering is the point.
    private async Task DownloadAndRememberAsync(UpdateInfo info, IProgress<int> progress, CancellationToken cancellationToken)
    {
        // If the download throws or is cancelled, fetched keeps its previous value and the failed
        // info is never preferred by Matched.
        await manager.DownloadUpdatesAsync(info, percent => progress.Report(percent), cancellationToken).ConfigureAwait(false);

        // Only once it has arrived.
        fetched = info;
    }

    /// <summary>
    /// Does not return where it succeeds.
    /// <para>
    /// Velopack applies the package and then starts the new client itself, through
    /// <see cref="UpdateManager.ApplyUpdatesAndRestart"/>.
    /// </para>
    /// </summary>
    public void ApplyAndRestart(AvailableUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Passing TargetFullRelease applies the full release that was checked or downloaded, not
        // whatever a newer check might report.
        manager.ApplyUpdatesAndRestart(Matched(update).TargetFullRelease, restartArgs: null);
    }

    // The fetched update is preferred and the found one is a fallback; anything else is refused rather
    // than applying something nobody offered.
    private UpdateInfo Matched(AvailableUpdate update)
    {
        // The fetched info is tried first, because only it is known to be on disk; found matches
        // too when the caller skipped DownloadAsync.
        if (Names(fetched, update)) return fetched;
        if (Names(found, update)) return found;

        // A caller holding a result that did not come from this channel.
        throw new InvalidOperationException(
            "No update matching " + update.Version + " has been found or fetched by this channel. Call CheckAsync and pass back what it returned.");
    }

    private static bool Names(UpdateInfo info, AvailableUpdate update)
    {
        // A null info never matches, so before any check both fields fail and Matched throws.
        return info is not null && string.Equals(info.TargetFullRelease.Version.ToString(), update.Version, StringComparison.Ordinal);
    }
}
