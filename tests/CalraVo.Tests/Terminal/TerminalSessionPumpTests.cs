/*
 * Exercises TerminalSessionPump against two in-memory doubles: FakeShell, whose output is fed
 * through a channel and whose writes are recorded, and FrameSink, which decodes each frame the
 * pump sends into a channel the test awaits. The first test fills the credit window. It then lets
 * the rest overflow the backlog while nothing is acknowledged, acknowledges, and checks the
 * reported gap and the remaining bytes. The second fires many input writes without awaiting them
 * and checks their order at the shell. The third ends the shell's output with an exception and
 * checks the outcome, the kept output tail and the frames the page saw.
 */
using System.Buffers.Binary;
using System.Text;
using System.Threading.Channels;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;
using Xunit;

namespace CalraVo.Tests.Terminal;

public sealed class TerminalSessionPumpTests
{
    /// <summary>
    /// Upper bound on each wait, so a stalled pump fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Output_waits_for_credit_and_an_overflowed_backlog_is_reported_as_a_gap()
    {
        // 5 MiB against a 256 KiB window and a 4 MiB backlog: 768 KiB must be reported dropped.
        const int Chunk = 32 * 1024, Chunks = 160;
        var shell = new FakeShell();
        // Preloads exactly one window's worth of chunks before the pump starts, so its first reads
        // can use up the whole window.
        for (var i = 0; i < CreditWindow.DefaultWindowBytes / Chunk; i++)
        {
            shell.Output.Writer.TryWrite(new byte[Chunk]);
        }

        var page = new FrameSink();
        await using var pump = new TerminalSessionPump(7, shell, page, TimeProvider.System);
        // Not awaited yet: the run lasts until the shell's output ends and is awaited at the end
        // of the test.
        var run = pump.RunAsync(TestContext.Current.CancellationToken);

        // The pump announces the session before sending any output.
        Assert.Equal(TerminalServerOpcode.SessionOpened, (await page.NextAsync()).Opcode);
        long sent = 0;
        // Only the total is counted; output frames need not line up with the 32 KiB chunks that
        // were written.
        while (sent < CreditWindow.DefaultWindowBytes)
        {
            var frame = await page.NextAsync();
            Assert.Equal(TerminalServerOpcode.Output, frame.Opcode);
            sent += frame.Payload.Length;
        }

        // The window is spent: the rest piles up in the backlog while the page acknowledges nothing.
        for (var i = CreditWindow.DefaultWindowBytes / Chunk; i < Chunks; i++)
        {
            shell.Output.Writer.TryWrite(new byte[Chunk]);
        }

        // Completing the writer makes FakeShell.ReadAsync return 0 once the channel is drained,
        // which sets ReadToEnd; the short delay gives any frame sent past the window time to show
        // up before the checks.
        shell.Output.Writer.TryComplete();
        await shell.ReadToEnd.Task.WaitAsync(Patience, TestContext.Current.CancellationToken);
        await Task.Delay(100, TestContext.Current.CancellationToken);
        Assert.Equal(CreditWindow.DefaultWindowBytes, sent);
        // Nothing more may be queued for the page: without acknowledgements the pump holds
        // everything beyond the window.
        Assert.False(page.Frames.Reader.TryPeek(out _));

        // Returning the whole window's credit lets the pump send again, and the first thing it
        // sends is the gap.
        pump.Acknowledge((uint)sent);
        var gap = await page.NextAsync();
        Assert.Equal(TerminalServerOpcode.OutputDropped, gap.Opcode);
        // 5120 KiB produced, minus 256 KiB sent on credit, minus 4096 KiB held in the backlog,
        // leaves 768 KiB, sent as a big-endian 64-bit count.
        Assert.Equal(768UL * 1024, BinaryPrimitives.ReadUInt64BigEndian(gap.Payload));

        (TerminalServerOpcode Opcode, byte[] Payload) next;
        // Acknowledging each payload as it arrives keeps credit flowing until the backlog is
        // drained and the closing frame follows.
        while ((next = await page.NextAsync()).Opcode == TerminalServerOpcode.Output)
        {
            sent += next.Payload.Length;
            pump.Acknowledge((uint)next.Payload.Length);
        }

        Assert.Equal(TerminalServerOpcode.SessionClosed, next.Opcode);
        // Everything produced minus the dropped part: 5242880 - 786432 = 4456448 bytes reached the
        // page.
        Assert.Equal((long)Chunk * Chunks - 768 * 1024, sent);
        await run.WaitAsync(Patience, TestContext.Current.CancellationToken);
        // Output that ended without an error counts as the remote side closing.
        Assert.Equal(SshSessionEnd.RemoteClosed, pump.Outcome.End);
    }

    [Fact]
    public async Task Input_reaches_the_shell_in_call_order_even_when_writes_are_slow()
    {
        // With SlowWrites each shell write sleeps a random 0 to 3 ms, so writes running side by
        // side would be likely to finish out of order.
        var shell = new FakeShell { SlowWrites = true };
        var page = new FrameSink();
        await using var pump = new TerminalSessionPump(1, shell, page, TimeProvider.System);
        var run = pump.RunAsync(TestContext.Current.CancellationToken);

        // Fire-and-forget, as the data plane calls it once per frame.
        for (var i = 0; i < 40; i++)
        {
            // Each call is discarded unawaited, so the order must come from the pump itself and
            // not from the caller waiting between calls.
            _ = pump.WriteInputAsync(new[] { (byte)i }, TestContext.Current.CancellationToken);
        }

        while (shell.Written.Count < 40)
        {
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }

        // The 40 single-byte writes, flattened, must read 0 through 39 in call order.
        Assert.Equal(Enumerable.Range(0, 40).Select(i => (byte)i), shell.Written.SelectMany(b => b));
        // Disposing the pump, rather than ending the shell's output, is what makes the outcome
        // ClosedLocally.
        await pump.DisposeAsync();
        await run.WaitAsync(Patience, TestContext.Current.CancellationToken);
        Assert.Equal(SshSessionEnd.ClosedLocally, pump.Outcome.End);
    }

    [Fact]
    public async Task A_transport_failure_ends_the_session_as_connection_lost_and_tells_the_page()
    {
        var shell = new FakeShell();
        shell.Output.Writer.TryWrite("last words"u8.ToArray());
        // The channel ends with an exception after one chunk, and Failure supplies the text that
        // the shell reports through TransportFailure.
        shell.Output.Writer.TryComplete(new ObjectDisposedException("ShellStream"));
        shell.Failure = "Connection reset by peer";
        var page = new FrameSink();
        await using var pump = new TerminalSessionPump(3, shell, page, TimeProvider.System);

        // Awaited directly: the pump must return on its own once the read fails.
        await pump.RunAsync(TestContext.Current.CancellationToken).WaitAsync(Patience, TestContext.Current.CancellationToken);

        Assert.Equal(SshSessionEnd.ConnectionLost, pump.Outcome.End);
        Assert.Contains("Connection reset by peer", pump.Outcome.Message);
        // The bytes read before the failure are still kept in Recent.
        Assert.Equal("last words"u8.ToArray(), pump.Recent.Snapshot().Tail);
        var frames = new List<(TerminalServerOpcode Opcode, byte[] Payload)>();
        while (page.Frames.Reader.TryRead(out var frame))
        {
            frames.Add(frame);
        }

        // The page still gets the chunk read before the failure, and the closing frame carries the
        // outcome message as UTF-8.
        Assert.Equal(
            [TerminalServerOpcode.SessionOpened, TerminalServerOpcode.Output, TerminalServerOpcode.SessionClosed],
            frames.Select(f => f.Opcode));
        Assert.Equal(pump.Outcome.Message, Encoding.UTF8.GetString(frames[^1].Payload));
    }

    /// <summary>
    /// Stands in for the page connection: every outgoing frame must parse, and its opcode and a
    /// copy of its payload are queued.
    /// </summary>
    private sealed class FrameSink : ITerminalTransport
    {
        public Channel<(TerminalServerOpcode Opcode, byte[] Payload)> Frames { get; } =
            Channel.CreateUnbounded<(TerminalServerOpcode, byte[])>();

        public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken)
        {
            Assert.True(TerminalFrame.TryRead(frame.Span, out var opcode, out _, out var payload));
            // The payload is copied so the queued entry no longer depends on the caller's buffer
            // after SendAsync returns.
            Frames.Writer.TryWrite(((TerminalServerOpcode)opcode, payload.ToArray()));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Returns the next frame the pump sent, failing with a timeout after Patience.
        /// </summary>
        public async Task<(TerminalServerOpcode Opcode, byte[] Payload)> NextAsync() =>
            await Frames.Reader.ReadAsync(TestContext.Current.CancellationToken).AsTask().WaitAsync(Patience);
    }

    private sealed class FakeShell : ISshShellSession
    {
        public Channel<byte[]> Output { get; } = Channel.CreateUnbounded<byte[]>();

        public TaskCompletionSource ReadToEnd { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public List<byte[]> Written { get; } = [];

        public bool SlowWrites { get; init; }

        public string? Failure { get; set; }

        /// <summary>
        /// The shell reports itself open until a read has found Output completed.
        /// </summary>
        public bool IsOpen => !ReadToEnd.Task.IsCompleted;

        public string? TransportFailure => Failure;

        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // WaitToReadAsync returns false once the writer is completed and every chunk has been
            // read; a writer completed with an exception makes it throw that exception instead,
            // which is how the third test loses the transport.
            if (!await Output.Reader.WaitToReadAsync(cancellationToken))
            {
                ReadToEnd.TrySetResult();
                return 0;
            }

            var chunk = await Output.Reader.ReadAsync(cancellationToken);
            // Each chunk must fit the pump's read buffer, since CopyTo throws when the destination
            // is shorter.
            chunk.CopyTo(buffer);
            return chunk.Length;
        }

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            if (SlowWrites)
            {
                await Task.Delay(Random.Shared.Next(0, 4), cancellationToken);
            }

            lock (Written)
            {
                Written.Add(data.ToArray());
            }
        }

        public void Resize(TerminalSize size)
        {
        }

        public ValueTask DisposeAsync()
        {
            // Completing Output makes a pending or later read return 0 once the queued chunks are
            // gone.
            Output.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
