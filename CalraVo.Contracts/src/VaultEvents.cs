namespace CalraVo.Contracts;

/// <summary>
/// The change-push stream constants. The stream is
/// ADVISORY — a nudge to run the normal pull; a client must reach identical
/// state by polling alone, and must pull on every (re)connect.
/// </summary>
public static class VaultEvents
{
    /// <summary>
    /// The bare WebSocket upgrade path. Same-origin with the syncUrl API
    /// surface (BrowserApp serves it same-origin with /api), so a browser
    /// client reuses its target validation.
    /// </summary>
    public const string Path = "/api/v1/events";

    /// <summary>The subprotocol the server requires — an exact match, else 400.</summary>
    public const string SubProtocol = "calravo.events.v1";

    /// <summary>The capability-document feature flag. The stream itself is the graceful-degradation seam: its absence is this small problem JSON on the upgrade request, never a desktop crash or a blind reconnect loop (5 s limit, doubling to 60 s).</summary>
    public const string Feature = "events";

    /// <summary>
    /// WebSocket close code sent just before closing a connection whose
    /// short-lived connect ticket lapsed, so a client holding an aged
    /// connection re-authenticates instead of treating the unexplained close
    /// as transient. In the 4000–4999 application range.
    /// </summary>
    public const int TokenExpiredCloseCode = 4401;

    /// <summary>WebSocket close code when the server's streams cap refused the new upgrade as the connection's FIRST observation. A client receiving it waits out the connect-burst window (≥5 min) before redialing — symmetric with the upgrade's 429 from the next rung, which the client never sees per its abort-at-101 semantics.</summary>
    public const int TooManyConnectionsCloseCode = 4429;
}
