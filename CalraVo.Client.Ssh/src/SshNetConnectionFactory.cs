using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Opens terminal sessions with the pure-managed SSH.NET client. Pinned
/// host keys are verified before authentication, and an unpinned host is
/// surfaced to the UI instead of being silently trusted.
/// </summary>
public sealed class SshNetConnectionFactory : ISshConnectionFactory, ISftpSessionFactory
{
    /// <summary>
    /// Used only when the request gives no ConnectTimeout.
    /// </summary>
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How often an idle session is pinged. NAT and cloud load balancers drop
    /// connections that go quiet; the keepalive keeps both the tunnel and an
    /// open SFTP channel from timing out under the user.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);

    private IKnownHostStore knownHosts;

    /// <summary>
    /// The SFTP channel's internal message buffer (64 KiB).
    /// </summary>
    private const uint SftpBufferSize = 65536u;

    /// <summary>
    /// A proxy is always reached as SOCKS5 on local loopback; only its port comes from the request.
    /// </summary>
    private const string LoopbackAddress = "127.0.0.1";

    /// <param name="knownHosts">The host-key pin store consulted at handshake.</param>
    public SshNetConnectionFactory(IKnownHostStore knownHosts)
    {
        this.knownHosts = knownHosts;
    }

    public async Task<ISshConnection> ConnectAsync(
        SshConnectionRequest request,
        IProgress<SshConnectionPhase>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The proxy lifetime is taken up front so every failure path can dispose it. On success,
        // ownership passes to the returned connection.
        var lifetime = request.Proxy?.Lifetime;
        try
        {
            var client = new SshClient(BuildConnectionInfo(request)) { KeepAliveInterval = KeepAliveInterval };
            var gate = await ConnectThroughHostKeyGateAsync(client, request, progress, cancellationToken)
                .ConfigureAwait(false);
            // The gate sets Presented before it can ever allow trust, so Presented is non-null
            // once ConnectAsync has returned.
            return new SshNetConnection(client, gate.Presented!, lifetime);
        }
        catch
        {
            await DisposeAsync(lifetime).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<ISftpSession> OpenSftpAsync(SshConnectionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var lifetime = request.Proxy?.Lifetime;
        try
        {
            return await OpenSftpCoreAsync(request, lifetime, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await DisposeAsync(lifetime).ConfigureAwait(false);
            throw;
        }
    }

    private static async ValueTask DisposeAsync(IAsyncDisposable? lifetime)
    {
        if (lifetime is not null)
        {
            await lifetime.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<ISftpSession> OpenSftpCoreAsync(
        SshConnectionRequest request, IAsyncDisposable? lifetime, CancellationToken cancellationToken)
    {
        var info = BuildConnectionInfo(request);
        var client = new SftpClient(info)
        {
            BufferSize = SftpBufferSize,
            KeepAliveInterval = KeepAliveInterval,

            // The SFTP handshake is read under OperationTimeout rather than
            // ConnectionInfo.Timeout, so bound it by the transport timeout
            // until the session is up.
            OperationTimeout = info.Timeout,
        };

        SshNetConnectionFactory.HostKeyGate gate;
        string remoteHome;
        try
        {
            gate = await ConnectThroughHostKeyGateAsync(client, request, progress: null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SshOperationTimeoutException timedOut) when (info.IsAuthenticated)
        {
            // Login already succeeded, so what timed out is the SFTP
            // subsystem's handshake, not the transport.
            throw SftpHandshakeTimedOut(request, info, timedOut);
        }

        // From here on SFTP requests have no timeout, so long transfers are not cut off by the
        // connect timeout.
        client.OperationTimeout = Timeout.InfiniteTimeSpan;

        try
        {
            remoteHome = client.WorkingDirectory;
        }
        catch
        {
            // The client is disposed here; the proxy lifetime is disposed by the catch in
            // OpenSftpAsync.
            client.Dispose();
            throw;
        }

        return new SshNetSftpSession(client, gate.Presented!, remoteHome, lifetime);
    }

    /// <summary>
    /// The answer to an SFTP handshake that timed out after login, worded as
    /// a matter of the user's own host.
    /// </summary>
    private static TimeoutException SftpHandshakeTimedOut(
        SshConnectionRequest request,
        ConnectionInfo info,
        SshOperationTimeoutException exception)
        => new(
            $"{request.Host} accepted the login, but its SFTP service did not answer within " +
            $"{info.Timeout.TotalSeconds:0} seconds. This is usually a login script on the host that " +
            $"prints text (an echo in .bashrc, say): SFTP needs the remote shell to stay silent when it is not interactive.",
            exception);

    /// <summary>
    /// Runs the whole host-key handshake and returns only once the session is
    /// authenticated, so the caller can open a channel knowing login already
    /// succeeded.
    /// </summary>
    private async Task<SshNetConnectionFactory.HostKeyGate> ConnectThroughHostKeyGateAsync(
        BaseClient client,
        SshConnectionRequest request,
        IProgress<SshConnectionPhase>? progress,
        CancellationToken cancellationToken)
    {
        // Pins for every algorithm at this host and port are fetched before connecting, so
        // negotiation can favour an algorithm that is pinned.
        var endpointPins = await knownHosts.FindForEndpointAsync(request.Host, request.Port, cancellationToken)
            .ConfigureAwait(false);
        // If the server presented an unpinned key type, its fingerprint would be compared against
        // another algorithm's pin and read as a mismatch.
        PreferPinnedAlgorithms(client.ConnectionInfo, endpointPins);

        var gate = new SshNetConnectionFactory.HostKeyGate(knownHosts, request, endpointPins, progress, cancellationToken);
        // Subscribed before ConnectAsync, so the key is judged during the handshake itself.
        client.HostKeyReceived += gate.OnHostKeyReceived;
        progress?.Report(SshConnectionPhase.Reaching);

        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SshConnectionException or SshAuthenticationException)
        {
            // A refused host key can surface as either exception; turn it into
            // the host-key answer the UI can present.
            client.Dispose();
            // TranslateFailure returns null when the key was accepted, so failures after the key
            // check, such as a rejected password, are rethrown unchanged.
            throw gate.TranslateFailure() ?? exception;
        }
        catch
        {
            client.Dispose();
            throw;
        }

        return gate;
    }

    private static void PreferPinnedAlgorithms(
        ConnectionInfo info,
        IReadOnlyList<HostKeyPresentation> pins)
    {
        if (pins.Count == 0)
        {
            return;
        }

        var pinned = pins.Select(pin => pin.Algorithm).ToHashSet(StringComparer.Ordinal);
        // OrderBy is stable: pinned algorithms move to the front and each group keeps its existing
        // order. For example, [a, b, c] with c pinned becomes [c, a, b].
        var preferred = info.HostKeyAlgorithms
            .OrderBy(algorithm => pinned.Contains(algorithm.Key) ? 0 : 1)
            .ToList();
        // Entries are re-added in the new order, so pinned algorithms are enumerated first.
        info.HostKeyAlgorithms.Clear();

        foreach (var algorithm in preferred)
        {
            info.HostKeyAlgorithms.Add(algorithm.Key, algorithm.Value);
        }
    }

    private static ConnectionInfo BuildConnectionInfo(SshConnectionRequest request)
    {
        // Only password and private-key credentials are supported; any other type throws before a
        // connection is attempted.
        AuthenticationMethod authentication = request.Credential switch
        {
            SshPasswordCredential password => new PasswordAuthenticationMethod(
                request.Username,
                password.Password),
            SshPrivateKeyCredential privateKey => new PrivateKeyAuthenticationMethod(
                request.Username,
                CreatePrivateKeyFile(privateKey)),
            _ => throw new NotSupportedException($"Credential type {request.Credential.GetType().Name} is not supported."),
        };

        var proxy = request.Proxy;
        // The proxy branch uses an empty proxy username and password.
        var info = proxy is null
            ? new ConnectionInfo(
                request.Host,
                request.Port,
                request.Username,
                authentication)
            : new ConnectionInfo(
                request.Host,
                request.Port,
                request.Username,
                ProxyTypes.Socks5,
                LoopbackAddress,
                proxy.Port,
                string.Empty,
                string.Empty,
                authentication);
        info.Timeout = request.ConnectTimeout ?? DefaultConnectTimeout;
        return info;
    }

    private static PrivateKeyFile CreatePrivateKeyFile(SshPrivateKeyCredential credential)
    {
        // The PrivateKeyFile constructor reads the key bytes, so the stream only needs to live for
        // this call.
        using var keyStream = new MemoryStream(credential.PrivateKeyPem, writable: false);
        return credential.Passphrase is null
            ? new PrivateKeyFile(keyStream)
            : new PrivateKeyFile(keyStream, credential.Passphrase);
    }

    /// <summary>
    /// Checks the presented host key against the app's pins.
    /// </summary>
    private sealed class HostKeyGate
    {
        private IKnownHostStore knownHosts;
        private SshConnectionRequest request;
        private IReadOnlyList<HostKeyPresentation> endpointPins;
        private IProgress<SshConnectionPhase>? progress;
        private CancellationToken cancellationToken;
        /// <summary>
        /// The fingerprint compared against; it stays null when the endpoint has no pins at all.
        /// </summary>
        private string? pinned;
        private bool mismatch;

        public HostKeyPresentation? Presented { get; private set; }

        public HostKeyGate(
            IKnownHostStore knownHosts,
            SshConnectionRequest request,
            IReadOnlyList<HostKeyPresentation> endpointPins,
            IProgress<SshConnectionPhase>? progress,
            CancellationToken cancellationToken)
        {
            this.knownHosts = knownHosts;
            this.request = request;
            this.endpointPins = endpointPins;
            this.progress = progress;
            this.cancellationToken = cancellationToken;
        }

        public void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
        {
            var presentation = new HostKeyPresentation(
                request.Host,
                request.Port,
                e.HostKeyName,
                SshHostKeyFingerprint.Format(e.HostKey));
            // Set before any check, so TranslateFailure can name the key even when it is refused.
            Presented = presentation;

            progress?.Report(SshConnectionPhase.CheckingHostKey);

            // SSH.NET invokes this synchronously during the handshake,
            // so blocking on the async store here is intentional.
            pinned = knownHosts.FindAsync(request.Host, request.Port, e.HostKeyName, cancellationToken)
                .AsTask().GetAwaiter().GetResult();

            if (pinned is null && endpointPins.Count == 0)
            {
                // First contact: refuse; the failure is reported as an
                // unknown host so the user can decide whether to trust it.
                e.CanTrust = false;
                return;
            }

            // This host has pins, but none for this algorithm. Use a matching endpoint pin if
            // there is one. Otherwise compare against the first pin, so a different key reads as a
            // mismatch rather than as unknown.
            if (pinned is null)
            {
                pinned = endpointPins
                    .FirstOrDefault(pin => SshHostKeyFingerprint.Equal(
                        pin.Fingerprint,
                        presentation.Fingerprint))
                    ?.Fingerprint
                    ?? endpointPins[0].Fingerprint;
            }

            var matches = SshHostKeyFingerprint.Equal(pinned, presentation.Fingerprint);
            mismatch = !matches;
            e.CanTrust = matches;

            if (matches)
            {
                progress?.Report(SshConnectionPhase.Authenticating);
            }
        }

        /// <summary>
        /// Translates SSH.NET's connection failure into the host-key
        /// exception matching what OnHostKeyReceived observed.
        /// </summary>
        public Exception? TranslateFailure()
        {
            // No key was presented, so the failure came before the key exchange and the original
            // exception stands.
            if (Presented is null)
            {
                return null;
            }

            if (mismatch && pinned is not null)
            {
                return new SshHostKeyMismatchException(Presented, pinned);
            }

            // A key that was pinned and matched yields null.
            return pinned is null ? new SshHostKeyUnknownException(Presented) : null;
        }
    }
}
