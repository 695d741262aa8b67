// Stands in for the CalraVo server's two WebSockets: the change-notice stream (hello, a
// vault.changed notice after every applied push, pings, pong to a ping, 4401 once the token lapses)
// and the SSH relay, which takes a one-use ticket for a host and pipes the socket's binary frames to
// the address in that host's plaintext fields.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using CalraVo.Contracts;
using static CalraVoServer.StandIn.CalraVoServerStandIn;

namespace CalraVoServer.StandIn;

internal static class Sockets
{
    private const string RelayProtocol = "calravo.relay.v1";
    private const string RelayPath = "/api/v1/relay";
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(1);

    public static string RelayUrl(HttpRequest request) => (request.IsHttps ? "wss://" : "ws://") + request.Host + RelayPath;

    public static void Map(WebApplication app, RouteGroupBuilder api, StandInState state)
    {
        api.MapGet("/events", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(VaultEvents.SubProtocol))
            {
                return Problem(400, ProblemCodes.MalformedRequest, $"Upgrade to a WebSocket with the {VaultEvents.SubProtocol} subprotocol.");
            }
            var user = Caller(context);
            var expires = CallerTokenExpires(context);
            var notices = Channel.CreateUnbounded<VaultEvent>();
            lock (state.Gate)
            {
                state.Listeners.TryAdd(user.Id, []);
                state.Listeners[user.Id].Add(notices);
            }
            try
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync(VaultEvents.SubProtocol);
                notices.Writer.TryWrite(Notice(VaultEventKinds.Hello));
                _ = AnswerPingsAsync(socket, notices.Writer, context.RequestAborted);
                await SendNoticesAsync(socket, notices.Reader, expires, context.RequestAborted);
                if (socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                lock (state.Gate)
                {
                    state.Listeners[user.Id].Remove(notices);
                }
            }
            return Results.Empty;
        });

        api.MapPost("/relay/tickets", async (HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.RelayTicketRequest);
            var user = Caller(context);
            lock (state.Gate)
            {
                var host = state.Vaults.Values
                    .Where(v => v.Grants.ContainsKey(user.Id))
                    .Select(v => v.Records.GetValueOrDefault((SyncEntityType.Host, request.HostId)))
                    .FirstOrDefault(r => r is { Operation: SyncOperation.Upsert });
                if (host?.PlaintextFields is not { RelayEnabled: true, Hostname: { Length: > 0 } hostname, Port: { } port })
                {
                    return Problem(403, ProblemCodes.RelayTargetRejected, "No host you can reach has the relay turned on with an address.");
                }
                var ticket = NewSecret();
                var expiresAt = DateTimeOffset.UtcNow + TicketLifetime;
                state.RelayTickets[ticket] = new RelayTicket(hostname, port, expiresAt);
                return Results.Json(
                    new RelayTicketResponse(ticket, new Uri(RelayUrl(context.Request)), RelayProtocol, Guid.NewGuid(), expiresAt),
                    Json.RelayTicketResponse);
            }
        });

        // The relay socket is authorised by its ticket, offered as the subprotocol "ticket.<ticket>".
        app.MapGet(RelayPath, async (HttpContext context) =>
        {
            var offered = context.WebSockets.WebSocketRequestedProtocols;
            var presented = offered.FirstOrDefault(p => p.StartsWith("ticket.", StringComparison.Ordinal))?["ticket.".Length..];
            RelayTicket? ticket = null;
            lock (state.Gate)
            {
                if (presented is null || !state.RelayTickets.Remove(presented, out ticket) || ticket.Expires <= DateTimeOffset.UtcNow)
                {
                    return Results.Problem("The relay ticket is unknown, spent or expired.", statusCode: 401);
                }
            }
            if (!context.WebSockets.IsWebSocketRequest || !offered.Contains(RelayProtocol))
            {
                return Problem(400, ProblemCodes.MalformedRequest, $"Upgrade to a WebSocket with the {RelayProtocol} subprotocol.");
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync(RelayProtocol);
            using var target = new TcpClient();
            try
            {
                await target.ConnectAsync(ticket.Host, ticket.Port, context.RequestAborted);
            }
            catch (SocketException)
            {
                await socket.CloseAsync((WebSocketCloseStatus)4502, "target unreachable", context.RequestAborted);
                return Results.Empty;
            }
            await PipeAsync(socket, target.GetStream(), context.RequestAborted);
            return Results.Empty;
        });
    }

    private static VaultEvent Notice(string type) => new(type, null, null, null, null, null);

    private static async Task SendNoticesAsync(WebSocket socket, ChannelReader<VaultEvent> notices, DateTimeOffset expires, CancellationToken cancellationToken)
    {
        while (socket.State == WebSocketState.Open)
        {
            VaultEvent notice;
            using (var tick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                tick.CancelAfter(PingInterval);
                try
                {
                    notice = await notices.ReadAsync(tick.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    notice = Notice(VaultEventKinds.Ping);
                }
                catch (ChannelClosedException)
                {
                    return;
                }
            }
            if (DateTimeOffset.UtcNow >= expires)
            {
                await socket.CloseAsync((WebSocketCloseStatus)VaultEvents.TokenExpiredCloseCode, "token expired", cancellationToken);
                return;
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(notice, Json.VaultEvent);
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
    }

    /// <summary>Reads what the client sends: a ping is answered with a pong; a close ends the notices.</summary>
    private static async Task AnswerPingsAsync(WebSocket socket, ChannelWriter<VaultEvent> notices, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                using var message = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
                if (message.RootElement.TryGetProperty("type", out var type) && type.GetString() == VaultEventKinds.Ping)
                {
                    notices.TryWrite(Notice(VaultEventKinds.Pong));
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        notices.TryComplete();
    }

    private static async Task PipeAsync(WebSocket socket, NetworkStream target, CancellationToken cancellationToken)
    {
        var toTarget = Task.Run(async () =>
        {
            var buffer = new byte[16 * 1024];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                await target.WriteAsync(buffer.AsMemory(0, received.Count), cancellationToken);
            }
        }, cancellationToken);
        var fromTarget = Task.Run(async () =>
        {
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await target.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, cancellationToken);
            }
        }, cancellationToken);
        try
        {
            await Task.WhenAny(toTarget, fromTarget);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException)
        {
        }
    }
}
