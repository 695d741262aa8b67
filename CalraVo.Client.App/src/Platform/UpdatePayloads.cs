/*
 * System.Text.Json maps update payloads onto these records: a channel manifest giving an RPM name,
 * two version strings and a SHA-256 hash, and a release listing downloadable assets.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Client.App.Platform;

internal sealed record LinuxChannelManifest(
    [property: JsonPropertyName("rpmVersion")] string RpmVersion,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("rpm")] string Rpm,
    [property: JsonPropertyName("sha256")] string Sha256);

internal sealed record LinuxForgeRelease(
    [property: JsonPropertyName("assets")] IReadOnlyList<LinuxForgeAsset> Assets);

/// <summary>
/// The JSON key browser_download_url fills DownloadUrl.
/// </summary>
internal sealed record LinuxForgeAsset(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("browser_download_url")] string DownloadUrl);
