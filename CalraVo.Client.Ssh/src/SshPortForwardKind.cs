namespace CalraVo.Client.Ssh;

/// <summary>
/// Which way a port forward points.
/// </summary>
public enum SshPortForwardKind
{
    /// <summary>
    /// From a port on this machine, to a target the server reaches - what <c>ssh -L</c> is.
    /// </summary>
    Local,

    /// <summary>
    /// From a port on the server, to a target this machine reaches - what <c>ssh -R</c> is.
    /// </summary>
    Remote,

    /// <summary>
    /// One listener on this machine that speaks SOCKS and opens a channel for whatever that
    /// proxy was asked for - <c>ssh -D</c>, which is what a browser's SOCKS setting points at.
    /// </summary>
    Dynamic,
}
