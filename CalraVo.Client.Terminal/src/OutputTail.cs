using System.Threading;

namespace CalraVo.Client.Terminal;

/// <summary>The last bytes of output, and whether the terminal was on its alternate screen when those bytes arrived.</summary>
public sealed record RecentOutput(byte[] Tail, bool AlternateScreen);

/// <summary>
/// A bounded copy of recent output. It answers one question, what the terminal looks like now,
/// and owns no flow-control or failure state.
/// </summary>
public sealed class OutputTail
{
	public const int Capacity = 1024;

	// The longest of \x1b[?1049h, \x1b[?1047h and \x1b[?47h/l is 8 bytes, so 7 bytes of overlap
	// keep a sequence split across two appends visible in full.
	private const int Overlap = 7;

	private readonly Lock gate = new();
	private readonly byte[] ring = new byte[Capacity];
	private int start;
	private int count;
	private bool alternateScreen;

	/// <summary>
	/// Keep the newest bytes, and follow screen switches, including one split across two appends.
	/// </summary>
	public void Append(ReadOnlySpan<byte> data)
	{
		if (data.IsEmpty)
		{
			return;
		}

		using (this.gate.EnterScope())
		{
			byte[] window = new byte[Math.Min(this.count, Overlap) + data.Length];
			this.CopyLast(window.AsSpan(0, window.Length - data.Length));
			data.CopyTo(window.AsSpan(window.Length - data.Length));
			this.alternateScreen = ScanForScreenSwitch(window, this.alternateScreen);

			ReadOnlySpan<byte> kept = data.Length > Capacity ? data[^Capacity..] : data;
			int end = this.start + this.count;
			for (int i = 0; i < kept.Length; i++)
			{
				this.ring[(end + i) % Capacity] = kept[i];
			}

			// Once full, the oldest bytes are overwritten and start moves past them.
			int overflow = Math.Max(0, this.count + kept.Length - Capacity);
			this.start = (this.start + overflow) % Capacity;
			this.count = Math.Min(Capacity, this.count + kept.Length);
		}
	}

	/// <summary>Copy the ring out under the lock.</summary>
	public RecentOutput Snapshot()
	{
		using (this.gate.EnterScope())
		{
			byte[] tail = new byte[this.count];
			this.CopyLast(tail);
			return new RecentOutput(tail, this.alternateScreen);
		}
	}

	private void CopyLast(Span<byte> destination)
	{
		// Snapshot passes exactly count bytes, so skipped is 0. A shorter destination would
		// receive only the newest bytes.
		int skipped = this.count - destination.Length;
		for (int i = 0; i < destination.Length; i++)
		{
			// Wraps around the ring. With start 1000 and i 30, the index is 1030 % 1024 = 6.
			destination[i] = this.ring[(this.start + skipped + i) % Capacity];
		}
	}

	/// <summary>
	/// The screen state after the last <c>?1049</c>, <c>?1047</c> or <c>?47</c> switch in the
	/// window, or <paramref name="current"/> when the window holds none.
	/// </summary>
	private static bool ScanForScreenSwitch(ReadOnlySpan<byte> window, bool current)
	{
		ReadOnlySpan<byte> esc = [(byte)27, (byte)'[', (byte)'?'];
		bool state = current;
		int from = 0;
		int found;
		while (from < window.Length && (found = window[from..].IndexOf(esc)) >= 0)
		{
			int digits = from + found + esc.Length;
			int end = digits;
			// Only plain digits are accepted, so a parameter list containing ';' never matches.
			while (end < window.Length && window[end] is >= (byte)'0' and <= (byte)'9')
			{
				end++;
			}

			// A sequence cut off before its final h or l leaves the state unchanged.
			if (end < window.Length && window[end] is (byte)'h' or (byte)'l')
			{
				ReadOnlySpan<byte> parameter = window[digits..end];
				if (parameter.SequenceEqual("1049"u8)
					|| parameter.SequenceEqual("1047"u8)
					|| parameter.SequenceEqual("47"u8))
				{
					// The scan runs forward, so the last switch in the window decides the result.
					state = window[end] == (byte)'h';
				}
			}

			// Resumes just past the ESC [ ? introducer, so the scan always advances, even after a
			// non-matching sequence.
			from = digits;
		}

		return state;
	}
}
