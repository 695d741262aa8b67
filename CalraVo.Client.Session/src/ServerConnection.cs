using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Client.Ssh;
using CalraVo.Client.Sync;
using CalraVo.Contracts;

namespace CalraVo.Client.Session;

/// <summary>Placeholder until the token set has been exchanged; only discovery, which is anonymous, uses it.</summary>
internal sealed class UnavailableAccessTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// Stateless, so one shared instance serves every discovery client.
    /// </summary>
    internal static UnavailableAccessTokenProvider Instance { get; } = new();

    public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException(
            "An authenticated call was attempted before sign-in. " +
            "Only /meta and the discovery document are reachable at this point.");
}

/// <summary>
/// Hands out a valid access token for the whole lifetime of the connection, refreshing it when it is about to lapse.
///
/// Refreshing once, up front, would mean a long-running client — a terminal that has been open for an hour — silently
/// starts failing when its access token expires. Refreshing on every call would hammer the identity server. The useful
/// behaviour is in between: refresh on demand, one refresh at a time, against the refresh token that is already held.
/// </summary>
internal sealed class RefreshingAccessTokenProvider(
    OidcClient oidc,
    TokenSet initial,
    TimeProvider clock) : IAccessTokenProvider, IDisposable
{
    /// <summary>
    /// Shared by on-demand and forced refreshes, so at most one exchange of the held refresh token
    /// is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(initialCount: 1, maxCount: 1);

    private TokenSet tokens = initial;
    /// <summary>
    /// MinValue means no refresh has happened yet, so the first RefreshNowAsync always exchanges,
    /// whatever its window; the tokens this provider started with do not count.
    /// </summary>
    private DateTimeOffset lastRefreshedAt = DateTimeOffset.MinValue;

    /// <summary>The refresh token currently held, so a passwordless "sign in on this device" can store it.</summary>
    /// <remarks>
    /// Re-read at the moment of asking, not captured: the refresh token may rotate on each refresh, so whatever was handed
    /// over at sign-in can already be stale by the time anyone might use it.
    /// </remarks>
    internal string? RefreshToken => Volatile.Read(ref tokens).RefreshToken;

    public async ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate. The token set is only replaced under the gate, and the
        // volatile read sees the latest whole set.
        var current = Volatile.Read(ref tokens);
        if (!current.NeedsRefresh(clock))
        {
            return current.AccessToken;
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited on the gate.
            current = Volatile.Read(ref tokens);
            if (!current.NeedsRefresh(clock))
            {
                return current.AccessToken;
            }

            // With no refresh token, an expiring access token cannot be renewed. This throws
            // InvalidOperationException, where RefreshNowAsync throws OidcException.
            if (current.RefreshToken is null)
            {
                throw new InvalidOperationException(
                    "The access token has expired and no refresh token was granted. Sign in again.");
            }

            var issued = await oidc.RefreshAsync(current.RefreshToken, cancellationToken).ConfigureAwait(false);
            // If RefreshAsync throws, neither the token set nor the timestamp changes, so the next
            // call retries with the same refresh token.
            Volatile.Write(ref tokens, issued);
            lastRefreshedAt = clock.GetUtcNow();
            return issued.AccessToken;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Exchanges the refresh token now, and only if the access token has not been refreshed in the last
    /// <paramref name="within"/> — which is what it is for: checking that the session the client is holding is still the
    /// account's, not refreshing something a recent call has already rotated.
    /// </summary>
    /// <exception cref="OidcException"><c>invalid_grant</c> — the server has revoked this session.</exception>
    internal async Task RefreshNowAsync(TimeSpan within, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = clock.GetUtcNow();
            // With the one-minute window ServerConnection passes, a refresh 30 seconds ago returns
            // here without a request, and one 90 seconds ago exchanges again. Refreshes made by
            // GetAccessTokenAsync count too.
            if (now - lastRefreshedAt < within)
            {
                return;
            }

            var current = Volatile.Read(ref tokens);
            if (current.RefreshToken is null)
            {
                throw new OidcException(
                    "This sign-in has no refresh token, so it cannot be checked. Sign in again.",
                    "invalid_grant");
            }

            var issued = await oidc.RefreshAsync(current.RefreshToken, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref tokens, issued);
            lastRefreshedAt = now;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Calls that reach the gate after this throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => gate.Dispose();
}

/// <summary>
/// Used when a connection is resumed rather than signed in: a refresh never needs a browser, and a resumed connection
/// must not open one.
/// </summary>
internal sealed class NoBrowserLauncher : IBrowserLauncher
{
    internal static NoBrowserLauncher Instance { get; } = new();

    /// <summary>
    /// Throwing makes any attempt to sign in interactively on a resumed connection fail loudly
    /// instead of showing a browser.
    /// </summary>
    public Task OpenAsync(Uri url, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(
            "This connection was resumed from a remembered sign-in and must not open a browser. " +
            "Signing in interactively is something the user asks for.");
}

/// <summary>
/// The server-facing connectivity a session needs, and nothing else.
/// </summary>
public interface IVaultServer : IDisposable
{
    Uri ServerUrl { get; }

    IAccountApi Account { get; }

    ISyncApi Sync { get; }

    ITeamApi Teams { get; }

    IDirectoryApi Directory { get; }

    IVaultGrantApi Grants { get; }

    IVaultEventStream Events { get; }

    IServerRelay Relay { get; }

    /// <summary>What binds a key into a vault, for whichever session workflow needs the server's half of it.</summary>
    IKeyBindingAuthorizer KeyBinding { get; }

    /// <summary>Tunes how the engine cuts each sync push.</summary>
    SyncOptions SyncOptions { get; }

    /// <summary>The refresh token currently held — <c>null</c> for a session whose grant issued none.</summary>
    string? RefreshToken { get; }

    /// <summary>Checks that this connection's sign-in is still one the server recognises; by default there is nothing to check.</summary>
    /// <exception cref="OidcException">The sign-in could not be confirmed.</exception>
    Task VerifySignInAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Every server-facing capability a signed-in session holds, bundled.
/// </summary>
/// <remarks>
/// Owns its HTTP client; disposing the connection releases it together with the token source and the event stream.
/// </remarks>
public sealed class ServerConnection : IVaultServer, IDisposable
{
    private readonly HttpClient http;
    private readonly RefreshingAccessTokenProvider tokens;
    private bool disposed;

    private ServerConnection(
        Uri serverUrl,
        HttpClient http,
        CalraVoConfiguration configuration,
        MetaResponse meta,
        OidcClient oidc,
        RefreshingAccessTokenProvider tokens,
        CalraVoApiClient api,
        TimeProvider clock)
    {
        ServerUrl = serverUrl;
        this.http = http;
        Configuration = configuration;
        Meta = meta;
        Oidc = oidc;
        this.tokens = tokens;
        // Both feature checks below compare ordinally, so an advertised name must match its case
        // exactly.
        Api = api;
        // The stream needs the token source, so it is built once that exists. A server that does not advertise the stream
        // gets the idle one.
        Events = meta.Features.Contains(VaultEvents.Feature, StringComparer.Ordinal)
            ? new VaultEventStream(serverUrl, tokens, clock)
            : IdleVaultEventStream.Instance;

        // A server that does not advertise the relay gets one that refuses with a reason.
        Relay = meta.Features.Contains("relay", StringComparer.Ordinal)
            ? new ServerRelay(api)
            : UnavailableServerRelay.Instance;
    }

    /// <summary>The address this connection reaches its server at, as supplied.</summary>
    public Uri ServerUrl { get; }

    public CalraVoConfiguration Configuration { get; }

    public MetaResponse Meta { get; }

    public OidcClient Oidc { get; }

    /// <summary>
    /// The server client, exposed concretely because every sub-interface (<see cref="ISyncApi"/>,
    /// <see cref="ITeamApi"/>, <see cref="IRelayApi"/>) is implemented on it — there is no narrower implementer to hand out.
    /// </summary>
    public CalraVoApiClient Api { get; }

    public IAccountApi Account => Api;

    public Task VerifySignInAsync(CancellationToken cancellationToken) =>
        tokens.RefreshNowAsync(TimeSpan.FromMinutes(1), cancellationToken);

    public ISyncApi Sync => Api;

    public ITeamApi Teams => Api;

    public IDirectoryApi Directory => Api;

    public IVaultGrantApi Grants => Api;

    public IVaultEventStream Events { get; }

    public IServerRelay Relay { get; }

    /// <summary>The connection's OpenID client is its key-binding seam.</summary>
    public IKeyBindingAuthorizer KeyBinding => Oidc;

    /// <summary>
    /// Built anew on each read. For example, an advertised 0 becomes 1, 2000 becomes 500, and 200
    /// stays 200.
    /// </summary>
    public SyncOptions SyncOptions => new()
    {
        // What the server advertises per push, kept between 1 and 500.
        MaxOperationsPerPush = Math.Clamp(Meta.MaxOperationsPerPush, 1, 500),
    };

    public string? RefreshToken => tokens.RefreshToken;

    /// <summary>Signs in to a server and supplies everything the server needs that no settings store holds.</summary>
    /// <param name="browser">How this process opens the system browser.</param>
    /// <param name="configureOidc">
    /// A chance to adjust the discovered OpenID options before they are used. It returns the options to use.
    /// </param>
    public static async Task<ServerConnection> SignInAsync(
        Uri serverUrl,
        IBrowserLauncher browser,
        TimeProvider clock,
        CancellationToken cancellationToken,
        Func<OidcClientOptions, OidcClientOptions>? configureOidc = null)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(clock);

        // Until the connection is returned, this method owns the client and disposes it on any
        // failure, cancellation included. After that, the connection owns it.
        var transport = new HttpClient { BaseAddress = serverUrl };
        try
        {
            // Its token provider throws, so only anonymous endpoints can be called through this
            // client.
            var discovery = new CalraVoApiClient(transport, UnavailableAccessTokenProvider.Instance);

            var configuration = await discovery.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            var meta = await discovery.GetMetaAsync(cancellationToken).ConfigureAwait(false);

            var options = BuildOidcOptions(configuration);
            // When configureOidc is given, only what it returns is used; the discovered options
            // are not merged back.
            var oidc = new OidcClient(transport, browser, clock, configureOidc is null ? options : configureOidc(options));

            // Discovery, sign-in, token refreshes and the API client all share this one
            // HttpClient.
            var tokens = await oidc.SignInAsync(cancellationToken).ConfigureAwait(false);
            var tokenSource = new RefreshingAccessTokenProvider(oidc, tokens, clock);

            return new ServerConnection(
                serverUrl,
                transport,
                configuration,
                meta,
                oidc,
                tokenSource,
                new CalraVoApiClient(transport, tokenSource),
                clock);
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resumes a server signed in on an earlier run, from the refresh token that run persisted — the counterpart of
    /// <see cref="SignInAsync"/> that never opens a browser.
    /// </summary>
    public static async Task<ServerConnection> ResumeAsync(
        Uri serverUrl,
        string refreshToken,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        // Empty or whitespace tokens are rejected before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        ArgumentNullException.ThrowIfNull(clock);

        var transport = new HttpClient { BaseAddress = serverUrl };
        try
        {
            var discovery = new CalraVoApiClient(transport, UnavailableAccessTokenProvider.Instance);

            var configuration = await discovery.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            var meta = await discovery.GetMetaAsync(cancellationToken).ConfigureAwait(false);

            // Options come only from discovery here; a resumed connection has no configureOidc
            // hook.
            var oidc = new OidcClient(
                transport,
                NoBrowserLauncher.Instance,
                clock,
                BuildOidcOptions(configuration));

            // First use of the stored token — which is what tells the caller whether the server still recognises this sign-in.
            var tokens = await oidc.RefreshAsync(refreshToken, cancellationToken).ConfigureAwait(false);
            var tokenSource = new RefreshingAccessTokenProvider(oidc, tokens, clock);

            return new ServerConnection(
                serverUrl,
                transport,
                configuration,
                meta,
                oidc,
                tokenSource,
                new CalraVoApiClient(transport, tokenSource),
                clock);
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // A second Dispose returns at once, so nothing underneath is disposed twice.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Closes the stream's socket if open.
        Events.Dispose();

        // Order matters: the event stream draws on the token source, so it goes first. The
        // HttpClient that the API and OpenID clients use goes last.
        tokens.Dispose();
        http.Dispose();
    }

    /// <summary>
    /// Metadata over plain HTTP is allowed only when the authority is a loopback address.
    /// </summary>
    private static OidcClientOptions BuildOidcOptions(CalraVoConfiguration configuration) => new()
        {
            Authority = configuration.Oidc.Authority,
            ClientId = configuration.Oidc.ClientId,
            Scopes = configuration.Oidc.Scopes,
            RequireHttpsMetadata = !configuration.Oidc.Authority.IsLoopback,
        };
}

/// <summary>
/// An authenticated relay session. Owns the WebSocket bridge that carries it; dispose it to release both.
/// </summary>
public sealed class RelayRoute : IConnectionRoute
{
    private readonly RelayBridge bridge;

    internal RelayRoute(RelayBridge bridge) => this.bridge = bridge;

    /// <summary>The relay, as SSH would reach it directly: the client stack dials this the way it dials a target host.</summary>
    public SshLoopbackProxy Proxy => bridge.Proxy;

    /// <summary>
    /// Why the relay has gone down, in words worth showing, or <c>null</c> while it is up or when the close code has no
    /// description.
    /// </summary>
    public string? Failure
    {
        get
        {
            if (bridge.CloseStatus is not { } status)
            {
                return null;
            }

            // The 4xxx codes fall in the WebSocket range left to applications; 1001 is the
            // standard going-away code. The enum holds any close code, so the cast recovers each
            // one.
            return Describe((int)status);
        }
    }

    /// <summary>Closes the relay and the bridge that carries it.</summary>
    public ValueTask DisposeAsync() => bridge.DisposeAsync();

    /// <summary>
    /// What each relay close code means to a user.
    /// </summary>
    private static string? Describe(int code) => code switch
    {
        4502 =>
            "The server relay could not reach this host. The server dials it on your behalf, so the address has to be "
            + "one the server can reach — check it from the server's side.",
        4429 =>
            "The server relay has as many sessions open as it allows. Close one and try again.",
        (int)WebSocketCloseStatus.EndpointUnavailable =>
            "The server relay is restarting. Try again in a moment.",
        4408 =>
            "The server relay closed the connection for being idle.",
        4409 =>
            "The server relay closed the connection: it reached the longest session the server allows.",
        4403 =>
            "The server relay closed the connection: you no longer have access to this host's vault.",
        _ => null,
    };
}

/// <summary>The relay could not be reached or used; <see cref="Exception.Message" /> is shown to a person.</summary>
public sealed class ServerRelayException : Exception
{
    public ServerRelayException(string message) : base(message) { }

    public ServerRelayException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// The relay of a server that offers none.
/// </summary>
/// <remarks>
/// What a host gets when it is set to connect through the relay and the server does not offer one: it fails with a reason
/// a person can act on, rather than an unreachable dial the person could not explain.
/// </remarks>
public sealed class UnavailableServerRelay : IServerRelay
{
    private UnavailableServerRelay() { }

    public static UnavailableServerRelay Instance { get; } = new();

    public bool IsOffered => false;

    /// <summary>
    /// This returns a faulted task rather than throwing, so the failure appears where the caller
    /// awaits, like any other failed open.
    /// </summary>
    public Task<RelayRoute> OpenAsync(Guid hostId, CancellationToken cancellationToken) =>
        Task.FromException<RelayRoute>(new ServerRelayException(ServerRelay.NotOffered));
}

/// <summary>
/// The server's relay: a route to a host the client cannot reach directly, carried over one WebSocket the client opens.
/// </summary>
/// <remarks>
/// A refused ticket surfaces as a failed upgrade, and only the handshake's status tells it apart from an unreachable
/// relay, so <see cref="ClientWebSocketOptions.CollectHttpResponseDetails"/> is enabled for the dial.
/// </remarks>
public sealed class ServerRelay : IServerRelay
{
    internal const string NotOffered =
        "This host is set to connect through the server relay, and this server does not offer one. "
        + "Untick “Connect through the server relay” in the host's settings to dial it directly.";

    /// <summary>
    /// This is offered on every dial and required back from the server; any other answer is
    /// refused.
    /// </summary>
    private const string Protocol = "calravo.relay.v1";

    private readonly IRelayApi api;
    private readonly Func<Uri, IReadOnlyList<string>, CancellationToken, Task<WebSocket>> connect;

    /// <summary>
    /// This constructor dials with ClientWebSocket; the internal one takes any dialer of the same
    /// shape.
    /// </summary>
    public ServerRelay(IRelayApi api) : this(api, DialAsync)
    {
    }

    internal ServerRelay(
        IRelayApi api,
        Func<Uri, IReadOnlyList<string>, CancellationToken, Task<WebSocket>> connect)
    {
        this.api = api;
        this.connect = connect;
    }

    public bool IsOffered => true;

    public async Task<RelayRoute> OpenAsync(Guid hostId, CancellationToken cancellationToken)
    {
        RelayTicketResponse ticket;
        try
        {
            // Server and network failures become ServerRelayException with a message meant for a
            // person. Anything else, cancellation included, passes through.
            ticket = await api.IssueRelayTicketAsync(hostId, cancellationToken).ConfigureAwait(false);
        }
        catch (CalraVoApiException exception)
        {
            throw new ServerRelayException(Describe(exception), exception);
        }
        catch (HttpRequestException exception)
        {
            throw new ServerRelayException("The server could not be reached to open the relay: " + exception.Message, exception);
        }

        // The ticket travels as a second offered subprotocol, prefixed "ticket.". DialAsync then
        // insists that the server picks Protocol, not the ticket entry.
        var socket = await connect(
                            ticket.WebSocketUrl,
                            [Protocol, "ticket." + ticket.Ticket],
                            cancellationToken)
                        .ConfigureAwait(false);

        // The socket is handed to the bridge, and disposing the route releases both.
        return new RelayRoute(RelayBridge.Start(socket));
    }

    /// <summary>
    /// Codes match exactly; an unrecognised code still shows the server's own message.
    /// </summary>
    private static string Describe(CalraVoApiException exception) => exception.Code switch
    {
        "relay-unavailable" => NotOffered,
        ProblemCodes.RelayTargetRejected =>
            "The server refused to relay to this host. Check that the change turning the relay on has synchronised, and "
            + "that the address is one the server is allowed to reach; the server's log records which.",
        ProblemCodes.RelayLimitReached =>
            "You have as many relay sessions open as the server allows. Close one and try again.",
        _ => "The server would not open the relay: " + exception.Message,
    };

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

            // This must be set before ConnectAsync. Without it the handshake status is not
            // captured, and a refused ticket looks the same as an unreachable relay.
            socket.Options.CollectHttpResponseDetails = true;
            await socket.ConnectAsync(url, cancellationToken).ConfigureAwait(false);
        }
        catch (WebSocketException exception)
        {
            // Read before Dispose. Only a 401 is reported as a refused ticket; any other status,
            // or none, reads as unreachable.
            var status = socket.HttpStatusCode;
            socket.Dispose();
            throw new ServerRelayException(
                status == HttpStatusCode.Unauthorized
                    ? "The server relay refused its ticket. Try connecting again."
                    : "The server relay could not be reached: " + exception.Message,
                exception);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // A server that accepts without choosing a subprotocol leaves this null, and is refused
        // too.
        if (!string.Equals(socket.SubProtocol, Protocol, StringComparison.Ordinal))
        {
            // Abort drops the connection without a close handshake before it is disposed.
            socket.Abort();
            socket.Dispose();
            throw new ServerRelayException(
                "The server relay answered in a protocol this app does not speak. Update the app or the server.");
        }

        return socket;
    }
}
