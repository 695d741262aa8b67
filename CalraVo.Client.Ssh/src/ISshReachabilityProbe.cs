namespace CalraVo.Client.Ssh;

/// <summary>
/// Tells whether an address we were given is one we can reach, before spending the several seconds a full connection attempt costs.
/// </summary>
public interface ISshReachabilityProbe
{
    /// <summary>
    /// Asks the address and says what it turned out to be: nothing there, the door shut, or the door open with someone behind it.
    /// </summary>
    /// <param name="host">Hostname or IP address, as it was typed into a profile.</param>
    /// <param name="port">The TCP port <c>sshd</c> listens on.</param>
    /// <param name="cancellationToken">Cancels the budget early.</param>
    /// <returns>What we found possible and what we can say about it.</returns>
    ValueTask<SshReachabilityReport> ProbeAsync(string host, int port, CancellationToken cancellationToken);
}
