namespace CalraVo.Contracts;

/// <summary>
/// Why a relay session wound down. The server's best-effort answer
/// to the device's close request; the device marks its session „ended (reason)"
/// off it — except <see cref="ClientClosed"/>, which only the device already knew.
/// </summary>
public enum RelaySessionCloseReason
{
    /// <summary>Default when the field is absent — treat as an unclassified end.</summary>
    Unspecified = 0,

    /// <summary>The device closed the session itself (its tab/window ended the connection normally).</summary>
    ClientClosed = 1,

    /// <summary>The session's target connection closed from the target side.</summary>
    TargetClosed = 2,

    /// <summary>The session exceeded its idle window.</summary>
    IdleTimeout = 3,

    /// <summary>The session exceeded its absolute lifetime cap.</summary>
    DurationLimit = 4,

    /// <summary>The server is shutting down, or is reclaiming the device's orphaned runtime state (sweep + rekey detection).</summary>
    ServerShutdown = 5,

    /// <summary>The target connection could not be established (advisory).</summary>
    TargetUnreachable = 6,

    /// <summary>The session wound down on an error (advisory).</summary>
    Error = 7
}
