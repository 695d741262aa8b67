using System.Buffers;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using CalraVo.Contracts;

namespace CalraVo.Client.Api;

/// <summary>
/// The live change-notice stream over the server's events WebSocket (<see cref="VaultEvents.Path"/>).
/// It dials in the background, answers pings, and queues <c>hello</c>, <c>vault.changed</c> and
/// <c>vaults.changed</c> as notices; a hello follows every (re)connect, so the reader pulls then too.
/// A lost connection is redialled after 5 s, doubling to 60 s; close code 4429 waits 5 min; a server
/// that answers the upgrade with 501 leaves the stream idle.
/// </summary>
public sealed class VaultEventStream : IVaultEventStream
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LastRetry = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan TooManyConnectionsWait = TimeSpan.FromMinutes(5);

    private readonly Uri endpoint;
    private readonly IAccessTokenProvider tokens;
    private readonly TimeProvider clock;
    private readonly Channel<VaultEvent> notices = Channel.CreateUnbounded<VaultEvent>(
        new UnboundedChannelOptions { SingleWriter = true });
    private readonly CancellationTokenSource stopping = new();
    private volatile bool connected;

    public VaultEventStream(Uri serverUrl, IAccessTokenProvider tokens, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        endpoint = new UriBuilder(serverUrl)
        {
            Scheme = serverUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = VaultEvents.Path,
            Query = string.Empty,
        }.Uri;
        this.tokens = tokens;
        this.clock = clock;
        _ = Task.Run(() => RunAsync(stopping.Token));
    }

    public bool IsConnected => connected;

    // The channel is never completed, so after Dispose a pending read simply never finishes.
    public ValueTask<VaultEvent> ReadAsync(CancellationToken cancellationToken) =>
        notices.Reader.ReadAsync(cancellationToken);

    public bool TryRead(out VaultEvent notice) => notices.Reader.TryRead(out notice!);

    public void Dispose() => stopping.Cancel();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        TimeSpan backoff = FirstRetry;
        while (!cancellationToken.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.AddSubProtocol(VaultEvents.SubProtocol);
                socket.Options.CollectHttpResponseDetails = true;
                // A token is asked for on every dial, so a redial after 4401 carries a fresh one.
                string token = await tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                try
                {
                    await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
                }
                catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.NotImplemented)
                {
                    // events-unavailable: the server has no stream, so the stream stays idle.
                    return;
                }

                connected = true;
                backoff = FirstRetry;
                await ReceiveAllAsync(socket, cancellationToken).ConfigureAwait(false);
                wait = socket.CloseStatus == (WebSocketCloseStatus)VaultEvents.TooManyConnectionsCloseCode
                    ? TooManyConnectionsWait
                    : backoff;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Advisory: any failure only delays the next notice.
                wait = backoff;
            }
            finally
            {
                connected = false;
            }

            if (wait == backoff)
            {
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, LastRetry.Ticks));
            }

            try
            {
                await Task.Delay(wait, clock, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ReceiveAllAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var message = new ArrayBufferWriter<byte>();
        while (true)
        {
            ValueWebSocketReceiveResult received = await socket.ReceiveAsync(
                message.GetMemory(4096), cancellationToken).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            message.Advance(received.Count);
            if (!received.EndOfMessage)
            {
                continue;
            }

            if (received.MessageType == WebSocketMessageType.Text)
            {
                await HandleAsync(socket, message.WrittenSpan.ToArray(), cancellationToken).ConfigureAwait(false);
            }

            message.Clear();
        }
    }

    private async Task HandleAsync(ClientWebSocket socket, byte[] json, CancellationToken cancellationToken)
    {
        VaultEvent? notice;
        try
        {
            notice = JsonSerializer.Deserialize(json, CalraVoJsonContext.Default.VaultEvent);
        }
        catch (JsonException)
        {
            return;
        }

        switch (notice?.Type)
        {
            case VaultEventKinds.Ping:
                await socket.SendAsync("{\"type\":\"pong\"}"u8.ToArray(), WebSocketMessageType.Text, true, cancellationToken)
                    .ConfigureAwait(false);
                break;
            case VaultEventKinds.Hello:
            case VaultEventKinds.VaultChanged:
            case VaultEventKinds.VaultsChanged:
                notices.Writer.TryWrite(notice);
                break;
            // Pong and unknown types are ignored.
        }
    }
}
