namespace CalraVo.Client.Ssh;

/// <summary>
/// Where to connect, as whom, and how to prove it.
/// </summary>
public sealed record SshConnectionRequest(
    string Host,
    int Port,
    string Username,
    SshCredential Credential)
{
    /// <summary>
    /// A loopback SOCKS5 listener the connection goes through instead of dialling the host itself; the
    /// connection owns its lifetime from then on.
    /// </summary>
    public SshLoopbackProxy? Proxy { get; init; }

    /// <summary>
    /// How long reaching and logging in may take; null for the factory's default.
    /// </summary>
    public TimeSpan? ConnectTimeout { get; init; }
}

/// <summary>
/// A SOCKS5 listener on 127.0.0.1 that carries the connection somewhere else, such as a relay socket.
/// </summary>
/// <param name="Lifetime">Disposed when the connection that uses it closes, or fails to open.</param>
public sealed record SshLoopbackProxy(int Port, IAsyncDisposable Lifetime);

/// <summary>
/// How the user proves who they are to the server.
/// </summary>
public abstract record SshCredential
{
    /// <summary>
    /// Names only the kind, so a password or key never ends up in a log.
    /// </summary>
    public sealed override string ToString() => GetType().Name;
}

public sealed record SshPasswordCredential(string Password) : SshCredential;

/// <param name="PrivateKeyPem">The key as OpenSSH or PEM armour text.</param>
/// <param name="Passphrase">Null for a key that is not encrypted.</param>
public sealed record SshPrivateKeyCredential(byte[] PrivateKeyPem, string? Passphrase) : SshCredential;
