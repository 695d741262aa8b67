using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renci.SshNet;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Thrown with a message already fit to show the user; Explain passes such a message through
/// unchanged.
/// </summary>
public sealed class SshPortForwardException : Exception
{
    public SshPortForwardException(string message, Exception? innerException = null) : base(message, innerException) { }
}

public sealed class SshPortForwardErrorEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>SSH.NET behind the contract, so the rest of the client never meets it.</summary>
internal sealed class SshNetPortForward : ISshPortForward
{
    private const string LoopbackAddress = "127.0.0.1";

    private readonly SshClient client;
    private readonly ForwardedPort port;

    private string? lastError;
    private int disposed;

    public event EventHandler<SshPortForwardErrorEventArgs>? ErrorOccurred;

    private SshNetPortForward(SshClient client, ForwardedPort port, SshPortForwardSpec spec)
    {
        this.client = client;
        this.port = port;
        Spec = spec;

        port.Exception += OnException;
    }

    public SshPortForwardSpec Spec { get; }

    /// <summary>
    /// Read from the started port when it has one, so a BindPort of 0 reports the port the system
    /// actually chose.
    /// </summary>
    public int BoundPort => port switch
    {
        ForwardedPortLocal local => (int)local.BoundPort,
        ForwardedPortDynamic dynamic => (int)dynamic.BoundPort,
        ForwardedPortRemote remote => (int)remote.BoundPort,

        // Not created here, but the type allows other kinds.
        _ => Spec.BindPort,
    };

    /// <summary>
    /// False from the moment disposal begins, even while the port is still stopping on another
    /// thread.
    /// </summary>
    public bool IsListening => Volatile.Read(ref disposed) == 0 && port.IsStarted;

    public string? LastError => Volatile.Read(ref lastError);

    /// <summary>
    /// Resolution happens before the port is added to the client, so a name that does not resolve
    /// leaves nothing behind to remove.
    /// </summary>
    internal static async Task<ISshPortForward> StartAsync(SshClient client, SshPortForwardSpec spec, CancellationToken cancellationToken)
    {
        if (!spec.TryValidate(out var reason))
        {
            throw new SshPortForwardException(reason);
        }

        var forwardedPort = await CreateAsync(spec, cancellationToken).ConfigureAwait(false);
        var wrapped = new SshNetPortForward(client, forwardedPort, spec);

        try
        {
            client.AddForwardedPort(forwardedPort);
            forwardedPort.Start();
        }
        catch (Exception exception)
            when (exception is Renci.SshNet.Common.SshException or SocketException or
                               InvalidOperationException or ObjectDisposedException)
        {
            // Start can fail after it has created the listener, which would leave
            //the port held until the whole client went instead.
            client.RemoveForwardedPort(forwardedPort);

            // Explained before disposal, so the message describes the start failure and not
            // anything disposal runs into.
            var message = Explain(spec, exception);
            // Disposal marks this instance done, so any later DisposeAsync from the caller returns
            // at once.
            await wrapped.DisposeAsync().ConfigureAwait(false);
            throw new SshPortForwardException(message, exception);
        }

        return wrapped;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller goes on; a second or concurrent call returns without touching the
        // port again.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Unhooked first, so errors the port raises while it is torn down do not reach subscribers
        // or overwrite LastError.
        port.Exception -= OnException;

        // Runs on the thread pool because removal and disposal block until the listener stops.
        await Task.Run(() =>
        {
            try
            {
                client.RemoveForwardedPort(port);
            }
            catch (Exception exception)
                when (exception is ObjectDisposedException or Renci.SshNet.Common.SshException or
                                   SocketException or InvalidOperationException)
            {
                // Either we are going with the client anyway, or the request never
                // reached a server that could still be holding the socket.
            }

            // Stops the listener and refuses new connections.
            port.Dispose();
        })
        .ConfigureAwait(false);
    }

    private static async Task<ForwardedPort> CreateAsync(SshPortForwardSpec spec, CancellationToken cancellationToken)
    {
        switch (spec.Kind)
        {
            case SshPortForwardKind.Local:
                // TryValidate has already required a host for this kind, hence the null-forgiving
                // operator.
                return new ForwardedPortLocal(LoopbackAddress, (uint)spec.BindPort, spec.TargetHost!, (uint)spec.TargetPort);

            case SshPortForwardKind.Dynamic:
                return new ForwardedPortDynamic(LoopbackAddress, (uint)spec.BindPort);

            default:
                // A remote forward's target is reached from this machine, and
                // SSH.NET wants a literal address for it.
                var address = await ResolveAsync(spec.TargetHost!, cancellationToken).ConfigureAwait(false);

                // Any kind besides Local and Dynamic arrives here, so this relies on TryValidate
                // having rejected undefined kinds.
                return new ForwardedPortRemote(IPAddress.Loopback, (uint)spec.BindPort, address, (uint)spec.TargetPort);
        }
    }

    private static async Task<IPAddress> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out var address))
        {
            return address;
        }

        IPAddress[] candidates;
        try
        {
            candidates = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException exception)
        {
            throw new SshPortForwardException($"'{host}' could not be resolved on this machine.", exception);
        }

        // IPv4 first, because that is what a 127.0.0.1 listener and most
        // applications at the other end speak; the alternative is a connection
        // refused on the address that happened to sort first.
        return candidates.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)
            ?? candidates.FirstOrDefault()
            ?? throw new SshPortForwardException($"'{host}' could not be resolved on this machine.");
    }

    private static string Explain(SshPortForwardSpec spec, Exception exception)
    {
        // Invariant culture, so a port of 8080 never appears with a group separator as "8,080".
        var port = spec.BindPort.ToString(System.Globalization.CultureInfo.InvariantCulture);

        return exception switch
        {
            SshPortForwardException known => known.Message,
            SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse } =>
                $"Port {port} on this machine is already in use.",
            SocketException { SocketErrorCode: SocketError.AccessDenied } =>
                $"This machine would not let CalraVo listen on port {port}.",

            // The library reports a refused remote forward as an SshException
            // with no reason behind it.
            Renci.SshNet.Common.SshException when spec.Kind == SshPortForwardKind.Remote =>
                $"The remote would not listen on port {port}. It may be in use there, below 1024, or forbidden by the server's AllowTcpForwarding setting.",

            _ => exception.Message,
        };
    }

    /// <summary>
    /// Raised on SSH.NET's own thread, hence the volatile write; a later error replaces an earlier
    /// one.
    /// </summary>
    private void OnException(object? sender, Renci.SshNet.Common.ExceptionEventArgs e)
    {
        Volatile.Write(ref lastError, e.Exception.Message);

        ErrorOccurred?.Invoke(this, new SshPortForwardErrorEventArgs(e.Exception.Message));
    }
}
