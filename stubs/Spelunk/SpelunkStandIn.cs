// Stands in for Spelunk, the third-party platform CalraVo reaches managed servers through: its
// native account sign-in (a browser page that signs a fixed test account in at once and sends the
// browser back to the app's loopback callback, the code exchange, the sign-out), its tunnel-ticket
// endpoint, and the tunnel WebSocket, which here pipes to a port on this machine in place of the
// agent on the server. A sign-in ticket appends the offered public key to the local sshd's
// AuthorizedKeysFile (or hands it to the admit callback a test passes), as the agent would ask the
// server's own sshd to let the key in.
//
// Settings (command line or environment): SshPort (the sshd a sign-in reaches, default 22),
// AuthorizedKeysFile, SignInUser (default root), Servers (comma-separated server ids the test
// account may reach), Email, DisplayName.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Spelunk.StandIn;

public static class SpelunkStandIn
{
    private const string SubProtocol = "spelunk.tunnel.v1";
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(1);

    private sealed record PendingCode(string RedirectUri, string Challenge);
    private sealed record Session(Guid Id, string Token);
    private sealed record Ticket(int Port, DateTimeOffset Expires);

    /// <summary>Builds and starts the stand-in; pass <c>--urls http://127.0.0.1:0</c> for a free port,
    /// then read the bound address from <c>app.Urls</c>. <paramref name="admit"/> lets a sign-in key
    /// into the sshd in place of appending it to AuthorizedKeysFile.</summary>
    public static async Task<WebApplication> StartAsync(string[] args, Action<string>? admit = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var config = app.Configuration;
        var sshPort = config.GetValue("SshPort", 22);
        var keysFile = config["AuthorizedKeysFile"];
        var signInUser = config["SignInUser"] ?? "root";
        var email = config["Email"] ?? "tester@spelunk.test";
        var displayName = config["DisplayName"] ?? "Spelunk Tester";
        var servers = (config["Servers"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Guid.Parse).ToHashSet();

        var codes = new ConcurrentDictionary<string, PendingCode>();
        var sessions = new ConcurrentDictionary<string, Session>();
        var tickets = new ConcurrentDictionary<string, Ticket>();
        var keysGate = new Lock();

        // The browser page: the test account is signed in at once and sent back to the loopback.
        app.MapGet("/native/sign-in", (HttpRequest request) =>
        {
            var redirect = request.Query["redirect_uri"].ToString();
            var state = request.Query["state"].ToString();
            var challenge = request.Query["code_challenge"].ToString();
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme != "http" || !target.IsLoopback
                || state.Length == 0 || challenge.Length == 0 || request.Query["code_challenge_method"] != "S256")
                return Results.BadRequest("redirect_uri must be a loopback address, with state and an S256 code_challenge.");
            var code = Random();
            codes[code] = new PendingCode(redirect, challenge);
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?")
                + "code=" + code + "&state=" + Uri.EscapeDataString(state));
        });

        app.MapPost("/api/native/sessions", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var code = (string?)body?["code"];
            var verifier = (string?)body?["codeVerifier"];
            if (code is null || verifier is null || !codes.TryRemove(code, out var pending)
                || pending.RedirectUri != (string?)body?["redirectUri"]
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != pending.Challenge)
                return Results.Problem("The sign-in code is unknown, used, or not this client's.", statusCode: 400);
            var session = new Session(Guid.NewGuid(), Random());
            sessions[session.Token] = session;
            return Results.Json(new { token = session.Token, sessionId = session.Id, email, displayName });
        });

        app.MapDelete("/api/native/sessions/{id:guid}", (HttpRequest request, Guid id) =>
            Authorized(request) is { } session && session.Id == id && sessions.TryRemove(session.Token, out _)
                ? Results.NoContent()
                : Results.Problem("Not signed in.", statusCode: 401));

        app.MapPost("/api/servers/{serverId:guid}/tunnel-tickets", async (HttpRequest request, Guid serverId) =>
        {
            if (Authorized(request) is null)
                return Results.Problem("The sign-in is unknown or has ended.", statusCode: 401);
            if (!servers.Contains(serverId))
                return Results.Problem("No such server.", statusCode: 404);
            var body = await JsonNode.ParseAsync(request.Body);
            var port = (int?)body?["port"];
            var publicKey = (string?)body?["signIn"]?["publicKey"];
            if (port is null == (body?["signIn"] is null))
                return Results.Problem("Give exactly one of port and signIn.", statusCode: 400);
            if (port is not null and not (> 0 and < 65536))
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["port"] = ["The port is out of range."] });
            if (port is null)
            {
                if (publicKey is null || !publicKey.StartsWith("ssh-ed25519 ", StringComparison.Ordinal) || publicKey.Contains('\n'))
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        ["signIn.publicKey"] = ["The public key must be one ssh-ed25519 line."]
                    });
                if (admit is null && keysFile is null)
                    return Results.Problem("This Spelunk has no sshd to admit keys to.", statusCode: 503);
                lock (keysGate)
                {
                    if (admit is not null) admit(publicKey);
                    else File.AppendAllText(keysFile!, publicKey + "\n");
                }
            }

            var ticket = Random();
            tickets[ticket] = new Ticket(port ?? sshPort, DateTimeOffset.UtcNow + TicketLifetime);
            return Results.Json(new { ticket, path = "/tunnel", subprotocol = SubProtocol, user = port is null ? signInUser : null });
        });

        app.Map("/tunnel", async context =>
        {
            var offered = context.WebSockets.WebSocketRequestedProtocols;
            var ticketEntry = offered.FirstOrDefault(protocol => protocol.StartsWith("ticket.", StringComparison.Ordinal));
            if (!context.WebSockets.IsWebSocketRequest || !offered.Contains(SubProtocol) || ticketEntry is null
                || !tickets.TryRemove(ticketEntry["ticket.".Length..], out var ticket) || ticket.Expires < DateTimeOffset.UtcNow)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync(SubProtocol);
            using var target = new TcpClient();
            try
            {
                await target.ConnectAsync("127.0.0.1", ticket.Port, context.RequestAborted);
            }
            catch (SocketException exception)
            {
                await socket.CloseAsync((WebSocketCloseStatus)4502, exception.SocketErrorCode.ToString(), CancellationToken.None);
                return;
            }
            await PipeAsync(socket, target.GetStream());
        });

        await app.StartAsync();
        return app;

        Session? Authorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                && sessions.TryGetValue(header["Bearer ".Length..], out var session) ? session : null;
        }
    }

    private static string Random() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Carries bytes both ways until either side ends, then closes the other.</summary>
    private static async Task PipeAsync(WebSocket socket, NetworkStream stream)
    {
        using var stop = new CancellationTokenSource();
        var upstream = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, stop.Token);
                if (received.MessageType == WebSocketMessageType.Close) break;
                await stream.WriteAsync(buffer.AsMemory(0, received.Count), stop.Token);
            }
        });
        var downstream = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, stop.Token)) > 0)
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, stop.Token);
        });
        try { await Task.WhenAny(upstream, downstream); } catch { }
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (WebSocketException) { }
        await stop.CancelAsync();
        try { await Task.WhenAll(upstream, downstream); } catch { }
    }
}
