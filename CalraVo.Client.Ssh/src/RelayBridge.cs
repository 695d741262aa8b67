/*
 * Bridges one loopback TCP connection to a WebSocket supplied by the caller. The constructor binds
 * a free loopback port with a backlog of one and starts RunAsync immediately. RunAsync accepts a
 * single client within the accept timeout, answers a no-authentication SOCKS5 CONNECT, and then
 * pumps bytes in two concurrent loops, TCP to WebSocket and WebSocket to TCP. Whichever loop ends
 * first decides how the other is wound down. DisposeAsync cancels the shared token, waits for the
 * run to settle and aborts the socket if it does not.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Renci.SshNet;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Carries SSH bytes through the authenticated broker socket.
///
/// The SSH client wants an address and a port, so this listens on a loopback port for a
/// single connection, answers its SOCKS5 CONNECT request and then relays bytes in both
/// directions. The listener closes as soon as that connection arrives or the accept
/// timeout passes.
/// </summary>
public sealed class RelayBridge : IAsyncDisposable
{
    public static readonly TimeSpan AcceptTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
    private const int BufferBytes = 32 * 1024;

    private readonly TcpListener listener;
    private readonly WebSocket socket;
    private readonly Task running;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange, so only the first DisposeAsync call does the
    /// teardown.
    /// </summary>
    private int disposed;

    private RelayBridge(WebSocket socket, TimeSpan acceptTimeout)
    {
        this.socket = socket;
        // Port 0 lets the operating system choose a free port; the chosen port is read back into
        // Endpoint after Start.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(backlog: 1);
        Endpoint = (IPEndPoint)listener.LocalEndpoint;
        // The listener is already started here, so a client can connect as soon as Endpoint is
        // handed out.
        running = RunAsync(acceptTimeout);
    }

    /// <summary>
    /// The loopback endpoint the SSH client should connect to through SOCKS5.
    /// </summary>
    public IPEndPoint Endpoint { get; }

    /// <summary>
    /// Each read creates a new value from the endpoint's port and this bridge.
    /// </summary>
    public SshLoopbackProxy Proxy => new(Endpoint.Port, this);

    /// <summary>
    /// Why the broker closed the socket, when it was the broker that closed it.
    /// </summary>
    public WebSocketCloseStatus? CloseStatus { get; private set; }
    public string? CloseDescription { get; private set; }

    /// <summary>
    /// Finishes when the relay ends. Exceptions of the kinds RunAsync catches do not fault it.
    /// </summary>
    public Task Completion => running;

    public static RelayBridge Start(WebSocket socket) => Start(socket, AcceptTimeout);

    internal static RelayBridge Start(WebSocket socket, TimeSpan acceptTimeout)
    {
        ArgumentNullException.ThrowIfNull(socket);
        return new RelayBridge(socket, acceptTimeout);
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling stops the accept, the SOCKS handshake and the TCP reads and writes. It does
        // not stop the WebSocket receive, which is started with CancellationToken.None.
        await stopping.CancelAsync().ConfigureAwait(false);
        listener.Stop();
        // Give the relay a moment to finish by itself; abort the socket if it does not.
        if (!await SettlesAsync(running, CloseTimeout * 2).ConfigureAwait(false))
        {
            // Ten seconds have passed without the run ending. Aborting makes a pending WebSocket
            // send or receive fail so its loop can return, and the run then gets five more
            // seconds.
            socket.Abort();
            await SettlesAsync(running, CloseTimeout).ConfigureAwait(false);
        }
        // The socket and token source are disposed even if the run still has not ended.
        socket.Dispose();
        stopping.Dispose();
    }

    private async Task RunAsync(TimeSpan acceptTimeout)
    {
        TcpClient? client = null;
        try
        {
            // Linking means either disposal or the accept timeout ends the wait. The linked source
            // is disposed as soon as the accept returns.
            using (var accepting = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
            {
                accepting.CancelAfter(acceptTimeout);
                client = await listener.AcceptTcpClientAsync(accepting.Token).ConfigureAwait(false);
            }
            // Stopping right after the first accept keeps a second client from queuing on the
            // port.
            listener.Stop();
            // Turns off send coalescing so small SSH packets are not held back.
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            // When the handshake is refused nothing is piped, and the finally block still closes
            // the WebSocket.
            if (await Socks5.AcceptConnectAsync(stream, stopping.Token).ConfigureAwait(false))
                await PipeAsync(stream).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or SocketException or IOException or ObjectDisposedException)
        {
            // These exceptions mean a timeout, disposal or a dropped connection. The relay just
            // ends, and the finally block still runs.
            return;
        }
        finally
        {
            listener.Stop();
            client?.Dispose();
            // Runs on every path, including a refused handshake and an accept timeout, so the
            // broker is told that the relay has ended.
            await CloseSocketAsync(WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
        }
    }

    private async Task PipeAsync(NetworkStream stream)
    {
        Task upstream = TcpToRelayAsync(stream);
        Task downstream = RelayToTcpAsync(stream);
        // The upstream leg ends when the SSH client stops sending (a read of 0) or its connection
        // fails.
        if (await Task.WhenAny(upstream, downstream).ConfigureAwait(false) == upstream)
        {
            await CloseSocketAsync(WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
            // If the downstream leg does not finish after the close, abort the socket so
            // it cannot hold the session open.
            if (!await SettlesAsync(downstream, CloseTimeout).ConfigureAwait(false))
                socket.Abort();
        }
        else
        {
            // The broker side has ended. Shutting down the TCP socket lets the SSH client see the
            // end and lets the pending read in the upstream leg finish.
            stream.Socket.Shutdown(SocketShutdown.Both);
            await SettlesAsync(upstream, CloseTimeout).ConfigureAwait(false);
        }
    }

    private async Task TcpToRelayAsync(NetworkStream stream)
    {
        // The rented array may be longer than requested, so reads are sliced to BufferBytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferBytes);
        try
        {
            while (true)
            {
                int count = await stream.ReadAsync(buffer.AsMemory(0, BufferBytes), stopping.Token).ConfigureAwait(false);
                // A read of 0 means the SSH client has closed its sending side.
                if (count == 0) return;
                // Each TCP read becomes one complete binary message. The send is not cancellable,
                // so only an abort ends a stalled send.
                await socket.SendAsync(
                    buffer.AsMemory(0, count),
                    WebSocketMessageType.Binary,
                    endOfMessage: true,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or WebSocketException or ObjectDisposedException)
        {
            return;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private async Task RelayToTcpAsync(NetworkStream stream)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferBytes);
        try
        {
            while (true)
            {
                // EndOfMessage is not checked. A message longer than the buffer arrives over
                // several receives, and each part is written to TCP in turn as a plain run of
                // bytes.
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Record why the far end closed the socket.
                    CloseStatus = socket.CloseStatus;
                    CloseDescription = socket.CloseStatusDescription;
                    return;
                }
                // Only the bytes received are written, which is result.Count bytes from the start
                // of the buffer.
                await stream.WriteAsync(buffer.AsMemory(0, result.Count), stopping.Token).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or WebSocketException or ObjectDisposedException)
        {
            return;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private async Task CloseSocketAsync(WebSocketCloseStatus status)
    {
        // Sending the close frame and waiting for the broker's reply is limited to five seconds.
        using var closing = new CancellationTokenSource(CloseTimeout);
        try
        {
            await socket.CloseAsync(status, null, closing.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or WebSocketException or ObjectDisposedException)
        {
            return;
        }
    }

    /// <summary>
    /// Gives true when the task ends in time and false on a timeout. A faulted or cancelled task
    /// still throws its exception.
    /// </summary>
    private static async Task<bool> SettlesAsync(Task task, TimeSpan within)
    {
        try
        {
            await task.WaitAsync(within).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static class Socks5
    {
        private const byte Version = 0x05;
        private const byte NoAuthentication = 0x00;
        private const byte NoAcceptableMethod = 0xFF;
        private const byte Connect = 0x01;
        private const byte Succeeded = 0x00;
        private const byte CommandNotSupported = 0x07;
        private const byte AddressTypeNotSupported = 0x08;

        internal static async Task<bool> AcceptConnectAsync(Stream stream, CancellationToken cancellationToken)
        {
            // The greeting is two bytes: the version and a count of methods. For example, 05 01 00
            // offers the single method no-authentication.
            byte[] greeting = await ReadAsync(stream, 2, cancellationToken).ConfigureAwait(false);
            // A wrong version gets no reply; the caller then just closes the connection.
            if (greeting[0] != Version) return false;
            byte[] methods = await ReadAsync(stream, greeting[1], cancellationToken).ConfigureAwait(false);
            // A client that will not speak with no authentication at all still needs an answer, or it
            // sits out its connect timeout.
            if (!methods.Contains(NoAuthentication))
            {
                // Sends 05 FF, telling the client that none of its offered methods is accepted.
                await stream.WriteAsync(new byte[] { Version, NoAcceptableMethod }, cancellationToken).ConfigureAwait(false);
                return false;
            }
            await stream.WriteAsync(new byte[] { Version, NoAuthentication }, cancellationToken).ConfigureAwait(false);

            // The request header is four bytes: version, command, a reserved byte and the address
            // type.
            byte[] header = await ReadAsync(stream, 4, cancellationToken).ConfigureAwait(false);
            if (header[0] != Version || header[1] != Connect)
            {
                await ReplyAsync(stream, CommandNotSupported, cancellationToken).ConfigureAwait(false);
                return false;
            }
            // Type 0x01 is a 4-byte IPv4 address and 0x04 a 16-byte IPv6 address. Type 0x03 is a
            // name preceded by a length byte. A four-letter name therefore leads to reading 4 + 2
            // = 6 more bytes, counting the port.
            int addressBytes = header[3] switch
            {
                0x01 => 4,
                0x04 => 16,
                0x03 => (await ReadAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0],
                _ => -1
            };
            if (addressBytes < 0)
            {
                await ReplyAsync(stream, AddressTypeNotSupported, cancellationToken).ConfigureAwait(false);
                return false;
            }
            // The address and port are read and ignored: the relay has only one destination.
            await ReadAsync(stream, addressBytes + 2, cancellationToken).ConfigureAwait(false);
            await ReplyAsync(stream, Succeeded, cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// The reply is ten bytes: version, status, a reserved byte, the IPv4 address type, and a
        /// bound address and port that are all zero.
        /// </summary>
        private static Task ReplyAsync(Stream stream, byte status, CancellationToken cancellationToken) =>
            stream.WriteAsync(
                new byte[] { Version, status, 0x00, 0x01, 0, 0, 0, 0, 0, 0 },
                cancellationToken).AsTask();

        private static async Task<byte[]> ReadAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[count];
            // A stream that ends early throws EndOfStreamException. This is an IOException, so
            // RunAsync treats it as a normal end.
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            return buffer;
        }
    }
}
