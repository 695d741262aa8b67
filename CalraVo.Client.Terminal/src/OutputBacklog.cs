using System.Threading;

namespace CalraVo.Client.Terminal;

/// <summary>
/// The output held between the SSH-reading loop and the browser-writing loop, which is what lets
/// the session drain the remote immediately instead of tracking the renderer's pace. Bounded: once
/// full, the oldest undelivered bytes are overwritten, and that loss is counted rather than hidden.
/// </summary>
public sealed class OutputBacklog
{
	public const int DefaultCapacityBytes = 4 * 1024 * 1024;

	private readonly Lock gate = new();
	private readonly int capacityBytes;

	// Segments keep their own arrays, so a dropped segment is simply released rather than copied.
	private readonly Queue<byte[]> segments = new();
	private int head;
	private int buffered;
	private long droppedSinceTake;
	private long droppedTotal;
	private bool completed;

	private TaskCompletionSource available = CreateSignal();

	public OutputBacklog(int capacityBytes = DefaultCapacityBytes)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(capacityBytes, 1);
		this.capacityBytes = capacityBytes;
	}

	public int Buffered
	{
		get
		{
			using (gate.EnterScope())
			{
				return this.buffered;
			}
		}
	}

	/// <summary>Every byte dropped over the backlog's life, including gaps already reported by a take.</summary>
	public long DroppedTotal
	{
		get
		{
			using (gate.EnterScope())
			{
				return this.droppedTotal;
			}
		}
	}

	public bool IsCompleted
	{
		get
		{
			using (gate.EnterScope())
			{
				return this.completed;
			}
		}
	}

	/// <summary>Append output from the SSH channel. Never blocks: overflow drops the oldest bytes.</summary>
	public void Append(byte[] segment)
	{
		ArgumentNullException.ThrowIfNull(segment);
		if (segment.Length == 0)
		{
			return;
		}

		using (this.gate.EnterScope())
		{
			// After Complete, appends are discarded without being counted as dropped.
			if (this.completed)
			{
				return;
			}

			// Signals only on the move from empty to non-empty. A writer waits only while buffered
			// is 0, so later appends have no one to wake.
			bool wasEmpty = this.buffered == 0;
			this.segments.Enqueue(segment);
			this.buffered += segment.Length;
			// The Count above 1 guard always keeps the newest segment, so one segment larger than
			// capacity stays whole. Buffered can then exceed capacity until it is taken.
			while (this.buffered > this.capacityBytes && this.segments.Count > 1)
			{
				byte[] dropping = this.segments.Dequeue();
				// The front segment may already be partly taken, so only its untaken remainder
				// counts as dropped. Head belongs to the front segment, so it restarts at 0 for
				// the next one.
				int dropped = dropping.Length - this.head;
				this.head = 0;
				this.buffered -= dropped;
				this.droppedSinceTake += dropped;
				this.droppedTotal += dropped;
			}

			if (wasEmpty)
			{
				this.Signal();
			}
		}
	}

	/// <summary>
	/// Move as much output as fits into destination, FIFO. The count of bytes dropped since the
	/// last take is returned through dropped so the browser can be shown the gap rather than
	/// silently run wrong alongside it.
	/// </summary>
	public int TakeInto(Span<byte> destination, out long dropped)
	{
		using (this.gate.EnterScope())
		{
			// The gap is reported and cleared even when nothing is taken, for example with an
			// empty destination.
			dropped = this.droppedSinceTake;
			this.droppedSinceTake = 0;
			// Bounding by buffered ensures the loop below never peeks an empty queue.
			int taken = Math.Min(destination.Length, this.buffered);
			int written = 0;
			while (written < taken)
			{
				byte[] front = this.segments.Peek();
				int count = Math.Min(front.Length - this.head, taken - written);
				front.AsSpan(this.head, count).CopyTo(destination[written..]);
				written += count;
				this.head += count;
				this.buffered -= count;
				if (this.head == front.Length)
				{
					this.segments.Dequeue();
					this.head = 0;
				}
			}

			return taken;
		}
	}

	/// <summary>Mark the source finished so a waiting writer drains what remains and then stops.</summary>
	public void Complete()
	{
		using (this.gate.EnterScope())
		{
			this.completed = true;
			this.Signal();
		}
	}

	/// <summary>
	/// Wait until output is available. Returns <c>false</c> only once the source has finished and
	/// everything in it has been taken, which is the writer's signal to close.
	/// </summary>
	public async ValueTask<bool> WaitForOutputAsync(CancellationToken cancellationToken)
	{
		while (true)
		{
			Task signaled;
			using (this.gate.EnterScope())
			{
				// Buffered is checked before completed, so output still held after Complete is
				// drained before false is returned.
				if (this.buffered > 0)
				{
					return true;
				}

				if (this.completed)
				{
					return false;
				}

				signaled = this.available.Task;
			}

			await signaled.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	private void Signal()
	{
		this.available.TrySetResult();
		this.available = CreateSignal();
	}

	// Continuations run where the writer waits, not inside Append, so Append returns promptly
	// instead of running an arbitrary continuation.
	private static TaskCompletionSource CreateSignal()
		=> new(TaskCreationOptions.RunContinuationsAsynchronously);
}
