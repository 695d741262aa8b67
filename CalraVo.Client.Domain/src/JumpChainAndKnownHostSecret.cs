using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace CalraVo.Client.Domain;

/// <summary>
/// An order-preserving, value-equal chain of jump hosts: the servers a connection crosses, in the order it crosses
/// them, before reaching the host it was asked for. Order is the whole point — the chain is a route, so two chains
/// holding the same ids in a different order are different routes.
/// <para>
/// A chain is an immutable value and <see cref="Equals"/> walks both element by element. The backing array is never
/// exposed, so "immutable" is a fact the type can keep rather than a hope.
/// </para>
/// </summary>
public sealed class JumpChain : IReadOnlyList<Guid>, IEquatable<JumpChain>
{
	/// <summary>
	/// Read only through the indexer, the enumerator and a ReadOnlySpan, and never handed out, so
	/// the cached hash stays valid.
	/// </summary>
	private readonly Guid[] hops;

	/// <summary>Cached because callers hash chains freely.</summary>
	private readonly int hash;

	private JumpChain(Guid[] hops)
	{
		this.hops = hops;
		// The hash is computed once and holds only because hops is never written after
		// construction.
		hash = ComputeHash(hops);
	}

	public static JumpChain Empty { get; } = new([]);

	public int Count => hops.Length;

	public Guid this[int index] => hops[index];

	/// <exception cref="ArgumentNullException"><paramref name="hops"/> is null.</exception>
	public static JumpChain Create(IEnumerable<Guid> hops)
	{
		ArgumentNullException.ThrowIfNull(hops);

		// Copies the source, so later changes to the caller's collection never reach the chain. An
		// empty source yields the shared Empty instance.
		var array = hops.ToArray();
		return array.Length == 0 ? Empty : new JumpChain(array);
	}

	/// <summary>Copies the hops out of <paramref name="hops"/>, so the chain never shares the caller's memory.</summary>
	public static JumpChain Create(ReadOnlySpan<Guid> hops)
		=> hops.IsEmpty ? Empty : new JumpChain(hops.ToArray());

	public bool Equals(JumpChain? other)
	{
		if (ReferenceEquals(this, other))
			return true;

		// The hash is a cheap reject; equal hashes still require the element walk, so [A, B] and
		// [B, A] are unequal.
		return other is not null
			&& other.hash == hash
			&& hops.AsSpan().SequenceEqual(other.hops);
	}

	public override bool Equals(object? obj) => Equals(obj as JumpChain);

	public override int GetHashCode() => hash;

	/// <summary>
	/// The cast is needed because the array's own GetEnumerator is non-generic and would box each
	/// Guid.
	/// </summary>
	public IEnumerator<Guid> GetEnumerator() => ((IEnumerable<Guid>)hops).GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => hops.GetEnumerator();

	/// <summary>The chain as a read-only view. Deliberately does not expose the array itself: the type is immutable by
	/// contract.</summary>
	public ReadOnlySpan<Guid> AsSpan() => hops;

	public static bool operator ==(JumpChain? left, JumpChain? right)
		=> left is null ? right is null : left.Equals(right);

	public static bool operator !=(JumpChain? left, JumpChain? right)
		=> !(left == right);

	private static int ComputeHash(Guid[] hops)
	{
		var hash = new HashCode();
		// Length and each hop are folded in order, so reordered chains usually hash differently.
		hash.Add(hops.Length);

		foreach (var guid in hops)
			hash.Add(guid);

		return hash.ToHashCode();
	}
}

/// <summary>One host key for a destination, pinned the way <c>~/.ssh/known_hosts</c> pins it: a destination plus the
/// key the user decided to trust for it.</summary>
public sealed record KnownHostSecret : IVaultSecret
{
	public required string Host { get; init; }

	public required int Port { get; init; }

	/// <summary>The key algorithm as the server offered it, e.g. "ssh-ed25519".</summary>
	public required string Algorithm { get; init; }

	/// <summary>The fingerprint of the key.</summary>
	public required string Fingerprint { get; init; }

	/// <summary>Display label: "host:port (algorithm)".</summary>
	public string Label => string.Create(CultureInfo.InvariantCulture, $"{Host}:{Port} ({Algorithm})");

	public bool TryValidate([NotNullWhen(false)] out string? reason)
	{
		// Checks run in this order and only the first failure is reported.
		if (string.IsNullOrWhiteSpace(Host))
		{
			reason = "A known host key needs the host it belongs to.";
			return false;
		}

		// This is the TCP port range; 0 and 65536 both fail.
		if (Port is < 1 or > 65535)
		{
			reason = $"Port must be between 1 and 65535, not {Port}.";
			return false;
		}

		// Whitespace anywhere fails, including a trailing space, so the algorithm stays one token
		// such as "ssh-ed25519".
		if (string.IsNullOrWhiteSpace(Algorithm) || Algorithm.Any(char.IsWhiteSpace))
		{
			reason = "A known host key needs the key algorithm it was negotiated with.";
			return false;
		}

		if (string.IsNullOrWhiteSpace(Fingerprint) || Fingerprint.Any(char.IsWhiteSpace))
		{
			reason = "A known host key needs a fingerprint, with no spaces in it.";
			return false;
		}

		reason = null;
		return true;
	}
}

/// <summary>Serializable form of <see cref="KnownHostSecret"/>. The schema version is part of what this blob means, and
/// a document from a newer schema is read-only rather than guessed at.</summary>
public sealed record KnownHostSecretDocument(KnownHostSecret KnownHost, int SchemaVersion)
{
	/// <summary>
	/// Versions 1 and below are writable; anything newer is kept but never edited.
	/// </summary>
	public bool IsReadOnly => SchemaVersion > KnownHostSecretCodec.CurrentSchemaVersion;
}
