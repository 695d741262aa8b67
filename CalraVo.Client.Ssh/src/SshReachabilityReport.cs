namespace CalraVo.Client.Ssh;

/// <summary>
/// What the cheap reachability check found.
/// </summary>
public enum SshReach
{
    /// <summary>
    /// The name did not turn into an address, so there is nothing to dial.
    /// </summary>
    Unresolved,

    /// <summary>
    /// The address exists, but no answer came back either way before the budget ran out.
    /// </summary>
    NoAnswer,

    /// <summary>
    /// The machine answered and turned the connection away at once, which is <c>sshd</c> not running or the wrong port, told apart from every other failure by having answered at all.
    /// </summary>
    Refused,

    /// <summary>
    /// Something accepted, so the network and the machine are both fine and only SSH itself can still let us down.
    /// </summary>
    Open,
}

/// <summary>
/// The outcome of a reachability check, with a hint worded for whoever clicked Connect.
/// </summary>
public sealed record SshReachabilityReport(
    SshReach Reach,
    string Host,
    int Port,
    string? ResolvedAddress,
    TimeSpan Elapsed,
    string Hint);
