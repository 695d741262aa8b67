/*
 * Serves a terminal page and its assets over HTTP on a random loopback port, and turns requests
 * for the socket path into a server-side WebSocket that carries binary terminal frames. RunAsync
 * accepts connections and starts HandleConnectionAsync for each one, which reads a single GET
 * request and then either writes an asset or performs the upgrade handshake. The random Token and
 * the socket URL are written into the page, and an upgrade is refused unless its subprotocol list
 * carries that token. Only one WebSocket is current at a time. Incoming frames are parsed by
 * TerminalFrame and either raised as events on this object or sent to the TerminalSessionPump
 * registered for the frame's session id. SendAsync writes outgoing frames to the current socket,
 * one send at a time.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace CalraVo.Client.Terminal;

/// <summary>
/// Loopback HTTP/WebSocket adapter between the terminal renderer page and the SSH session pumps.
/// The page is served over plain HTTP, then terminal traffic uses a tokenized binary WebSocket.
/// </summary>
public sealed class TerminalDataPlane : ITerminalTransport, IAsyncDisposable {
    public const string SubProtocol = "calravo.terminal.v1";
    public const string PagePath = "/terminal";
    public const string SocketPath = "/socket";
    public const string TokenPlaceholder = "__CALRAVO_TOKEN__";
    public const string SocketUrlPlaceholder = "__CALRAVO_SOCKET__";

    /// <summary>
    /// Fixed GUID from the WebSocket standard (RFC 6455), appended to the client key to compute
    /// Sec-WebSocket-Accept.
    /// </summary>
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    /// <summary>
    /// The request head is read into at most 16 KiB; each WebSocket receive fills at most 64 KiB.
    /// </summary>
    private const int MaximumRequestBytes = 16 * 1024, ReceiveBufferBytes = 64 * 1024;
    /// <summary>
    /// A message that grows past 16 MiB is dropped whole rather than dispatched in part.
    /// </summary>
    private const int MaximumMessageBytes = 16 * 1024 * 1024;

    private readonly TcpListener listener;
    private readonly ITerminalAssetProvider assets;
    /// <summary>
    /// Keyed by session id and touched only under pumpGate, because Register/Unregister and the
    /// receive loop can run on different threads.
    /// </summary>
    private readonly Dictionary<uint, TerminalSessionPump> pumps = [];
    private readonly Lock pumpGate = new();
    /// <summary>
    /// A WebSocket allows only one send in progress at a time, so concurrent SendAsync callers
    /// queue here.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completes on the first accepted upgrade; continuations run asynchronously, so awaiters do
    /// not run inline inside UpgradeAsync.
    /// </summary>
    private readonly TaskCompletionSource rendererAttached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The most recently attached WebSocket, or null; it is swapped with Interlocked operations.
    /// </summary>
    private WebSocket? socket;
    private int disposed;

    public TerminalDataPlane(ITerminalAssetProvider assets) {
        ArgumentNullException.ThrowIfNull(assets);
        this.assets = assets;
        // 32 random bytes give a 43-character base64url string with no padding, which can be
        // placed directly in a subprotocol name.
        Token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // Port 0 makes the OS choose a free port; the chosen port is read back once Start has run.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public int Port { get; }
    public string Token { get; }
    public Uri PageUrl => new(string.Create(CultureInfo.InvariantCulture, $"http://127.0.0.1:{Port}{PagePath}"), UriKind.Absolute);
    public Task RendererAttached => rendererAttached.Task;
    public event EventHandler<TerminalFontSizeStepEventArgs>? FontSizeStepRequested;
    public event EventHandler<TerminalClipboardCopyEventArgs>? ClipboardCopyRequested;
    public event EventHandler<TerminalClipboardPasteEventArgs>? ClipboardPasteRequested;
    public event EventHandler<TerminalSessionResizedEventArgs>? SessionResized;
    public event EventHandler? SocketAttached;

    public void Register(uint sessionId, TerminalSessionPump pump) {
        ArgumentNullException.ThrowIfNull(pump);
        // Registering an id that is already present replaces its pump.
        lock (pumpGate) pumps[sessionId] = pump;
    }

    public void Unregister(uint sessionId) {
        lock (pumpGate) pumps.Remove(sessionId);
    }

    public async Task RunAsync(CancellationToken cancellationToken) {
        // The accept loop ends either on caller cancellation or on DisposeAsync, which cancels
        // lifetime.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        while (!linked.Token.IsCancellationRequested) {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // Not awaited, so each connection is handled concurrently while the loop goes back to
            // accepting.
            _ = HandleConnectionAsync(client, linked.Token);
        }
    }

    private async Task HandleConnectionAsync(TcpClient client, CancellationToken cancellationToken) {
        try {
            await HandleAsync(client, cancellationToken).ConfigureAwait(false);
        } catch (Exception ex) when (ex is IOException or SocketException or WebSocketException
                                          or OperationCanceledException or ObjectDisposedException) {
            // Browser refreshes and page reloads drop connections routinely.
        } finally {
            client.Dispose();
        }
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken) {
        var current = socket;
        // With no open socket the frame is dropped, not queued.
        if (current is null || current.State != WebSocketState.Open) return;
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await current.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            // Cancellation not requested by the caller is ignored; caller cancellation propagates.
        } catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException
                                                   or InvalidOperationException or IOException) {
            // Pump lifetime owns rendered visibility; disconnect shuts the reader.
        } finally { sendGate.Release(); }
    }

    public async ValueTask DisposeAsync() {
        // Only the first call goes further; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        // Cancelling first stops the accept loop, the receive loops and pending input writes
        // before the listener and socket are disposed.
        await lifetime.CancelAsync().ConfigureAwait(false);
        // Awaiters of RendererAttached see cancellation if no renderer ever attached; if it
        // already completed, this does nothing.
        rendererAttached.TrySetCanceled();
        listener.Dispose();
        socket?.Dispose();
        sendGate.Dispose();
        lifetime.Dispose();
    }

    private async Task HandleAsync(TcpClient client, CancellationToken cancellationToken) {
        var stream = client.GetStream();
        // The stream is disposed when handling ends, which for an upgrade is after its receive
        // loop finishes.
        await using var streamScope = stream.ConfigureAwait(false);
        var request = await ReadRequestAsync(stream, cancellationToken).ConfigureAwait(false);
        // A null request (not a GET, or a short request line) closes the connection with no
        // response.
        if (request is null) return;
        // The query string has already been stripped, so "/socket?x=1" also matches.
        if (string.Equals(request.Path, SocketPath, StringComparison.Ordinal)) {
            await UpgradeAsync(stream, request, cancellationToken).ConfigureAwait(false);
        } else {
            await ServeAssetAsync(stream, request.Path, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ServeAssetAsync(Stream stream, string path, CancellationToken cancellationToken) {
        var asset = assets.Find(path);
        if (asset is null) { await WriteResponseAsync(stream, "404 Not Found", "text/plain", "Not found"u8.ToArray(), cancellationToken).ConfigureAwait(false); return; }
        var content = asset.Content;
        // Only the page gets the token and socket URL written in; every other asset is sent byte
        // for byte.
        if (string.Equals(path, PagePath, StringComparison.Ordinal)) {
            var page = Encoding.UTF8.GetString(content)
                .Replace(TokenPlaceholder, Token, StringComparison.Ordinal)
                .Replace(SocketUrlPlaceholder, string.Create(CultureInfo.InvariantCulture, $"ws://127.0.0.1:{Port}{SocketPath}"), StringComparison.Ordinal);
            content = Encoding.UTF8.GetBytes(page);
        }
        await WriteResponseAsync(stream, "200 OK", asset.ContentType, content, cancellationToken).ConfigureAwait(false);
    }

    private async Task UpgradeAsync(Stream stream, HttpRequestLine request, CancellationToken cancellationToken) {
        if (!IsAcceptableUpgrade(request)) {
            await WriteResponseAsync(stream, "403 Forbidden", "text/plain", "Rejected"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            return;
        }

        // IsAcceptableUpgrade has already checked that this header is present.
        var accept = ComputeHandshakeAccept(request.Headers.GetValueOrDefault("sec-websocket-key")!);
        // Echoes only the protocol name, never the token entry the client offered.
        var response = $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: {SubProtocol}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // After the 101 response the stream belongs to the WebSocket; keep-alive pings go out
        // every 30 seconds.
        using var webSocket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions {
            IsServer = true,
            SubProtocol = SubProtocol,
            KeepAliveInterval = TimeSpan.FromSeconds(30)
        });
        // The new socket becomes current and the one it replaces is aborted, so the older receive
        // loop ends and SendAsync writes only to the newest page.
        Interlocked.Exchange(ref socket, webSocket)?.Abort();
        // TrySetResult does nothing on a reconnect, while SocketAttached is raised on every
        // attach.
        rendererAttached.TrySetResult();
        SocketAttached?.Invoke(this, EventArgs.Empty);
        // The finally clears the field only if it still holds this socket, so a newer replacement
        // is not erased.
        try { await ReceiveLoopAsync(webSocket, cancellationToken).ConfigureAwait(false); }
        finally { Interlocked.CompareExchange(ref socket, null, webSocket); }
    }

    private bool IsAcceptableUpgrade(HttpRequestLine request) {
        var origin = request.Headers.GetValueOrDefault("origin");
        var expectedOrigin = string.Create(CultureInfo.InvariantCulture, $"http://127.0.0.1:{Port}");
        // Origin must match scheme, host and port exactly, ignoring case; a missing Origin gives
        // null and is refused.
        if (!string.Equals(origin, expectedOrigin, StringComparison.OrdinalIgnoreCase)) return false;
        if (request.Headers.GetValueOrDefault("sec-websocket-key") is null) return false;

        // For example "calravo.terminal.v1, token.abc" splits into "calravo.terminal.v1" and
        // "token.abc"; both the protocol name and a token entry are required.
        var protocols = (request.Headers.GetValueOrDefault("sec-websocket-protocol") ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (!protocols.Contains(SubProtocol, StringComparer.Ordinal)) return false;
        // The first entry starting with "token." is used; FixedTimeEquals returns false when the
        // lengths differ.
        var tokenProtocol = protocols.FirstOrDefault(static protocol => protocol.StartsWith("token.", StringComparison.Ordinal));
        return tokenProtocol is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(tokenProtocol["token.".Length..]), Encoding.ASCII.GetBytes(Token));
    }

    /// <summary>
    /// Messages that arrive in one receive are dispatched straight from the reusable buffer;
    /// fragmented ones are assembled in message, which is kept and reused across messages.
    /// </summary>
    private async Task ReceiveLoopAsync(WebSocket webSocket, CancellationToken cancellationToken) {
        var buffer = new byte[ReceiveBufferBytes];
        byte[] message = [];
        var length = 0;
        var oversized = false;
        while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested) {
            var result = await webSocket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Returning on Close lets UpgradeAsync dispose the socket and clear the current field.
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (result.EndOfMessage && length == 0 && !oversized) {
                DispatchSafely(buffer.AsSpan(0, result.Count));
                continue;
            }
            if (!oversized && length + result.Count <= MaximumMessageBytes) {
                if (length + result.Count > message.Length) {
                    // Grows by doubling, capped at the maximum: a 65536-byte first chunk sizes it
                    // to 65536, and a following 1000-byte chunk makes it max(131072, 66536) =
                    // 131072.
                    Array.Resize(ref message, Math.Min(MaximumMessageBytes, Math.Max(message.Length * 2, length + result.Count)));
                }
                buffer.AsSpan(0, result.Count).CopyTo(message.AsSpan(length));
                length += result.Count;
            } else {
                // Once over the cap, the rest of the message is skipped until EndOfMessage resets
                // the flag.
                oversized = true;
            }
            if (result.EndOfMessage) {
                if (!oversized) DispatchSafely(message.AsSpan(0, length));
                length = 0;
                oversized = false;
            }
        }
    }

    /// <summary>
    /// OutOfMemoryException and OperationCanceledException are not caught here, so they end the
    /// receive loop.
    /// </summary>
    private void DispatchSafely(ReadOnlySpan<byte> frame) {
        try { Dispatch(frame); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) {
            // Malformed or stale renderer traffic is routine; it must not end the socket loop.
        }
    }

    private async Task WriteInputAsync(TerminalSessionPump pump, byte[] input) {
        // Uses the lifetime token, so a pending write is cancelled on disposal and not by the
        // caller's token.
        try { await pump.WriteInputAsync(input, lifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) {
            // Losing a keystroke is recoverable; this task is never observed.
        }
    }

    private void Dispatch(ReadOnlySpan<byte> frame) {
        // Frames shorter than the five-byte header are ignored.
        if (!TerminalFrame.TryRead(frame, out var opcode, out var sessionId, out var payload)) return;
        // Renderer-wide opcodes are handled first and never reach a pump.
        if (Announce(opcode, sessionId, payload)) return;
        TerminalSessionPump? pump;
        // Only the lookup happens under the lock; the pump is used outside it.
        lock (pumpGate) pumps.TryGetValue(sessionId, out pump);
        // Frames for unknown or unregistered session ids are dropped.
        if (pump is null) return;
        switch ((TerminalClientOpcode)opcode) {
            case TerminalClientOpcode.Input:
                // The payload is copied because the write continues after this returns, while the
                // receive buffer is overwritten by the next receive.
                _ = WriteInputAsync(pump, payload.ToArray());
                break;
            case TerminalClientOpcode.Acknowledge:
                // An acknowledgement payload must be exactly four bytes, or it is ignored.
                if (TerminalFrame.TryReadAcknowledgement(payload, out var rendered)) pump.Acknowledge(rendered);
                break;
            case TerminalClientOpcode.Resize:
                if (TerminalFrame.TryReadResize(payload, out var size)) {
                    pump.Resize(size);
                    // SessionResized is raised only after the pump has taken the new size.
                    SessionResized?.Invoke(this, new TerminalSessionResizedEventArgs(sessionId, size));
                }
                break;
        }
    }

    /// <summary>Dispatch page announcements that belong to the native renderer rather than one SSH pump.</summary>
    private bool Announce(byte opcode, uint sessionId, ReadOnlySpan<byte> payload) {
        // Returns true for these opcodes even when the payload is invalid, so bad announcements
        // are consumed instead of being passed to a pump.
        switch ((TerminalClientOpcode)opcode) {
            case TerminalClientOpcode.FontSizeStep:
                if (TerminalFrame.TryReadFontSizeStep(payload, out var step)) {
                    FontSizeStepRequested?.Invoke(
                        this,
                        new TerminalFontSizeStepEventArgs(step));
                }
                return true;
            case TerminalClientOpcode.ClipboardCopy:
                // An empty copy is ignored; invalid UTF-8 bytes are decoded as replacement
                // characters.
                if (payload.Length > 0) { ClipboardCopyRequested?.Invoke(this, new TerminalClipboardCopyEventArgs(Encoding.UTF8.GetString(payload))); }
                return true;
            case TerminalClientOpcode.ClipboardPaste:
                // Only the session id is passed on; any payload is ignored.
                ClipboardPasteRequested?.Invoke(this, new TerminalClipboardPasteEventArgs(sessionId));
                return true;
            default:
                return false;
        }
    }

    private static string ComputeHandshakeAccept(string key) =>
        Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));

    private static async Task WriteResponseAsync(Stream stream, string status, string contentType, byte[] body, CancellationToken cancellationToken) {
        // Every plain response closes the connection after an exact Content-Length, and no-store
        // keeps the browser from caching the page with its token written in.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length.ToString(CultureInfo.InvariantCulture)}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads until a blank line, the 16 KiB limit or end of stream; the filled part is decoded
    /// again after each read, and bytes after the head are ignored.
    /// </summary>
    private static async Task<HttpRequestLine?> ReadRequestAsync(Stream stream, CancellationToken cancellationToken) {
        var buffer = new byte[MaximumRequestBytes];
        var count = 0;
        while (count < buffer.Length) {
            var read = await stream.ReadAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
            if (Encoding.ASCII.GetString(buffer, 0, count).Contains("\r\n\r\n", StringComparison.Ordinal)) {
                break;
            }
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, count).Split("\r\n", StringSplitOptions.None);
        // A request line such as "GET /socket HTTP/1.1" gives method and target; the version is
        // not checked.
        var parts = lines[0].Split(' ');
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.Ordinal)) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1)) {
            if (line.Length == 0) break;
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            // Lines without a colon, or starting with one, are skipped; a repeated header keeps
            // its last value.
            if (separator > 0) headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }
        var target = parts[1];
        var queryStart = target.IndexOf('?', StringComparison.Ordinal);
        // The query string is cut off: "/terminal?x=1" becomes "/terminal".
        return new HttpRequestLine(queryStart < 0 ? target : target[..queryStart], headers);
    }

    private sealed record HttpRequestLine(string Path, IReadOnlyDictionary<string, string> Headers);
}
