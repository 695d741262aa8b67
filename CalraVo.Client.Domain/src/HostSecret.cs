namespace CalraVo.Client.Domain;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// One host, stored and synced exactly like a secret.
///
/// This is the type the ⚠️ "Keep inside host vault content schemas" rule names in prose.
/// Every field is inside the trust boundary: the relay must not be able to read any of
/// it, so none of it may leave through an observable channel and all of it round-trips
/// through the same sealed envelope a password uses.
/// </summary>
///
/// <remarks>
/// <para>
/// A host sits in its mutation queue, and reaches the server, as a single
/// <c>VaultDocumentResult.Document</c> whose JSON is wrapped in an AES-GCM envelope. This
/// record is what that JSON deserialises *into*, well after the envelope is opened. The
/// process running here is the thing the relay must not be able to read, so there is no
/// cleartext sink anywhere on this path.
/// </para>
///
/// <para>
/// <c>JumpHostIds</c> is an id array and is only useful that way. Storing resolved hosts
/// instead would copy every field of the referenced host into this document: a second
/// vault item carrying sensitive text, and a copy that does not follow when the original
/// is renamed or moved to another group.
/// </para>
/// </remarks>
public sealed record HostSecret : IVaultSecret
{
	// Authentication. At most one of the three is meaningful at a time:
	//
	//   - neither  -> the connection tries the ssh-agent, then the config's default key.
	//   - SshKeyId -> only that key.
	//
	// A connection that fails while <see cref="SshKeyId"/> is set fails outright. There is
	// no fallthrough: asking for the default key instead would reach a host that was only
	// ever meant to be reached with a key the caller chose, because that key is usually in
	// the agent too. Preferring the key over the agent is the opposite mistake, because a
	// server allows a limited number of attempts and an agent holds every key loaded.
	//   - CredentialId -> that credential, **exclusively**. There is no fallback to
	//     default SSH agent identities, keyring identities, loose key-folder identities,
	//     or username/password discovery. A connection that fails
	//     while a credential is bound fails outright, exactly as with a key.

	/// <summary>
	/// SSH's well-known port. Stored as <c>null</c> when the host uses it, so the form can
	/// leave a box blank and mean it rather than retyping the default.
	/// </summary>
	public const int DefaultPort = 22;

	/// <summary>
	/// The longest absolute path a host is allowed to pin. Deliberately far below any
	/// filesystem's own limit, because this is stored, signed and synced, and a tilde-
	/// less relative path is already rejected before this is reached.
	/// </summary>
	public const int MaxPinnedPathLength = 1024;

	/// <summary>The most paths one host can pin. A list stays a menu, not a directory listing.</summary>
	public const int MaxPinnedPaths = 32;

	/// <summary>
	/// The most port forwardings one host can hold. <see cref="PortForwardRule"/> has no
	/// collection counterpart, so without this a consumer — the add-all in the port-forward
	/// dialog above all — had to re-derive that two thousand rules are a mistake rather than
	/// an input: two thousand separate cells, each opening its own listener, on a machine
	/// whose limit is the process's file-descriptor table and usually somebody else's problem.
	/// </summary>
	public const int MaxPortForwards = 16;

	public required string Label { get; init; }

	public required string Hostname { get; init; }

	/// <summary>
	/// The port to dial, or <c>null</c> for <see cref="DefaultPort"/> — see that constant
	/// for why the two are kept distinct. Validated by the consumer that has to make sense
	/// of it, <see cref="OpenSshConfigExporter"/>, which knows the default and the range.
	/// </summary>
	public int? Port { get; init; }

	/// <summary>
	/// Not checked by TryValidate; an empty or missing username is accepted.
	/// </summary>
	public string? Username { get; init; }

	/// <summary>
	/// Free text, kept in the vault because any "why does this host exist" line is a
	/// tell: which system, which client, which outage.
	/// </summary>
	public string? Notes { get; init; }

	/// <summary>The hosts a connection is routed through, outermost first. Empty means direct.</summary>
	public JumpChain JumpHostIds { get; init; } = JumpChain.Empty;

	/// <summary>How the session is established and what gets forwarded once it is.</summary>
	public HostOptions Options { get; init; } = HostOptions.Empty;

	/// <summary>
	/// Authenticate with this one <see cref="SshKeyDocument"/> and no other.
	///
	/// Used by a connection directly, and by an encrypted key file once its unlock key
	/// has been fetched. Typed as the vault document rather than the key itself so the
	/// field cannot be mistaken for the key's fingerprint, which is the same shape as an
	/// id and is printed far more often.
	/// </summary>
	public Guid? SshKeyId { get; init; }

	/// <summary>
	/// Authenticate with this one <see cref="CredentialDocument"/> and no other — the
	/// sibling of <see cref="SshKeyId"/>, exclusively for that connection with the same
	/// shape (<c>ssh</c> argv, submit-and-verify, lockout accounting, <c>--cd</c>
	/// rejection). There is no fallback to any ambient credential source: a failed
	/// connection with a credential bound fails outright, never retries with another
	/// method. The password belongs to one host and one connection at a time —
	/// <see cref="VaultCache"/>'s <c>_askPassAttempts</c> is keyed by this host id, so
	/// two hosts that shared a credential would each get the full verification budget
	/// and read as the server's own counter running away.
	/// </summary>
	public Guid? CredentialId { get; init; }

	/// <summary>
	/// Prompt on the client's terminal for this connection's password and nothing else — the
	/// sibling of <see cref="SshKeyId"/> and <see cref="CredentialId"/>, and the remaining
	/// member of the same "at most one of the three" rule above. The password goes straight
	/// from the terminal to the <c>ssh</c> the client spawns, and the relay never sees it.
	///
	/// This is the member that makes "agent, then the config's default key, then passwords"
	/// deliberate rather than accidental; without it the only way to reach a host with a
	/// password was to have never typed a key into it, which is an absence of data rather
	/// than a decision.
	///
	/// <c>null</c> and <c>false</c> mean the same thing and are separately spellable only the
	/// way every other nullable member here is: by leaving the field out of the seal, which
	/// makes old ciphertext decrypt to <c>null</c> through the same default as a host written
	/// before this existed. Storing <c>false</c> never happens — the editor writes <c>null</c>
	/// for it — so a present <c>false</c> is only ever hand-written.
	/// </summary>
	public bool? AsksForPassword { get; init; }

	/// <summary>
	/// The tags attached to this host, resolved against the caller's own index at
	/// every place that needs the name rather than stored here. See
	/// <see cref="TagDocument"/> for why the name is not part of this value.
	/// </summary>
	public TagSet TagIds { get; init; } = TagSet.Empty;

	/// <summary>
	/// The paths this host's terminal window may navigate to, one click each,
	/// without typing one — the reason this is a host field rather than a
	/// terminal preference. It belongs to the host for the usual reason: a
	/// client is reached through every server, and a list kept anywhere else
	/// would follow the server instead.
	///
	/// Paths only, and sealed, for the same reason every other field here is:
	/// they are as identifying as the hostname, and a relay must not read
	/// either.
	/// </summary>
	public PinnedPathList PinnedPaths { get; init; } = PinnedPathList.Empty;

	// Port forwards, carried by the host for the reason <see cref="PinnedPaths"/> is: a
	// client is reached through every server, so a list kept anywhere else would reach one
	// and not another. Sealed, for the reason every field here is — a rule names a port on
	// the host's *remote* end, and a relay must not learn one-to-one which host that is the
	// way the plaintext list the connections this is meant to win back would have told it.

	/// <summary>
	/// The port forwardings to open once the session among the agent's windows is
	/// established — local, remote and dynamic, exactly the three <c>ssh</c> has.
	///
	/// Sealed, for the reason every other field here is: a rule names a port on the host's
	/// remote end, and a relay must not learn one-to-one which host that is the way a
	/// plaintext list with a reachability decoration in front of it would tell it.
	/// </summary>
	public PortForwardList PortForwards { get; init; } = PortForwardList.Empty;

	// Group membership, carried by the sealed document instead of a writable vault
	// field. The consumer-facing vault API is now read-only, and the relay saves the
	// document layer's read-only sealed container unchanged.

	/// <summary>The group this host is placed in, or <c>null</c> when it belongs to none.</summary>
	public Guid? GroupId { get; init; }

	/// <summary>
	/// When true, TryValidate also requires an explicit Port and no Spelunk route.
	/// </summary>
	public bool RelayEnabled { get; init; }

	public SpelunkRoute? Spelunk { get; init; }

	/// <summary>
	/// False when Spelunk is null, so callers need no separate null check.
	/// </summary>
	public bool SignsInThroughSpelunk => Spelunk is { SignInThroughSpelunk: true };

	/// <summary>
	/// Returns on the first failure, with reason non-null exactly when the result is false; nothing
	/// is normalised, so a host that passes is stored as given.
	/// </summary>
	public bool TryValidate([NotNullWhen(false)] out string? reason)
	{
		// Whitespace-only labels fail too; the stored value is not trimmed here.
		if (string.IsNullOrWhiteSpace(Label))
		{
			reason = "A host needs a name.";
			return false;
		}

		if (string.IsNullOrWhiteSpace(Hostname))
		{
			reason = "A host needs a hostname or address.";
			return false;
		}

		// A null Port does not match this pattern, so the default port passes; only a stored value
		// outside the range fails, e.g. 0 or 65536.
		if (Port is < 1 or > 65535)
		{
			reason = $"Port must be between 1 and 65535, not {Port}.";
			return false;
		}

		// The checks run in this order and && stops at the first false, so the caller sees exactly
		// one reason: the first failing group's. A host with too many pinned paths and a bad port
		// forward reports only the paths.
		return PinnedPathsAreStorable(out reason)
			&& PortForwardsAreStorable(out reason)
			&& ReferencesAreStorable(out reason)
			&& RouteIsStorable(out reason);
	}

	private bool PortForwardsAreStorable([NotNullWhen(false)] out string? reason)
	{
		// A count ceiling, because the alternative belongs to nothing: a consumer that tried
		// to honour an imported list as one value would start two thousand listeners on its
		// own initiative and find out at the socket table, not at an import — the same shape
		// of mistake the 32-path pin list is bounded against below.
		if (PortForwards.Count > MaxPortForwards)
		{
			// The count is checked before any rule, so an oversized list is refused without
			// validating its members.
			reason = $"A host cannot carry more than {MaxPortForwards} port forwards.";
			return false;
		}

		// Per rule, because the host is the unit a half-edited pair has to be rejected at —
		// sealing it would otherwise carry a listener bind with no address behind it, and
		// that value is what every consumer of the vault reads.
		foreach (var rule in PortForwards)
		{
			// The rule's own reason is passed out unchanged, and the loop stops at the first bad
			// rule.
			if (!rule.TryValidate(out reason))
			{
				return false;
			}
		}

		reason = null;
		return true;
	}

	private bool RouteIsStorable([NotNullWhen(false)] out string? reason)
	{
		if (Spelunk is null)
		{
			reason = null;
			return true;
		}

		// Relay and Spelunk only exclude each other once a route is present; RelayEnabled with no
		// Spelunk route is allowed and falls through to the port check in ReferencesAreStorable.
		if (RelayEnabled)
		{
			reason = "A host is reached through the server relay or through Spelunk, not both.";
			return false;
		}

		// The route's own rules are reached only after the relay conflict is ruled out, so its
		// reason never hides that conflict.
		return Spelunk.TryValidate(out reason);
	}

	private bool PinnedPathsAreStorable([NotNullWhen(false)] out string? reason)
	{
		// A count ceiling, because the alternative is a screen-sized row of toolbar
		// buttons pushing the real ones off-screen — the same failure shape as the
		// per-server host list before it grew a filter.
		if (PinnedPaths.Count > MaxPinnedPaths)
		{
			reason = $"A host cannot pin more than {MaxPinnedPaths} paths.";
			return false;
		}

		// Blank is rejected here rather than trimmed, because a stored blank would
		// render as an empty labelled button — a chip with nothing on it.
		foreach (var path in PinnedPaths)
		{
			// Whitespace-only paths such as "   " are refused along with empty ones, since nothing
			// is trimmed before storing.
			if (string.IsNullOrWhiteSpace(path))
			{
				reason = "A pinned path cannot be blank.";
				return false;
			}

			// Length counts UTF-16 code units, not characters or bytes, so a character outside the
			// Basic Multilingual Plane uses two of the 1024.
			if (path.Length > MaxPinnedPathLength)
			{
				reason = $"A pinned path cannot be longer than {MaxPinnedPathLength} characters.";
				return false;
			}

			// A control character in a path label is never intentful, and would make a
			// chip render in two lines — the same cap the tag names are held to.
			foreach (var c in path)
			{
				// Tested per UTF-16 code unit; this refuses tab, newline and carriage return along
				// with the rest of the Cc category.
				if (char.IsControl(c))
				{
					reason = "A pinned path cannot contain a control character.";
					return false;
				}
			}
		}

		reason = null;
		return true;
	}

	private bool ReferencesAreStorable([NotNullWhen(false)] out string? reason)
	{
		if (JumpHostIds.AsSpan().Contains(Guid.Empty))
		{
			reason = "A jump chain cannot contain an empty host id.";
			return false;
		}

		// A lifted comparison: a null SshKeyId never equals Guid.Empty, so "no key" passes and
		// only a present all-zero id is refused. The same holds for CredentialId and GroupId
		// below.
		if (SshKeyId == Guid.Empty)
		{
			reason = "An SSH key reference cannot be an empty id; use no key instead.";
			return false;
		}

		if (CredentialId == Guid.Empty)
		{
			reason = "A credential reference cannot be an empty id; use no credential instead.";
			return false;
		}

		// At most one of these at a time: a host authenticates with its own key, with a named
		// credential, or not at all. Checked here rather than left to whichever was read first,
		// for the reason this whole method exists — by the time a host is sealed, the value
		// every consumer reads back is the only place the choice can still be made.
		if (SshKeyId is not null && CredentialId is not null)
		{
			reason = "A host authenticates with a key or with a credential, not both.";
			return false;
		}

		// Only a stored true takes part in the exclusivity rule; null and false both pass with a
		// key or credential bound, matching the "same meaning" rule on AsksForPassword.
		if (AsksForPassword == true && (SshKeyId is not null || CredentialId is not null))
		{
			reason = "A host asks for a password or binds a key or credential, not both.";
			return false;
		}

		if (GroupId == Guid.Empty)
		{
			reason = "A group reference cannot be an empty id; use no group instead.";
			return false;
		}

		if (TagIds.Contains(Guid.Empty))
		{
			reason = "A tag reference cannot be an empty id.";
			return false;
		}

		// The two pieces exist together or not at all, for the same reason both authentication
		// members are checked at the inner value rather than left to whichever consumer reads
		// first. The port is the one that is enforceable here: <see cref="GroupSecret"/> has
		// to say why the member exists, because a group is not itself dialable, but a host
		// always is — so "the port is mandatory" is a property of THIS value and not of the
		// route, and no outer value could state it better. The exit is deliberately not held to
		// a stored port: it may be reached through a group that carries its own, and when it
		// was not, <see cref="VaultCache.TryGetTrustedHost(Guid)"/> stamps the default once —
		// the same rule <see cref="SpelunkRoute"/>'s port follows.
		if (RelayEnabled && Port is null)
		{
			// This fires even for a host on port 22: a relay host has to store 22 explicitly,
			// because null is rejected here even though it means DefaultPort everywhere else.
			reason = "A host dialled through the relay needs a port of its own, not its group's.";
			return false;
		}

		reason = null;
		return true;
	}
}
