/*
 * Updates an RPM install from a release feed in three steps that must run in order. CheckAsync
 * reads the latest release and this channel's manifest and keeps them in found. DownloadAsync
 * streams the named RPM into the temp folder, checks its SHA-256 and keeps the path in fetched.
 * ApplyAndRestart hands that file to an elevated rpm upgrade in a shell, which then starts the
 * client again. Each later step accepts only the AvailableUpdate that the step before it produced.
 * UnavailableUpdateChannel finds nothing on a check and throws on download or apply.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;

using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// Updating an RPM install under /opt: the forge's latest release carries a manifest per channel
/// (<c>linux-{channel}.json</c>: the RPM's version, its file name and SHA-256) beside the RPM itself.
/// The release feed is the forge's API, or the address the <c>CALRAVO_UPDATE_FEED</c> setting names; asset
/// addresses may be relative to the feed.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxUpdateChannel : IUpdateChannel
{
    /// <summary>
    /// Used only when CALRAVO_UPDATE_FEED is unset or empty; see ForInstall.
    /// </summary>
    private const string DefaultFeed = "https://git.updates.example/api/v1/repos/public/client/releases/latest";

    private readonly Uri feed;
    private readonly string channel;
    private readonly HttpClient http;

    /// <summary>
    /// Set by CheckAsync and cleared whenever a check finds nothing. The release is kept for its
    /// asset list, which DownloadAsync searches for the RPM.
    /// </summary>
    private (AvailableUpdate Update, LinuxChannelManifest Manifest, LinuxForgeRelease Release)? found;
    /// <summary>
    /// Set by DownloadAsync only after the digest matches, and required by ApplyAndRestart.
    /// </summary>
    private (AvailableUpdate Update, string Path)? fetched;

    internal LinuxUpdateChannel(Uri feed, string channel, HttpClient http)
    {
        this.feed = feed;
        this.channel = channel;
        this.http = http;
    }

    /// <summary>
    /// The Length &gt; 0 pattern treats an empty variable as unset.
    /// </summary>
    internal static LinuxUpdateChannel ForInstall(string channel) =>
        new(new Uri(Environment.GetEnvironmentVariable("CALRAVO_UPDATE_FEED") is { Length: > 0 } configured ? configured : DefaultFeed),
            channel, new HttpClient());

    public bool IsSupported => true;

    public string CurrentVersion => ClientVersion.Current;

    /// <summary>The RPM transaction runs in its own process, which starts the new client when it is done.</summary>
    public bool ApplyingEndsTheProcess => false;

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        var release = await http.GetFromJsonAsync<LinuxForgeRelease>(feed, cancellationToken).ConfigureAwait(false);
        // The manifest is picked by exact asset name: for channel "stable", it looks for
        // linux-stable.json.
        var manifestAsset = release?.Assets.FirstOrDefault(asset => asset.Name == $"linux-{channel}.json");
        if (release is null || manifestAsset is null)
        {
            found = null;
            return null;
        }

        // new Uri(feed, url) resolves a relative download address against the feed and keeps an
        // absolute one unchanged.
        var manifest = await http.GetFromJsonAsync<LinuxChannelManifest>(new Uri(feed, manifestAsset.DownloadUrl), cancellationToken).ConfigureAwait(false);
        // Only a strictly newer RPM version counts; a comparison result of 0 or less (the same or
        // older) clears found. The comparison uses RpmVersion, while the offer carries Version.
        if (manifest is null || RpmVersion.Compare(manifest.RpmVersion, CurrentVersion) <= 0)
        {
            found = null;
            return null;
        }

        var update = new AvailableUpdate(manifest.Version);
        found = (update, manifest, release);
        return update;
    }

    public async Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (found is not { } offer || offer.Update != update)
            throw new InvalidOperationException("No update matching " + update.Version + " has been found by this channel.");
        var rpm = offer.Release.Assets.FirstOrDefault(asset => asset.Name == offer.Manifest.Rpm)
            ?? throw new InvalidOperationException("The release does not carry " + offer.Manifest.Rpm + ".");

        // GetFileName strips any directory part of the manifest's name, so the file lands directly
        // in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(offer.Manifest.Rpm));
        // ResponseHeadersRead streams the body instead of buffering it, which lets progress be
        // reported during the copy.
        using (var response = await http.GetAsync(new Uri(feed, rpm.DownloadUrl), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
                // Progress is reported only with a positive Content-Length. For example, with
                // 50,000,000 total and 12,500,000 copied, 12,500,000*100/50,000,000 reports 25.
                if (total is > 0)
                    progress?.Report((int)(copied * 100 / total.Value));
            }
        }

        // Nothing is handed over unless it is byte for byte what the manifest names.
        await using (var written = File.OpenRead(path))
        {
            // ToHexString yields uppercase hex, so the comparison ignores case to accept a
            // lowercase digest.
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(written, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(digest, offer.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidOperationException("The downloaded update does not match its published digest.");
            }
        }

        fetched = (update, path);
    }

    public void ApplyAndRestart(AvailableUpdate update)
    {
        if (fetched is not { } download || download.Update != update)
            throw new InvalidOperationException("No update matching " + update.Version + " has been downloaded by this channel.");

        // The RPM path and the client path reach the script as $1 and $2, positional parameters
        // rather than text spliced into it, and "sh" fills $0. pkexec asks for elevated rights.
        // --oldpackage lets rpm -U proceed even when the installed package counts as newer, and
        // exec runs only if rpm succeeds.
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add("pkexec rpm -U --oldpackage \"$1\" && exec \"$2\"");
        start.ArgumentList.Add("sh");
        start.ArgumentList.Add(download.Path);
        start.ArgumentList.Add(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "CalraVo.Client.App"));
        // The shell is started and not waited for.
        Process.Start(start);
    }
}

/// <summary>A build that cannot update: every check finds nothing and nothing can be applied.</summary>
internal sealed class UnavailableUpdateChannel : IUpdateChannel
{
    public bool IsSupported => false;

    public string CurrentVersion => ClientVersion.Current;

    public bool ApplyingEndsTheProcess => false;

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken) => Task.FromResult<AvailableUpdate?>(null);

    public Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken) =>
        throw new NotSupportedException("This build cannot be updated.");

    public void ApplyAndRestart(AvailableUpdate update) => throw new NotSupportedException("This build cannot be updated.");
}
