using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Session;

/// <summary>
/// One open leg of a Spelunk tunnel: the loopback proxy an SSH session connects to and the socket
/// carrying it to the server. Disposing it shuts both ends, so an SSH session holding the
/// <see cref="IConnectionRoute"/> severs the tunnel when it ends.
///
/// When the route is one bought by signing in (<see cref="SignIn"/>), Spelunk already decided who
/// the connection is for and verified the device holds the matching private key; its failures are
/// reasons the platform gave us, carried in the close frame.
/// </summary>
public sealed class SpelunkTunnelRoute : IConnectionRoute
{
    private const int MaxReasonLength = 200;

    private readonly RelayBridge bridge;
    private readonly int port;

    internal SpelunkTunnelRoute(
        RelayBridge bridge,
        int port,
        SpelunkSignIn? signIn = null,
        string? user = null)
    {
        this.bridge = bridge;
        this.port = port;
        SignIn = signIn;
        // The account is only kept for a sign-in; for a port forward it stays null even when the
        // server named one. When the server names none, root is assumed.
        User = signIn is null ? null : user ?? SpelunkSignIn.DefaultUser;
    }

    public SshLoopbackProxy Proxy => bridge.Proxy;

    /// <summary>The account the platform signed this connection in as, or <c>null</c> for a port
    /// forward, whose account the caller names.</summary>
    public SpelunkSignIn? SignIn { get; }

    /// <summary>The account its <see cref="SignIn"/> is for, or <c>null</c> for a port forward. A
    /// server may name someone other than <c>root</c>, so the client never assumes one.</summary>
    public string? User { get; }

    /// <summary>The reason the server shut the tunnel, for a message of its own, or <c>null</c> when
    /// it did not.</summary>
    public string? Failure
    {
        get
        {
            var status = bridge.CloseStatus;
            // A null close status means the socket has not been closed by the server, so there is
            // no failure to report. Codes Describe does not know also come back null, which leaves
            // the caller to use a generic message.
            return status is { } ? Describe((int)status, bridge.CloseDescription, port, SignIn is not null) : null;
        }
    }

    public ValueTask DisposeAsync() => bridge.DisposeAsync();

    /// <summary>
    /// 4502 and 4503 are close codes in the application range that the server sends. The 4502 arms
    /// are ordered from most to least specific: the "Unknown stream kind" arm must come before the
    /// signingIn arm, or an old agent would be reported as a missing sshd.
    /// </summary>
    internal static string? Describe(int code, string? reason, int port, bool signingIn = false)
    {
        return code switch
        {
            SpelunkTunnelProtocol.TargetUnreachableCloseCode when reason?.Contains(SpelunkTunnelProtocol.UnknownStreamKind, StringComparison.OrdinalIgnoreCase) == true
                => signingIn
                    ? "The Spelunk agent on this server is too old to sign you in. Update the agent, then try again."
                    : "The Spelunk agent on this server is too old to open a terminal. Update the agent, then try again.",
            SpelunkTunnelProtocol.TargetUnreachableCloseCode when signingIn
                => "The Spelunk agent could not sign you in on this server"
                   + (Readable(reason) is { } detail ? " (" + detail + ")" : string.Empty)
                   + ". Signing in through Spelunk needs OpenSSH's server (sshd) installed there.",
            SpelunkTunnelProtocol.TargetUnreachableCloseCode
                => string.Create(CultureInfo.InvariantCulture, $"The Spelunk agent could not connect to port {port} on the server itself")
                   + (Readable(reason) is { } detail ? " (" + detail + ")" : string.Empty)
                   + ". Check that the SSH server is running and listening on that port.",
            SpelunkTunnelProtocol.AgentDisconnectedCloseCode
                => "The Spelunk agent on this server disconnected from Spelunk. It may be restarting; try again in a moment.",
            (int)WebSocketCloseStatus.EndpointUnavailable
                => "Spelunk is restarting. Try again in a moment.",
            _ => null
        };
    }

    internal static string? Readable(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // This only sizes the builder's initial capacity. The loop below can still append one
        // character past MaxReasonLength, namely the ellipsis.
        var builder = new StringBuilder(Math.Min(text.Length, MaxReasonLength));
        var trimmed = text.Trim();
        for (var index = 0; index < trimmed.Length; index++)
        {
            var character = trimmed[index];
            // The cap is checked before a character is appended, so the ellipsis is added only
            // when at least one more character remains. A reason of exactly 200 characters is kept
            // whole, while one of 201 becomes 200 characters plus '…'.
            if (builder.Length == MaxReasonLength)
            {
                builder.Append('…');
                break;
            }
            // Control characters such as newlines become spaces rather than being dropped, so the
            // server's text cannot break the one-line message it is placed in, and words stay
            // apart.
            builder.Append(char.IsControl(character) ? ' ' : character);
        }
        return builder.ToString();
    }
}

/// <summary>Why a Spelunk tunnel could not be opened. Never names a secret: the message is shown.</summary>
public sealed class SpelunkTunnelException : Exception
{
    public SpelunkTunnelException(string message) : base(message)
    {
    }

    public SpelunkTunnelException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public SpelunkTunnelException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>The HTTP status the server answered with, when the failure was its refusal.</summary>
    public HttpStatusCode? StatusCode { get; }
}

/// <summary>
/// Opens a Spelunk tunnel: one that forwards a port on a server Spelunk has an agent on, or one
/// bought by signing in, which Spelunk uses to ask that server's own SSH server to let the device in.
/// </summary>
public sealed class SpelunkTunnel : ISpelunkTunnel
{
    /// <summary>The longest tunnel ticket accepted from the server.</summary>
    private const int MaxTicketLength = 2048;
    /// <summary>The longest account name a server may answer with, so a buggy one cannot make the
    /// app build an absurd command out of it.</summary>
    private const int MaxUserLength = 64;
    /// <summary>The longest problem document read before giving up on it.</summary>
    private const int MaxProblemBytes = 16 * 1024;

    private const string Unintelligible =
        "Spelunk answered the tunnel request in a way this app does not understand. Update CalraVo, or check that the API address is Spelunk's.";

    // Shared because each SpelunkTunnel is created once per connection and
    // SocketsHttpHandler implements its own pooling (a new instance per
    // connection never reused a pooled socket): five SSH sessions to the same
    // Spelunk server now reuse sockets and their TLS state.
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        // A connection idle the user leaves open all day eventually meets a middlebox that
        // eats it, and the next connect would ride it and fail as a refused tunnel rather
        // than reopen: reconnects are the least patient operation there is.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        // Follow nothing: the Spelunk address is fixed and a redirect from it cannot be to
        // someone else's.
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly HttpClient http;
    private readonly Func<Uri, IReadOnlyList<string>, CancellationToken, Task<WebSocket>> connect;

    public SpelunkTunnel()
        : this(SharedHttp, DialAsync)
    {
    }

    internal SpelunkTunnel(
        HttpClient http,
        Func<Uri, IReadOnlyList<string>, CancellationToken, Task<WebSocket>> connect)
    {
        this.http = http;
        this.connect = connect;
    }

    public async Task<SpelunkTunnelRoute> OpenAsync(
        string apiBase,
        Guid serverId,
        string token,
        int port,
        SpelunkSignIn? signIn,
        CancellationToken cancellationToken)
    {
        if (!SpelunkRoute.TryNormalizeApiBase(apiBase, out var normalized, out var failure))
        {
            throw new SpelunkTunnelException(failure);
        }

        var ticket = await IssueTicketAsync(normalized, serverId, Sanitise(token), port, signIn, cancellationToken).ConfigureAwait(false);
        // The ticket travels as a subprotocol name rather than in the address, so it stays out of
        // the URL. That is why it must be base64url only: a subprotocol token cannot carry other
        // characters. The fixed "spelunk.tunnel.v1" entry is what DialAsync then insists the
        // server picked.
        var socket = await connect(SocketUrl(normalized, ticket.Path), [SpelunkTunnelProtocol.SubProtocol, SpelunkTunnelProtocol.TicketProtocolPrefix + ticket.Ticket], cancellationToken).ConfigureAwait(false);
        return new SpelunkTunnelRoute(RelayBridge.Start(socket), port, signIn, ticket.User);
    }

    internal static Uri SocketUrl(string apiBase, string path)
    {
        var secure = apiBase.StartsWith("https://", StringComparison.Ordinal);
        var rest = apiBase[(secure ? "https" : "http").Length..];
        return new Uri((secure ? "wss" : "ws") + rest + path);
    }

    private static string Sanitise(string? token)
    {
        // Whitespace or control characters would be rejected by the Bearer header, or could split
        // it. This is reported as a 401 so that callers treat a damaged token the same way as a
        // real sign-out.
        if (string.IsNullOrEmpty(token) || token.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new SpelunkTunnelException(
                "This device's sign-in to Spelunk is damaged. Sign in to Spelunk again.",
                HttpStatusCode.Unauthorized);
        }
        return token;
    }

    private async Task<SpelunkTicketDocument> IssueTicketAsync(
        string apiBase,
        Guid serverId,
        string token,
        int port,
        SpelunkSignIn? signIn,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(apiBase + SpelunkTunnelProtocol.TicketsPath(serverId)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Exactly one of Port and SignIn is set. A sign-in request sends no port, so the server
        // decides which port it reaches.
        request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(
            signIn is null
                ? new SpelunkTicketRequestDocument { Port = port }
                : new SpelunkTicketRequestDocument
                {
                    SignIn = new SpelunkSignInRequestDocument { PublicKey = signIn.PublicKeyLine }
                },
            SpelunkTunnelJsonContext.Default.SpelunkTicketRequestDocument))
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
        };

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new SpelunkTunnelException("Spelunk could not be reached at " + apiBase + ": " + exception.Message, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SpelunkTunnelException(
                "Spelunk at " + apiBase + " did not answer in time. Try again in a moment.", exception);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var problem = await ReadProblemAsync(response, cancellationToken).ConfigureAwait(false);
                // A refused request whose problem body cannot be read still throws, with a message
                // built from the status alone.
                throw new SpelunkTunnelException(Describe(response.StatusCode, problem), response.StatusCode);
            }

            return await ReadTicketAsync(response, signIn is not null, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<SpelunkTicketDocument> ReadTicketAsync(
        HttpResponseMessage response,
        bool signingIn,
        CancellationToken cancellationToken)
    {
        SpelunkTicketDocument? answer;
        try
        {
            answer = await response.Content.ReadFromJsonAsync(
                SpelunkTunnelJsonContext.Default.SpelunkTicketDocument,
                cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new SpelunkTunnelException(Unintelligible, exception);
        }

        // The ticket and the path come from a server this app only addresses by name, and they
        // are spliced into an address the credential rides: they have to name where the server
        // said they do and nothing else, or a Spelunk server could pick the tunnel's address,
        // protocol or account.
        if (answer is null
            || answer.Ticket is not { Length: > 0 and <= MaxTicketLength } ticket
            || answer.Path is not { } path
            || ticket.Any(character => !IsBase64UrlCharacter(character))
            || !path.StartsWith("/", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal)
            || path.Any(character => character is '#' or '?' or '@' or '\\' || char.IsControl(character) || char.IsWhiteSpace(character))
            || answer.Subprotocol is not null and not SpelunkTunnelProtocol.SubProtocol
            // An account the server names for a sign-in has to be one a Unix account can be.
            || (signingIn && answer.User is { } user && !IsAccountName(user)))
        {
            throw new SpelunkTunnelException(Unintelligible);
        }

        return answer;
    }

    private static bool IsBase64UrlCharacter(char character) =>
        char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_';

    /// <summary>An account name a Unix account can have: letters, digits and the few punctuation
    /// marks those names are written with.</summary>
    private static bool IsAccountName(string user) =>
        user.Length is > 0 and <= MaxUserLength
        && user.All(character => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '.' || character == '_');

    private static string Describe(HttpStatusCode status, SpelunkProblemDocument? problem)
    {
        var detail = SpelunkTunnelRoute.Readable(problem?.Detail);
        return status switch
        {
            HttpStatusCode.BadRequest
                => "Spelunk would not accept the request to open the tunnel" +
                   ((SpelunkTunnelRoute.Readable(PublicKeyError(problem)) ?? detail ?? SpelunkTunnelRoute.Readable(problem?.Title)) is { } why
                       ? ": " + why
                       : ". Update CalraVo, or check that the API address is Spelunk's."),
            HttpStatusCode.Unauthorized
                => "Spelunk signed this device out" + (detail is null ? ". Sign in to Spelunk again." : ": " + detail),
            HttpStatusCode.Forbidden
                => "You are not allowed to open a terminal on this server" +
                   (detail is null ? ". It is in an organisation you are not a member of, or your role on it is below Admin." : ": " + detail),
            HttpStatusCode.NotFound
                => "Spelunk does not know this server, or you are not allowed to see it. It may have been removed.",
            HttpStatusCode.ServiceUnavailable
                => "The Spelunk agent on this server is not connected, so Spelunk cannot reach it. Check that the agent is running on the server, then try again.",
            _ => "Spelunk would not open the tunnel (HTTP " + (int)status + ")" +
                 ((detail ?? SpelunkTunnelRoute.Readable(problem?.Title)) is { } why ? ": " + why : ".")
        };
    }

    /// <summary>The one complaint about someone's public key, for the message that names it; a
    /// problem document lists every validator that failed and the first is all that is needed.</summary>
    private static string? PublicKeyError(SpelunkProblemDocument? problem) =>
        problem?.Errors?.FirstOrDefault(
                field => field.Key.EndsWith("publicKey", StringComparison.OrdinalIgnoreCase))
            .Value?.FirstOrDefault();

    private static async Task<SpelunkProblemDocument?> ReadProblemAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // An empty body cannot be parsed, and an oversized one is abandoned. Either way the
            // result is null, and Describe falls back to its per-status wording. Note that the
            // body has already been fully buffered before its length is checked.
            if (body.Length is 0 or > MaxProblemBytes)
            {
                return null;
            }
            // JSON that parses to null gives null here as well, just like a body that is not JSON.
            return JsonSerializer.Deserialize(body, SpelunkTunnelJsonContext.Default.SpelunkProblemDocument);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<WebSocket> DialAsync(
        Uri url,
        IReadOnlyList<string> protocols,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            foreach (var protocol in protocols)
            {
                socket.Options.AddSubProtocol(protocol);
            }
            // This has to be set before connecting, or HttpStatusCode would not be available when
            // the handshake fails below.
            socket.Options.CollectHttpResponseDetails = true;
            await socket.ConnectAsync(url, cancellationToken).ConfigureAwait(false);
        }
        catch (WebSocketException exception)
        {
            // The status is read before Dispose is called, while the socket still holds the
            // handshake response.
            var status = socket.HttpStatusCode;
            socket.Dispose();
            var reason = status switch
            {
                HttpStatusCode.Unauthorized
                    => "Spelunk refused the tunnel ticket. Try connecting again.",
                HttpStatusCode.ServiceUnavailable
                    => Describe(status, null)!,
                _ => "The Spelunk tunnel could not be opened: " + exception.Message
            };
            throw new SpelunkTunnelException(reason, exception);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // When the server accepts the handshake but chooses no subprotocol, or a different one,
        // SubProtocol does not match. The connection is then aborted rather than closed
        // gracefully, since nothing has been agreed to speak on it.
        if (!string.Equals(socket.SubProtocol, SpelunkTunnelProtocol.SubProtocol, StringComparison.Ordinal))
        {
            socket.Abort();
            socket.Dispose();
            throw new SpelunkTunnelException(
                "Spelunk answered the tunnel in a protocol this app does not speak. Update CalraVo or Spelunk.");
        }

        return socket;
    }
}

internal sealed class SpelunkTicketRequestDocument
{
    public int? Port { get; set; }
    public SpelunkSignInRequestDocument? SignIn { get; set; }
}

internal sealed class SpelunkSignInRequestDocument
{
    public string? PublicKey { get; set; }
}
