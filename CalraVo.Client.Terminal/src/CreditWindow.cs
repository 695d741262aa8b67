using System.Threading;

namespace CalraVo.Client.Terminal;

/// <summary>
/// Byte budget shared with the browser. Picks longer than the available budget are cut at send
/// time, and outstanding always counts what the browser may still be holding, so a slow renderer
/// meets this budget on the wire rather than after it has been queued.
/// </summary>
public sealed class CreditWindow
{
	public const int DefaultWindowBytes = 262_144;

	private readonly Lock gate = new();
	private readonly int windowBytes;
	private int outstanding;

	// Replaced on each return, so a waiter captures its own signal under the gate and never sleeps
	// through a return that arrives between its check and its wait.
	private TaskCompletionSource available = CreateSignal();

	public CreditWindow(int windowBytes = DefaultWindowBytes)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(windowBytes, 1);
		this.windowBytes = windowBytes;
	}

	public int Outstanding
	{
		get
		{
			using (gate.EnterScope())
			{
				return this.outstanding;
			}
		}
	}

	public int Available
	{
		get
		{
			using (gate.EnterScope())
			{
				return this.windowBytes - this.outstanding;
			}
		}
	}

	/// <summary>
	/// Reserve up to <paramref name="wanted"/> bytes from the shared budget, or none when nothing
	/// is free. Every reserved byte counts as held until it is returned, so a wedged browser holds
	/// the stream back once the window is spent.
	/// </summary>
	public int TryReserve(int wanted)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(wanted);
		using (gate.EnterScope())
		{
			// A partial grant is normal: with 262,144 bytes in the window and 262,000 outstanding,
			// asking for 500 yields 144. A spent window yields 0, so callers must handle a zero
			// grant.
			int taken = Math.Min(wanted, this.windowBytes - this.outstanding);
			this.outstanding += taken;
			return taken;
		}
	}

	/// <summary>
	/// Return reserved bytes to the budget and wake any waiter. Never returns more than is
	/// outstanding.
	/// </summary>
	public void Return(int rendered)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(rendered);
		using (gate.EnterScope())
		{
			// Clamped so outstanding never goes below zero. With 100 outstanding, returning 300
			// leaves 0, and the extra 200 credits nothing.
			this.outstanding -= Math.Min(rendered, this.outstanding);
			// Completes the signal a waiter already captured before swapping in a fresh one.
			// Reversing the two would strand that waiter.
			this.available.TrySetResult();
			this.available = CreateSignal();
		}
	}

	/// <summary>
	/// Wait until the budget has free room. Rechecks on each wake rather than taking a grant, so a
	/// waiter that loses the race loops and waits again instead of inheriting bytes it did not win.
	/// </summary>
	public async ValueTask WaitForCreditAsync(CancellationToken cancellationToken)
	{
		while (true)
		{
			Task signaled;
			using (this.gate.EnterScope())
			{
				// Rechecked after every wake, because another caller may have reserved the freed
				// room first.
				if (this.windowBytes - this.outstanding > 0)
				{
					break;
				}

				signaled = this.available.Task;
			}

			// Cancellation ends the wait by throwing, not by returning.
			await signaled.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Forget what was held outstanding, and wake any writer waiting on the old stream.
	/// </summary>
	public void Reset()
	{
		using (this.gate.EnterScope())
		{
			this.outstanding = 0;
			this.available.TrySetResult();
			this.available = CreateSignal();
		}
	}

	// Continuations run where the writer waits, and never inside the lock above.
	private static TaskCompletionSource CreateSignal()
		=> new(TaskCreationOptions.RunContinuationsAsynchronously);
}
