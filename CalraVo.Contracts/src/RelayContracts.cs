using System;

namespace CalraVo.Contracts;

/// <summary>
/// WebSocketUrl is declared non-nullable, so even a disabled configuration must still carry a URL.
/// A ticket response carries its own WebSocketUrl, separate from this one.
/// </summary>
public sealed record RelayConfiguration(bool Enabled, Uri WebSocketUrl);

/// <summary>
/// Request for a relay ticket to a host, optionally for one of its port forwards.
/// </summary>
public sealed record RelayTicketRequest(Guid HostId, Guid? PortForwardId);

/// <summary>
/// The element sent to a caller in response to a successful ticket grant: the signed
/// <see cref="Ticket"/>, the WebSocket URL to hit, the WebSocket sub-protocol the server
/// expects, the session id and absolute expiry.
/// </summary>
public sealed record RelayTicketResponse(
    string Ticket,
    Uri WebSocketUrl,
    string SubProtocol,
    Guid SessionId,
    DateTimeOffset ExpiresAt);

/// <summary>One row of the audit log of relay sessions.</summary>
public sealed record RelaySessionSummary(
    Guid SessionId,
    Guid HostId,
    string TargetHost,
    int TargetPort,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    long BytesClientToTarget,
    long BytesTargetToClient,
    RelaySessionCloseReason CloseReason);
