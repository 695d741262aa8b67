namespace CalraVo.Client.Ssh;

/// <summary>
/// One SSH connection to one server, after the host key has been accepted and the user authenticated.
/// </summary>
/// <remarks>
/// Shells and port forwards are opened off it and ride on it.
/// </remarks>
public interface ISshConnection : IAsyncDisposable
{
    /// <summary>
    /// Whether the connection is still up.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// The key the server gave for what it calls itself, which is the whole point of fingerprint pinning.
    /// </summary>
    HostKeyPresentation HostKey { get; }

    /// <summary>
    /// The cipher agreed during negotiation, null only if it somehow came up without a name on it.
    /// </summary>
    string? Cipher { get; }

    /// <summary>
    /// Opens an interactive shell on a grid of the given size.
    /// </summary>
    Task<ISshShellSession> OpenShellAsync(TerminalSize size, CancellationToken cancellationToken);

    /// <summary>
    /// Starts the port forward that <paramref name="spec"/> asks for.
    /// </summary>
    Task<ISshPortForward> StartForwardAsync(SshPortForwardSpec spec, CancellationToken cancellationToken);
}
