using System.Globalization;

namespace CalraVo.Client.Session;

/// <summary>Client side of the Spelunk tunnel.</summary>
public static class SpelunkTunnelProtocol
{
    /// <summary>WebSocket sub-protocol of the tunnel framing.</summary>
    public const string SubProtocol = "spelunk.tunnel.v1";

    /// <summary>Prefix of the sub-protocol entry that carries the tunnel ticket.</summary>
    public const string TicketProtocolPrefix = "ticket.";

    /// <summary>Close code sent when the target cannot be reached.</summary>
    public const int TargetUnreachableCloseCode = 4502;

    /// <summary>Close code sent when the agent has disconnected.</summary>
    public const int AgentDisconnectedCloseCode = 4503;

    /// <summary>
    /// The close codes above lie in the 4000–4999 range that WebSocket sets aside for applications.
    /// </summary>
    internal const string UnknownStreamKind = "Unknown stream kind";

    /// <summary>Invariant-culture route for requesting tunnel tickets for a server.</summary>
    internal static string TicketsPath(System.Guid serverId)
        => string.Create(CultureInfo.InvariantCulture, $"/api/servers/{serverId}/tunnel-tickets");
}
