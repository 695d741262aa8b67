using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CalraVo.Client.Ssh;

/// <summary>
/// Finds out whether the host named in a profile can be reached at all, before a full SSH connection is attempted.
/// </summary>
/// <remarks>
/// <para>
/// The name is resolved first, then a plain TCP connection is tried on the port. A connection that is
/// refused at once is told apart from one that gets no answer before the budget runs out, because the
/// two point at different causes. The elapsed time is kept for the report and for the message.
/// </para>
/// </remarks>
public sealed class SshReachabilityProbe : ISshReachabilityProbe
{
    /// <summary>
    /// How long resolving and connecting may take together before the host counts as not answering.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(6);

    private readonly TimeSpan _budget;

    /// <summary>
    /// Creates a probe with the standard budget.
    /// </summary>
    public SshReachabilityProbe()
        : this(Budget)
    {
    }

    /// <summary>
    /// Creates a probe with a different budget than the standard one.
    /// </summary>
    public SshReachabilityProbe(TimeSpan budget)
    {
        // CancelAfter throws on a negative budget other than an infinite one, so such a value only
        // surfaces on the first probe.
        _budget = budget;
    }

    /// <summary>
    /// Asks whether we can reach the address, tells how long that took, and words the answer.
    /// </summary>
    /// <param name="host">Hostname or IP address, as it was typed into a profile.</param>
    /// <param name="port">The TCP port <c>sshd</c> listens on.</param>
    /// <param name="cancellationToken">Cancels the budget early.</param>
    /// <returns>What we found possible and what we can say about it.</returns>
    public async ValueTask<SshReachabilityReport> ProbeAsync(
        string host,
        int port,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        // Started before resolving, so the elapsed time includes the DNS lookup.
        var clock = Stopwatch.StartNew();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The one budget covers resolving and connecting together, and the linked source also ends
        // early on the caller's token. Either cancellation is reported as Unresolved or NoAnswer,
        // not thrown.
        deadline.CancelAfter(_budget);

        var address = await ResolveAsync(host, deadline.Token).ConfigureAwait(false);
        if (address is null)
        {
            return Report(SshReach.Unresolved, host, port, null, clock.Elapsed);
        }

        var reach = await ConnectAsync(address, port, deadline.Token).ConfigureAwait(false);
        return Report(reach, host, port, address.ToString(), clock.Elapsed);
    }

    private static async ValueTask<IPAddress?> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        // an address typed into a profile resolves to whatever it is, instantly and on every machine
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal;
        }

        try
        {
            // this overload takes no address-family hint; the socket below is created for whichever family comes back
            var addresses =
                await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            // Only the first address is ever tried, and an empty answer counts as unresolved.
            return addresses.Length == 0 ? null : addresses[0];
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return null;
        }
    }

    private static async ValueTask<SshReach> ConnectAsync(
        IPAddress address,
        int port,
        CancellationToken cancellationToken)
    {
        // The socket takes the family of the resolved address, so an IPv6 answer gets an IPv6
        // socket.
        using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, port), cancellationToken).ConfigureAwait(false);
            return SshReach.Open;
        }
        catch (SocketException refused) when (refused.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return SshReach.Refused;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return SshReach.NoAnswer;
        }
    }

    private static SshReachabilityReport Report(
        SshReach reach,
        string host,
        int port,
        string? address,
        TimeSpan elapsed)
    {
        return new SshReachabilityReport(reach, host, port, address, elapsed,
            Describe(reach, host, port, address, elapsed));
    }

    private static string Describe(SshReach reach, string host, int port, string? address, TimeSpan elapsed)
    {
        // At most one decimal, in the user's culture: 2.34s gives "2.3" or "2,3", and exactly 6s
        // gives "6".
        var seconds = elapsed.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        var target = address is null || string.Equals(address, host, StringComparison.OrdinalIgnoreCase)
            ? host
            : $"{host} ({address})";

        // Open has no arm of its own and lands on the discard case.
        return reach switch
        {
            SshReach.Unresolved =>
                $"The name {host} does not resolve on this machine, so nothing was ever dialled. "
                + "Check the spelling, or whether the VPN or DNS server this name depends on is up.",

            SshReach.Refused =>
                $"{target} is reachable and refused port {port} immediately: the machine is up and nothing is "
                + "listening there. Either sshd is not running, or this is the wrong port.",

            SshReach.NoAnswer =>
                $"{target} sent nothing back on port {port} within {seconds}s. A machine that was up and had "
                + "nothing listening would have refused at once, so this is a firewall dropping the packets, "
                + "a machine that is off, or the wrong address.",

            _ =>
                $"Port {port} on {target} accepts connections, so the network and the machine are fine and "
                + "something is listening. The SSH handshake is what did not finish: an sshd that is overloaded "
                + "or wedged, a middlebox holding the connection open, or a service on this port that is not SSH.",
        };
    }
}
