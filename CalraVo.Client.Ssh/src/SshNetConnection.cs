using Renci.SshNet;
using Renci.SshNet.Common;

namespace CalraVo.Client.Ssh;

/// <summary>
/// An authenticated SSH transport. Opens terminal shells and port
/// forwards over the one connection it holds.
/// </summary>
internal sealed class SshNetConnection : ISshConnection
{
    private SshClient client;
    private IAsyncDisposable? proxyLifetime;

    public SshNetConnection(SshClient client, HostKeyPresentation hostKey, IAsyncDisposable? proxyLifetime = null)
    {
        this.client = client;
        this.proxyLifetime = proxyLifetime;
        HostKey = hostKey;
        // Read once when the connection is built; empty if the library reports no server cipher.
        Cipher = client.ConnectionInfo.CurrentServerEncryption ?? string.Empty;
    }

    public bool IsConnected => client.IsConnected;

    public HostKeyPresentation HostKey { get; }

    public string Cipher { get; }

    public async Task<ISshShellSession> OpenShellAsync(TerminalSize size, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // CreateShellStream issues a blocking xterm-256color request and is not
        // cancellable, so keep the open coherent if the caller stops waiting.
        var effective = size.IsUsable ? size : TerminalSize.Default;
        // CancellationToken.None lets the open always run to completion, so a stream that arrives
        // late can still be disposed.
        var opening = Task.Run(
            () => client.CreateShellStream(
                "xterm-256color",
                effective.Columns,
                effective.Rows,
                effective.PixelWidth,
                effective.PixelHeight,
                bufferSize: 4096),
            CancellationToken.None);

        try
        {
            // WaitAsync stops only the wait; the open itself keeps running.
            var stream = await opening.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new SshNetShellSession(stream, client);
        }
        catch (OperationCanceledException)
        {
            // CreateShellStream has no cancellation token of its own and
            // writes the pty request, so an open the caller gave up on must
            // not leak a live shell on the host.
            _ = CloseWhenItLandsAsync(opening);
            throw;
        }
    }

    private static async Task CloseWhenItLandsAsync(Task<ShellStream> opening)
    {
        ShellStream stream;
        try
        {
            stream = await opening.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SshException
            or System.Net.Sockets.SocketException
            or ObjectDisposedException
            or InvalidOperationException)
        {
            return; // The open failed on its own; nothing was opened.
        }

        await stream.DisposeAsync().ConfigureAwait(false);
    }

    public Task<ISshPortForward> StartForwardAsync(SshPortForwardSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return SshNetPortForward.StartAsync(client, spec, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the proxy, so the SSH connection closes before its tunnel
        // does.
        client.Dispose();
        if (proxyLifetime is not null)
        {
            await proxyLifetime.DisposeAsync().ConfigureAwait(false);
        }
    }
}
