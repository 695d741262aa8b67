using System.Text;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Terminal;

/// <summary>
/// The product terminal surface: one trusted browser renderer serving bundled
/// assets and routing frames over a loopback WebSocket, and one pump with
/// credits per connected session.
/// Per-session failures announce and release their slot without disturbing the
/// renderer, the page, or sibling sessions; the workspace tears down only when
/// the caller this page was opened for goes away.
/// </summary>
public sealed class TerminalWorkspace : IAsyncDisposable
{
    /// <summary>
    /// The one-byte payload on a SessionOpened frame that marks a replay to a freshly attached
    /// renderer rather than a first announcement.
    /// </summary>
    private static readonly byte[] ReplayMarker = [0x01];

    /// <summary>
    /// Shared by every operator close; the outcome carries no per-session detail, so one instance
    /// serves all.
    /// </summary>
    private static readonly TerminalSessionOutcome ClosedByThisClient =
        new(SshSessionEnd.ClosedLocally, "The session was closed.");

    private readonly TerminalDataPlane dataPlane;
    private readonly ISshConnectionFactory connections;
    private readonly TimeProvider clock;
    private readonly TerminalWorkspaceOptions options;
    private readonly Dictionary<uint, LiveSession> sessions = new();
    private readonly Lock sessionGate = new();
    private readonly CancellationTokenSource lifetime = new();
    private uint nextSessionId = 1;
    private Task? server;
    private int disposed;

    public TerminalWorkspace(
        ITerminalAssetProvider assets,
        ISshConnectionFactory connections,
        TimeProvider clock,
        TerminalWorkspaceOptions? options = null)
    {
        this.connections = connections;
        this.clock = clock;
        this.options = options ?? new TerminalWorkspaceOptions();
        dataPlane = new TerminalDataPlane(assets);
        dataPlane.FontSizeStepRequested += (_, e) => FontSizeStepRequested?.Invoke(this, e);
        dataPlane.SessionResized += (_, e) => SessionResized?.Invoke(this, e);
        dataPlane.ClipboardCopyRequested += (_, e) => ClipboardCopyRequested?.Invoke(this, e);
        dataPlane.ClipboardPasteRequested += (_, e) => ClipboardPasteRequested?.Invoke(this, e);
        // Discarded task: ReplayAfterAttachAsync swallows its own failures, so nothing unobserved
        // escapes the event handler.
        dataPlane.SocketAttached += (_, _) => _ = ReplayAfterAttachAsync();
    }

    /// <summary>
    /// Receives one fact per session open and close: the session's address and
    /// timing. No input, output, or secrets cross this seam. Set by the
    /// composition root before OpenSessionAsync.
    /// </summary>
    public IConnectionLogSink? ConnectionLog { get; set; }

    /// <summary>The loopback URL to hand the host control.</summary>
    public Uri PageUrl => dataPlane.PageUrl;

    /// <summary>Sessions currently open, for the UI's exit confirmation.</summary>
    public int LiveSessionCount
    {
        get
        {
            lock (sessionGate)
            {
                // Completed runs stay in the dictionary until AnnounceEndedAsync releases them, so
                // count only runs still going.
                return sessions.Values.Count(session => !session.Run.IsCompleted);
            }
        }
    }

    /// <summary>True while a session is connected and announced.</summary>
    public bool IsSessionLive(uint sessionId)
    {
        lock (sessionGate)
        {
            return sessions.TryGetValue(sessionId, out var session) && !session.Run.IsCompleted;
        }
    }

    /// <summary>
    /// How an open session is running — the cipher and host-key algorithm the
    /// security surface discloses — or null once it is gone.
    /// </summary>
    public SessionFacts? GetSessionFacts(uint sessionId)
    {
        lock (sessionGate)
        {
            return sessions.TryGetValue(sessionId, out var session) && !session.Run.IsCompleted
                ? new SessionFacts(session.Connection.Cipher, session.Connection.HostKey.Algorithm)
                : null;
        }
    }

    /// <summary>
    /// The session's most recent rendered output, for copying out before the
    /// session is gone. Null once the session is no longer live.
    /// </summary>
    public RecentOutput? GetRecentOutput(uint sessionId)
    {
        lock (sessionGate)
        {
            return sessions.TryGetValue(sessionId, out var session) && !session.Run.IsCompleted
                ? session.Pump.Recent.Snapshot()
                : null;
        }
    }

    /// <summary>A session pump's byte window, for ack accounting.</summary>
    internal CreditWindow CreditsFor(uint sessionId)
    {
        lock (sessionGate)
        {
            return sessions.TryGetValue(sessionId, out var session)
                ? session.Pump.Credits
                : null!;
        }
    }

    /// <summary>Raised once per session, with why it ended. It may be raised off
    /// the UI thread — hop to the UI thread before touching it.</summary>
    public event EventHandler<TerminalSessionEndedEventArgs>? SessionEnded;

    /// <summary>The page gave a session's grid a new size. It may be raised off the UI thread.</summary>
    public event EventHandler<TerminalSessionResizedEventArgs>? SessionResized;

    /// <summary>The renderer asked the UI to change its font size.</summary>
    public event EventHandler<TerminalFontSizeStepEventArgs>? FontSizeStepRequested;

    /// <summary>A Copy action carried some session's visible output to the UI.</summary>
    public event EventHandler<TerminalClipboardCopyEventArgs>? ClipboardCopyRequested;

    /// <summary>The renderer asked to paste the UI's clipboard.</summary>
    public event EventHandler<TerminalClipboardPasteEventArgs>? ClipboardPasteRequested;

    /// <summary>The renderer's socket reattached after an interruption and the
    /// surviving sessions were replayed.</summary>
    public event EventHandler? RendererReattached;

    public void Start()
    {
        // The data plane runs until lifetime is cancelled in DisposeAsync, which then awaits this
        // task.
        server = dataPlane.RunAsync(lifetime.Token);
    }

    /// <summary>Sends the host's font size in pixels to the renderer.</summary>
    public ValueTask SetFontSizeAsync(int pixels, CancellationToken cancellationToken)
    {
        return dataPlane.SendAsync(
            TerminalFrame.Create(
                (byte)TerminalServerOpcode.FontSize,
                0,
                TerminalFrame.CreateFontSizePayload(pixels)),
            cancellationToken);
    }

    /// <summary>Answer a clipboard paste with the UI's text; false when the session
    /// is gone.</summary>
    public async Task<bool> SendClipboardAsync(uint sessionId, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!IsSessionLive(sessionId))
        {
            return false;
        }

        await dataPlane.SendAsync(
            TerminalFrame.Create(
                (byte)TerminalServerOpcode.Clipboard,
                sessionId,
                Encoding.UTF8.GetBytes(text)),
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Resolves when the renderer has loaded and attached its WebSocket, within
    /// RendererTimeout. The bounded wait at the renderer's only door.
    /// </summary>
    public Task WaitForRendererAsync(CancellationToken cancellationToken)
    {
        // Throws TimeoutException if the renderer has not attached within RendererTimeout.
        return dataPlane.RendererAttached.WaitAsync(options.RendererTimeout, cancellationToken);
    }

    /// <summary>
    /// Opens one session announced through the same lifecycle as every other
    /// and returns its id. The connection stays entirely inside this object:
    /// callers see stable ids, output frames, and a SessionEnded event.
    /// </summary>
    public async Task<uint> OpenSessionAsync(
        SshConnectionRequest request,
        TerminalSize size,
        IProgress<SshConnectionPhase>? progress,
        CancellationToken cancellationToken)
    {
        // A failed connect leaves nothing to release; only after this line does the connection
        // need disposing on failure.
        var connection = await connections.ConnectAsync(request, progress, cancellationToken).ConfigureAwait(false);
        progress?.Report(SshConnectionPhase.OpeningShell);
        ISshShellSession shell;
        try
        {
            shell = await connection.OpenShellAsync(size, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The shell never opened, so the connection has no owner yet; release it here before
            // rethrowing.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        uint sessionId;
        TerminalSessionPump pump;
        Task run;
        lock (sessionGate)
        {
            // Ids start at 1 and are never reused while the workspace lives; the increment stays
            // under the lock so concurrent opens get distinct ids.
            sessionId = nextSessionId++;
            pump = new TerminalSessionPump(sessionId, shell, dataPlane, clock);
        }

        // Routing is registered before the run starts so the pump's first frames have somewhere to
        // go.
        dataPlane.Register(sessionId, pump);
        ConnectionLog?.Opened(sessionId, Describe(request), clock.GetUtcNow());
        // The run is stored in the registry only after it has started, so a run that ends at once
        // can finish before its entry exists.
        run = RunSessionAsync(sessionId, pump);
        lock (sessionGate)
        {
            sessions[sessionId] = new LiveSession(connection, pump, run);
        }

        // Fire-and-forget: this waits for the run, raises SessionEnded, then releases the
        // connection.
        _ = AnnounceEndedAsync(sessionId, pump, run);
        return sessionId;
    }

    /// <summary>Start a forward over one live session's connection. Activation
    /// failures come from the returned forward, like every other backend fact;
    /// a session that is already gone throws here instead.</summary>
    public Task<ISshPortForward> StartForwardAsync(
        uint sessionId,
        SshPortForwardSpec spec,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ISshConnection connection;
        lock (sessionGate)
        {
            // A completed run still in the registry counts as gone, matching IsSessionLive.
            if (!sessions.TryGetValue(sessionId, out var session) || session.Run.IsCompleted)
            {
                throw new InvalidOperationException("That terminal is no longer connected.");
            }

            connection = session.Connection;
        }

        return connection.StartForwardAsync(spec, cancellationToken);
    }

    /// <summary>
    /// Tells the renderer that focus moved to this session.
    /// Fire-and-forget: an unattached renderer drops it like any lost frame.
    /// </summary>
    public ValueTask ActivateSessionAsync(uint sessionId, CancellationToken cancellationToken)
    {
        return dataPlane.SendAsync(
            TerminalFrame.Create((byte)TerminalServerOpcode.SessionActivated, sessionId),
            cancellationToken);
    }

    /// <summary>
    /// Paste delivered into one session: the renderer types the text over that
    /// session's open shell, submitting a processed line when requested. False
    /// when the session is gone.
    /// </summary>
    public async Task<bool> PasteAsync(
        uint sessionId,
        string text,
        bool execute,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!IsSessionLive(sessionId))
        {
            return false;
        }

        var encoded = Encoding.UTF8.GetBytes(text);
        var payload = new byte[1 + encoded.Length];
        // Flag byte first, then the UTF-8 text, as the Paste opcode defines; the payload is one
        // byte longer than the text.
        payload[0] = execute ? (byte)1 : (byte)0;
        encoded.CopyTo(payload, 1);

        await dataPlane.SendAsync(
            TerminalFrame.Create((byte)TerminalServerOpcode.Paste, sessionId, payload),
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// One user keystroke from the attached renderer, delivered into a session's
    /// own shell. A session already gone drops the keystroke like any lost frame.
    /// </summary>
    public ValueTask SendInputAsync(uint sessionId, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        TerminalSessionPump? pump;
        lock (sessionGate)
        {
            pump = sessions.TryGetValue(sessionId, out var session) && !session.Run.IsCompleted
                ? session.Pump
                : null;
        }

        return pump is null ? ValueTask.CompletedTask : pump.WriteInputAsync(data, cancellationToken);
    }

    /// <summary>
    /// Local close by the operator: removes the session from registry and
    /// routing first, so late callbacks and frames cannot resurrect it, then
    /// releases it and announces it closed.
    /// </summary>
    public async Task CloseSessionAsync(uint sessionId)
    {
        LiveSession session;
        lock (sessionGate)
        {
            // Removing the entry first makes AnnounceEndedAsync find nothing and stay silent, so
            // only this method announces the close.
            if (!sessions.Remove(sessionId, out session!))
            {
                return;
            }
        }

        dataPlane.Unregister(sessionId);
        // Sent with no cancellation so the renderer always learns of the removal, even during
        // disposal.
        await dataPlane.SendAsync(
            TerminalFrame.Create((byte)TerminalServerOpcode.SessionRemoved, sessionId),
            CancellationToken.None).ConfigureAwait(false);

        try
        {
            await session.Pump.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The connection is released even when disposing the pump throws.
            await session.Connection.DisposeAsync().ConfigureAwait(false);
        }

        try
        {
            // The run's own failure no longer matters after a local close; the outcome announced
            // is always ClosedByThisClient.
            await session.Run.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        // During DisposeAsync, closes are not announced to handlers.
        if (Volatile.Read(ref disposed) == 0)
        {
            SessionEnded?.Invoke(this, new TerminalSessionEndedEventArgs(sessionId, ClosedByThisClient));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        uint[] ids;
        lock (sessionGate)
        {
            // Ids are copied because CloseSessionAsync removes entries from the dictionary during
            // the loop.
            ids = [.. sessions.Keys];
        }

        // Any still-open sessions are torn down without announcing,
        // returning the workspace to its pre-session shape.
        foreach (var id in ids)
        {
            await CloseSessionAsync(id).ConfigureAwait(false);
        }

        // Sessions close before cancellation, so their runs end through local close rather than
        // the lifetime token.
        await lifetime.CancelAsync().ConfigureAwait(false);
        await dataPlane.DisposeAsync().ConfigureAwait(false);
        if (server is not null)
        {
            try
            {
                await server.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        lifetime.Dispose();
    }

    /// <summary>
    /// A fresh renderer attached: reset each surviving pump's credits (the new
    /// page has seen nothing yet) and replay each session to it, then raise
    /// RendererReattached so the host side can re-apply what it holds.
    /// </summary>
    private async Task ReplayAfterAttachAsync()
    {
        KeyValuePair<uint, LiveSession>[] surviving;
        lock (sessionGate)
        {
            surviving = [.. sessions.Where(entry => !entry.Value.Run.IsCompleted)];
        }

        try
        {
            foreach (var (id, session) in surviving)
            {
                // The new page has acknowledged nothing, so leftover credit counts would stall or
                // overrun its output.
                session.Pump.Credits.Reset();
                await dataPlane.SendAsync(
                    TerminalFrame.Create((byte)TerminalServerOpcode.SessionOpened, id, ReplayMarker),
                    CancellationToken.None).ConfigureAwait(false);
            }

            RendererReattached?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    private async Task RunSessionAsync(uint sessionId, TerminalSessionPump pump)
    {
        try
        {
            await pump.RunAsync(lifetime.Token).ConfigureAwait(false);
        }
        finally
        {
            // Failure order: unregister first, so no later frame reaches it,
            // then announce (by the caller) and release resources.
            dataPlane.Unregister(sessionId);
            // Logged for every run, whether it ended on its own or through a local close.
            ConnectionLog?.Closed(sessionId, clock.GetUtcNow());
        }
    }

    private async Task ReleaseAsync(uint sessionId)
    {
        LiveSession session;
        lock (sessionGate)
        {
            // The session may already have been removed by CloseSessionAsync, which then owns the
            // release. Removing it here keeps a later close from announcing it a second time.
            if (!sessions.Remove(sessionId, out session!))
            {
                return;
            }
        }

        try
        {
            try
            {
                await session.Pump.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                await session.Connection.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    private async Task AnnounceEndedAsync(uint sessionId, TerminalSessionPump pump, Task run)
    {
        try
        {
            await run.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        bool live;
        lock (sessionGate)
        {
            // A missing entry means CloseSessionAsync took over, so this run is not announced
            // twice.
            live = sessions.ContainsKey(sessionId);
        }

        if (!live)
        {
            return;
        }

        try
        {
            // Release follows in finally, so a handler that throws still frees the connection.
            SessionEnded?.Invoke(this, new TerminalSessionEndedEventArgs(sessionId, pump.Outcome));
        }
        finally
        {
            await ReleaseAsync(sessionId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The stable, non-secret description of a connection the connection log
    /// stores; a sink implementation may persist or export it verbatim.
    /// </summary>
    private static string Describe(SshConnectionRequest request)
    {
        // Invariant culture keeps the port digits the same whatever the UI culture, for example
        // "ann@host:22".
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{request.Username}@{request.Host}:{request.Port}");
    }

    private sealed record LiveSession(
        ISshConnection Connection,
        TerminalSessionPump Pump,
        Task Run);
}

/// <summary>Records session lifecycle facts.</summary>
public interface IConnectionLogSink
{
    void Opened(uint sessionId, string address, DateTimeOffset startedAt);

    void Closed(uint sessionId, DateTimeOffset endedAt);
}
