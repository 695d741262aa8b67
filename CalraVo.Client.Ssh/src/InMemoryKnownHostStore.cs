/*
 * Keeps pinned host-key fingerprints in a dictionary keyed by host, port and algorithm, so one
 * endpoint can hold one pin per algorithm. Every method takes the same lock, does its work
 * synchronously and returns an already completed ValueTask. TrustAsync adds or replaces a pin,
 * FindAsync looks one fingerprint up by its exact key, and FindForEndpointAsync and ForgetAsync
 * scan every pin for a host and port. The two exception types carry a presented key, plus the
 * pinned fingerprint in the mismatch case.
 */
using System.Globalization;

namespace CalraVo.Client.Ssh;

public static class KnownHostIdentity
{
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Host "Db1", port 22 and "ssh-ed25519" give "Db1:22/ssh-ed25519". Under Comparer this matches
    /// "db1:22/SSH-ED25519". The invariant culture keeps the port as plain digits.
    /// </summary>
    public static string For(string host, int port, string algorithm) =>
        string.Create(CultureInfo.InvariantCulture, $"{host}:{port}/{algorithm}");
}

public sealed class SshHostKeyUnknownException(HostKeyPresentation presentation)
    : Exception("The host key presented by the SSH server is not in the local known-hosts store.")
{
    public HostKeyPresentation Presentation { get; } = presentation;
}

public sealed class SshHostKeyMismatchException(
    HostKeyPresentation presentation,
    string pinnedFingerprint)
    : Exception("The host key presented by the SSH server does not match the pinned fingerprint.")
{
    public HostKeyPresentation Presentation { get; } = presentation;
    public string PinnedFingerprint { get; } = pinnedFingerprint;
}

public sealed class InMemoryKnownHostStore : IKnownHostStore
{
    /// <summary>
    /// Case-insensitive keys mean a host or algorithm that differs only in case reaches the same
    /// pin.
    /// </summary>
    private readonly Dictionary<string, HostKeyPresentation> pins = new(KnownHostIdentity.Comparer);
    private readonly Lock gate = new();

    public ValueTask<string?> FindAsync(
        string host,
        int port,
        string algorithm,
        CancellationToken cancellationToken)
    {
        using var scope = gate.EnterScope();
        string key = KnownHostIdentity.For(host, port, algorithm);
        // Gives null when nothing is pinned under that exact host, port and algorithm.
        return ValueTask.FromResult(pins.GetValueOrDefault(key)?.Fingerprint);
    }

    public ValueTask<IReadOnlyList<HostKeyPresentation>> FindForEndpointAsync(
        string host,
        int port,
        CancellationToken cancellationToken)
    {
        using var scope = gate.EnterScope();
        // ToArray copies the matches while the lock is held, so the caller gets a snapshot rather
        // than a live view of the dictionary. Hosts compare ignoring case, as the keys do.
        IReadOnlyList<HostKeyPresentation> pinned = pins.Values
            .Where(pin => KnownHostIdentity.Comparer.Equals(pin.Host, host) && pin.Port == port)
            .ToArray();
        return ValueTask.FromResult(pinned);
    }

    public ValueTask TrustAsync(
        HostKeyPresentation presentation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        using var scope = gate.EnterScope();
        // Assigning through the indexer overwrites any pin already held for the same host, port
        // and algorithm, so trusting a new key replaces the old one.
        pins[KnownHostIdentity.For(
            presentation.Host,
            presentation.Port,
            presentation.Algorithm)] = presentation;
        return ValueTask.CompletedTask;
    }

    public ValueTask<int> ForgetAsync(
        string host,
        int port,
        CancellationToken cancellationToken)
    {
        using var scope = gate.EnterScope();
        // Keys are copied into an array before anything is removed, because removing entries from
        // a dictionary while enumerating it throws. The count returned is the number removed,
        // which is 0 when none matched.
        string[] matching = pins
            .Where(pin => KnownHostIdentity.Comparer.Equals(pin.Value.Host, host)
                && pin.Value.Port == port)
            .Select(pin => pin.Key)
            .ToArray();
        foreach (string key in matching) pins.Remove(key);
        return ValueTask.FromResult(matching.Length);
    }
}
