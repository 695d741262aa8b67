using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Session;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// One CalraVo per data directory.
///
/// A second launch is not a second app: it asks the running one to come
/// forward (a desktop expects a window to come up) and then exits.
///
/// The lock lives in the data directory, which is per-channel, so the stable
/// and nightly clients are both launchable and neither answers for the other.
/// </summary>
internal static class SingleInstance
{
    /// <summary>The message that asks the running instance to come forward.</summary>
    private const string ComeForward = "calravo.come-forward";

    /// <summary>The message that asks the running instance for a tab to a host.</summary>
    private const string OpenLinkPrefix = "calravo.open-link ";

    /// <summary>
    /// One line is one message. Anything past this is not a message; reading
    /// it into memory is all it would do.
    /// </summary>
    private const int MaxMessageLength = 4160;

    /// <summary>
    /// The running instance may be busy, so the doorbell waits. Patience is
    /// bounded: past it, give up rather than hang, because a client that hangs
    /// on its second launch helps nobody.
    /// </summary>
    private static readonly TimeSpan DefaultPatience = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How long the doorbell waits for an answer.
    /// </summary>
    private const int AnswerTimeoutMilliseconds = 500;

    /// <summary>
    /// Claims this data directory. Returns <c>null</c> when the running
    /// instance answers the doorbell — tell it to come forward, and exit.
    /// </summary>
    internal static IDisposable? Claim(ClientPaths paths, TimeSpan? patience = null, SpelunkLink? link = null)
    {
        ArgumentNullException.ThrowIfNull(paths);

        try
        {
            paths.EnsureCreated();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the directory cannot be created, the launch still goes ahead unguarded instead of
            // failing.
            return NoClaim.Instance;
        }

        // The number of retries that fit into the patience. For example, 3 s / 100 ms = 30. A zero
        // or negative patience gives no retries after the first ring.
        var attempts = (int)Math.Ceiling((patience ?? DefaultPatience).TotalMilliseconds / RetryDelay.TotalMilliseconds);

        while (true)
        {
            // Takes the lock first and rings only if that fails, so the first launch never waits
            // for an answer that cannot come.
            var claim = TryTake(paths.InstanceLockFile);
            if (claim is not null)
            {
                return claim;
            }

            // The holder may still be starting up with no pipe yet, so a silent doorbell is
            // retried until the attempts run out.
            if (AskTheRunningOneToComeForward(paths, link))
            {
                return null;
            }

            // Post-decrement: with 30 attempts, the loop tries the lock 31 times before giving up.
            if (attempts-- <= 0)
            {
                return null; // Still held and still silent: give up rather than hang.
            }

            Thread.Sleep(RetryDelay);
        }
    }

    /// <summary>
    /// Answers the doorbell: brings this instance's window forward when a
    /// second launch rings, and opens the link it brings, if any.
    /// </summary>
    internal static IAsyncDisposable Listen(ClientPaths paths, Action comeForward, Action<SpelunkLink>? openLink = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(comeForward);

        var doorbell = new Doorbell(PipeNameFor(paths), comeForward, openLink);
        doorbell.Start();
        return doorbell;
    }

    /// <summary>
    /// Rings the doorbell of whichever instance owns this data directory.
    ///
    /// A link rings it too, so a link given to a second launch reaches the
    /// running one rather than being lost.
    /// </summary>
    internal static bool AskTheRunningOneToComeForward(ClientPaths paths, SpelunkLink? link = null)
    {
        ArgumentNullException.ThrowIfNull(paths);

        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeNameFor(paths), PipeDirection.Out);
            // Waits at most 500 ms, so a stale or busy instance costs one bounded wait per ring.
            pipe.Connect(AnswerTimeoutMilliseconds);
            using var writer = new StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(Message(link));
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The doorbell's message. A link rides in the words behind the doorbell
    /// rather than in a second pipe: one name, one protocol.
    /// </summary>
    internal static string Message(SpelunkLink? link) =>
        link is null ? ComeForward : OpenLinkPrefix + $"{link}";

    /// <summary>
    /// Reads a message back off the doorbell, or <c>false</c> when the words
    /// mean nothing this instance knows.
    /// </summary>
    internal static bool TryRead(string? said, out SpelunkLink? link)
    {
        link = null;

        // Also rejects lines over the limit from callers other than ReadBoundedLineAsync.
        if (said is null || said.Length > MaxMessageLength)
        {
            return false;
        }

        if (string.Equals(said, ComeForward, StringComparison.Ordinal))
        {
            return true;
        }

        if (said.StartsWith(OpenLinkPrefix, StringComparison.Ordinal)
            && SpelunkLink.TryParse(said[OpenLinkPrefix.Length..], out var parsed))
        {
            link = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null only when the lock is held elsewhere. An access error returns NoClaim, so the
    /// launch proceeds without the lock.
    /// </summary>
    private static IDisposable? TryTake(string lockFile)
    {
        try
        {
            // Exclusive, and never released: the process owns it until it
            // exits and the kernel closes the handle.
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.None);
        }
        catch (IOException)
        {
            return null; // Held: someone is running here.
        }
        catch (UnauthorizedAccessException)
        {
            // The lock file cannot be opened at all, so no one can hold it: run without a claim.
            return NoClaim.Instance;
        }
    }

    /// <summary>
    /// A name the OS can hold. Platforms differ on how much they'll take, so
    /// this names the pipe after a short hash of the data directory.
    /// </summary>
    private static string PipeNameFor(ClientPaths paths)
    {
        // Different data directories hash to different pipes. Only the first 8 bytes are kept,
        // which gives 16 hex characters and a name like "calravo-" followed by those 16 characters.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(paths.DataDirectory));
        return "calravo-" + Convert.ToHexStringLower(digest.AsSpan(0, 8));
    }

    /// <summary>
    /// Claiming is an optimization, never a requirement: failing to claim must
    /// resume the client, not turn its launch into a dead window.
    /// </summary>
    private sealed class NoClaim : IDisposable
    {
        internal static NoClaim Instance { get; } = new();
        public void Dispose()
        {
        }
    }

    private sealed class Doorbell : IAsyncDisposable
    {
        private readonly CancellationTokenSource lifetime = new();
        private readonly Action comeForward;
        private readonly Action<SpelunkLink>? openLink;
        private readonly string name;
        private Task? loop;

        internal Doorbell(string name, Action comeForward, Action<SpelunkLink>? openLink)
        {
            this.name = name;
            this.comeForward = comeForward;
            this.openLink = openLink;
        }

        internal void Start() => loop = RunAsync(lifetime.Token);

        public async ValueTask DisposeAsync()
        {
            await lifetime.CancelAsync().ConfigureAwait(false);
            if (loop is not null)
            {
                await loop.ConfigureAwait(false);
            }

            lifetime.Dispose();
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            // Only one server instance is allowed, so each ring is handled alone and a second
            // holder of the same name fails.
            using var server = new NamedPipeServerStream(name, PipeDirection.In, maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                    using (var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false,
                               bufferSize: 1024, leaveOpen: true))
                    {
                        // Unknown or oversized text is ignored. Nothing is brought forward for it.
                        if (TryRead(await ReadBoundedLineAsync(reader, cancellationToken).ConfigureAwait(false), out var link))
                        {
                            comeForward();
                            if (link is not null)
                            {
                                // The window is brought forward before the link opens, so the new
                                // tab appears in a visible window.
                                openLink?.Invoke(link);
                            }
                        }
                    }

                    // Hang up so the next ring can connect.
                    HangUp(server);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A client that drops mid-message must not stop the loop. Hanging up frees the
                    // pipe for the next ring.
                    HangUp(server);
                }
            }
        }

        private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            var line = new StringBuilder();
            var next = new char[1];

            // Reads one character at a time, so no more than MaxMessageLength characters are held,
            // however much the client sends.
            while (await reader.ReadAsync(next.AsMemory(), cancellationToken).ConfigureAwait(false) == next.Length)
            {
                if (next[0] is '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }

                // A line of exactly MaxMessageLength characters with its newline is still
                // accepted. One more character returns null.
                if (line.Length == MaxMessageLength)
                {
                    return null; // Too long to be a message.
                }

                line.Append(next[0]);
            }

            // End of stream without a newline still counts as a message, unless nothing was sent.
            return line.Length is 0 ? null : line.ToString().TrimEnd('\r');
        }

        private static void HangUp(NamedPipeServerStream server)
        {
            try
            {
                // Disconnect throws if the pipe is already gone, so that case is swallowed.
                if (server.IsConnected)
                {
                    server.Disconnect();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
