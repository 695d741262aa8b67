using System.Reflection;

namespace CalraVo.Client.App.Platform;

/// <summary>The running client's version, from this assembly's informational version (build metadata dropped).</summary>
internal static class ClientVersion
{
    internal static string Current { get; } =
        (typeof(ClientVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(ClientVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];
}
