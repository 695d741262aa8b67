/*
 * Works out which desktop channel this build belongs to from the assembly's "DodoChannel"
 * metadata, read once into Name. Any other value, or no such attribute at all, counts as release.
 */
using System.Reflection;

namespace CalraVo.Client.App.Platform;

internal static class DesktopChannel
{
    internal const string Release = "release";
    internal const string Nightly = "nightly";

    /// <summary>Read once from the build metadata of this assembly.</summary>
    internal static string Name { get; } = Read();

    internal static bool IsNightly => string.Equals(Name, Nightly, StringComparison.Ordinal);

    static string Read()
    {
        var configured = typeof(DesktopChannel).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "DodoChannel", StringComparison.Ordinal))?.Value;
        // The comparison is ordinal and case-sensitive, so "Nightly" or "NIGHTLY" still falls back
        // to release.
        return string.Equals(configured, Nightly, StringComparison.Ordinal) ? Nightly : Release;
    }
}
