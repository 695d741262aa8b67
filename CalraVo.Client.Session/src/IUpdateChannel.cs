namespace CalraVo.Client.Session;

/// <summary>
/// Where this build can ask for, download, and take over with a newer one.
/// </summary>
/// <remarks>
/// A build that cannot update reports <see cref="IsSupported"/> as false rather than failing.
/// </remarks>
public interface IUpdateChannel
{
    /// <summary>
    /// Whether this machine can take an update at all.
    /// </summary>
    /// <remarks>
    /// False is itself a valid state rather than an error: a local build is a real way to run
    /// this software.
    /// </remarks>
    bool IsSupported { get; }

    /// <summary>The version this build is, reported to the provisioner as its current one.</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// Asks the provisioner whether a newer release exists for this channel and platform.
    /// </summary>
    /// <param name="cancellationToken">A token observed while waiting.</param>
    /// <returns>The newer release, or <c>null</c> when this build is current.</returns>
    Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Downloads the update media and verifies its digest before anything is handed over.
    /// </summary>
    /// <param name="update">What a check returned.</param>
    /// <param name="progress">Whole-percent progress, for the one line that earns its place.</param>
    /// <param name="cancellationToken">A token observed while downloading.</param>
    Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Whether handing over re-executes this process, so anything after the call is moot.
    /// </summary>
    /// <remarks>
    /// When false, <see cref="ApplyAndRestart"/> launches an installer that replaces and
    /// restarts the application instead.
    /// </remarks>
    bool ApplyingEndsTheProcess { get; }

    /// <summary>
    /// Hands the downloaded update off: re-executes this process, or launches the verified
    /// installer.
    /// </summary>
    /// <param name="update">The update that was downloaded.</param>
    /// <remarks>
    /// What a caller must never do is relaunch by hand beside it: two normal instances on
    /// one vault is one vault with two owners.
    /// </remarks>
    void ApplyAndRestart(AvailableUpdate update);
}

/// <summary>A newer release a check found, named by its version.</summary>
public sealed record AvailableUpdate(string Version);
