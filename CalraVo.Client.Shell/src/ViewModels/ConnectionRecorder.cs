using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// The terminal workspace's connection log: keeps what is open for the logs screen's live rows, and writes one
/// connection-log entry to the vault when a connection closes or never opened.
/// </summary>
internal sealed class ConnectionRecorder(VaultSession session, TimeProvider clock, string deviceName) : IConnectionLogSink
{
    private readonly Lock gate = new();
    private readonly Dictionary<uint, Open> open = [];
    private Task writes = Task.CompletedTask;

    /// <summary>The connections still open, for the logs screen.</summary>
    internal IReadOnlyList<LiveConnection> Live
    {
        get
        {
            lock (gate)
                return [.. open.Values.Select(entry => new LiveConnection(entry.Label ?? entry.Address, entry.Address, entry.StartedAt, deviceName))];
        }
    }

    /// <summary>Entries still being written, so a caller (or a test) can wait for the log to settle.</summary>
    internal Task Pending
    {
        get { lock (gate) return writes; }
    }

    public void Opened(uint sessionId, string address, DateTimeOffset startedAt)
    {
        lock (gate)
            open[sessionId] = new Open(address, startedAt) { Label = open.GetValueOrDefault(sessionId)?.Label };
    }

    /// <summary>Names the host a session opened for, once its id is known.</summary>
    internal void Describe(uint sessionId, string label, Guid? hostId)
    {
        lock (gate)
            if (open.TryGetValue(sessionId, out var entry))
                open[sessionId] = entry with { Label = label, HostId = hostId };
    }

    public void Closed(uint sessionId, DateTimeOffset endedAt)
    {
        Open? entry;
        lock (gate)
            open.Remove(sessionId, out entry);
        if (entry is not null)
            Write(entry.Label ?? entry.Address, entry.Address, entry.HostId, entry.StartedAt, endedAt - entry.StartedAt, ConnectionOutcome.Closed);
    }

    /// <summary>Records a connection that never opened: it failed, or its host key was refused.</summary>
    internal void Failed(string label, string address, Guid? hostId, ConnectionOutcome outcome) =>
        Write(label, address, hostId, clock.GetUtcNow(), TimeSpan.Zero, outcome);

    private void Write(string label, string address, Guid? hostId, DateTimeOffset startedAt, TimeSpan duration, ConnectionOutcome outcome)
    {
        var entry = new ConnectionLogSecret
        {
            HostLabel = label,
            Address = address,
            HostId = hostId,
            StartedAt = startedAt,
            Duration = duration,
            Outcome = outcome,
            DeviceName = deviceName,
            ActorUserId = session.Profile.UserId,
        };
        lock (gate)
            writes = WriteAfterAsync(writes, entry);
    }

    private async Task WriteAfterAsync(Task previous, ConnectionLogSecret entry)
    {
        await previous.ConfigureAwait(false);
        try
        {
            await session.ConnectionLog.CreateAsync(session.ActiveVaultId, entry, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A log entry that cannot be written (the session closed meanwhile) is dropped; nothing waits on it.
        }
    }

    private sealed record Open(string Address, DateTimeOffset StartedAt)
    {
        internal string? Label { get; init; }

        internal Guid? HostId { get; init; }
    }
}
