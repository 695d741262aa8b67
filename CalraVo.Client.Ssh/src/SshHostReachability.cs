namespace CalraVo.Client.Ssh;

/// <summary>
/// Every probe ends in exactly one of these, and timing out is counted apart from being
/// unreachable.
/// </summary>
public enum SshReach
{
    Reachable,
    Unreachable,
    TimedOut,

    /// <summary>Something answered on the port, but not as an SSH server.</summary>
    NotSsh,
}

/// <summary>One probe: where it was pointed, what it found, and why.</summary>
public sealed record SshReachabilityReport(
    SshReach Reach,
    string Host,
    int Port,
    string Address,
    TimeSpan Elapsed,

    /// <summary>Already a sentence, and the one shown to the user.</summary>
    string Summary);
