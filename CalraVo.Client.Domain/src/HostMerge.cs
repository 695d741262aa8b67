namespace CalraVo.Client.Domain;

/// <summary>One field the two edits of a host touched differently enough that a merge had to pick a side. <see cref="Kept"/>
/// is what the host carries now; <see cref="Discarded"/> is what the other device had, which the encrypted history keeps
/// so the loss is reversible rather than silent.</summary>
public sealed record HostFieldConflict(
	string Field,
	MergeSide DiscardedSide,
	string Kept,
	string Discarded,
	bool DiscardedWasRemoval);

/// <summary>The union of a host's two edits, and the specific places the two touched the same field differently.</summary>
/// <param name="Merged">Every change that did not collide — adding a key to one device's tags and another device's route is
/// one merged host carrying both, not a choice forced on the user.</param>
public sealed record HostMergeResult(HostSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
	/// <summary>
	/// True when at least one field needed a side picked; an empty list means every edit on both
	/// devices merged without loss.
	/// </summary>
	public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>
/// Three-way merge of a host's body, field by field against the common ancestor.
/// <para>
/// The shared "a change kept locally stays kept, a local removal that no longer exists elsewhere stays removed"
/// semantics live in <see cref="ThreeWayMerge"/>; this type applies them to each field's own type — a text field is a
/// scalar, the option list, tags and pinned paths are maps keyed by name, and an active-port forward is keyed by its id
/// <i>inside</i> its value, so changing a forward's target host, address or bind port edits that forward rather than
/// making it a different one.
/// </para>
/// </summary>
public static class HostSecretMerge
{
	/// <exception cref="ArgumentNullException">Any host is missing.</exception>
	public static HostMergeResult Merge(HostSecret ancestor, HostSecret local, HostSecret remote)
	{
		ArgumentNullException.ThrowIfNull(ancestor);
		ArgumentNullException.ThrowIfNull(local);
		ArgumentNullException.ThrowIfNull(remote);

		var conflicts = new List<HostFieldConflict>();

		// The host is rebuilt from scratch here and in WithReferences, so a HostSecret property
		// set in neither takes its default value and both devices' edits to it are dropped. A new
		// field must be merged in one of them. A null port reads as "the group's port", and
		// numbers are written in the invariant culture.
		var merged = new HostSecret
		{
			Label = Text(nameof(HostSecret.Label), ancestor.Label, local.Label, remote.Label, conflicts),
			Hostname = Text(nameof(HostSecret.Hostname), ancestor.Hostname, local.Hostname, remote.Hostname, conflicts),
			Port = Field(nameof(HostSecret.Port), ancestor.Port, local.Port, remote.Port, conflicts,
				port => port?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "the group's port"),
			Username = Text(nameof(HostSecret.Username), ancestor.Username, local.Username, remote.Username, conflicts),
			Notes = Text(nameof(HostSecret.Notes), ancestor.Notes, local.Notes, remote.Notes, conflicts),
			JumpHostIds = Field(nameof(HostSecret.JumpHostIds), ancestor.JumpHostIds, local.JumpHostIds, remote.JumpHostIds, conflicts, FormatChain),
			Options = MergeOptions(ancestor.Options, local.Options, remote.Options, conflicts),
			TagIds = MergeTags(ancestor.TagIds, local.TagIds, remote.TagIds, conflicts),
			PinnedPaths = MergePinnedPaths(ancestor.PinnedPaths, local.PinnedPaths, remote.PinnedPaths, conflicts),
			PortForwards = MergePortForwards(ancestor.PortForwards, local.PortForwards, remote.PortForwards, conflicts),
			RelayEnabled = Field(nameof(HostSecret.RelayEnabled), ancestor.RelayEnabled, local.RelayEnabled, remote.RelayEnabled, conflicts,
				enabled => enabled ? "enabled" : "disabled"),
		};

		// References merge after the body, so their conflicts follow the body's in the shared
		// list, in field order.
		return new HostMergeResult(OneBinding(WithReferences(merged, ancestor, local, remote, conflicts), local, remote, conflicts), conflicts);
	}

	/// <summary>
	/// A key, a credential and a typed password exclude each other but merge one by one, so one device binding a key while
	/// the other bound a credential would give a host that cannot be sealed. The server's binding is then kept whole.
	/// </summary>
	private static HostSecret OneBinding(HostSecret merged, HostSecret local, HostSecret remote, List<HostFieldConflict> conflicts)
	{
		if ((merged.SshKeyId is null ? 0 : 1) + (merged.CredentialId is null ? 0 : 1) + (merged.AsksForPassword == true ? 1 : 0) <= 1)
			return merged;

		conflicts.Add(new HostFieldConflict("Authentication", MergeSide.Local, DescribeBinding(remote), DescribeBinding(local), false));
		return merged with { SshKeyId = remote.SshKeyId, CredentialId = remote.CredentialId, AsksForPassword = remote.AsksForPassword };
	}

	private static string DescribeBinding(HostSecret host)
		=> host.SshKeyId is { } key ? $"key {key}"
			: host.CredentialId is { } credential ? $"credential {credential}"
			: host.AsksForPassword == true ? "a typed password" : "the group's binding";

	/// <summary>
	/// The host's key, its credential, its group, whether it asks for a password, and its Spelunk route. Each is one
	/// value with no stable inner identity, so they take whole-value-wins and surface a conflict only when both devices
	/// changed the reference and disagree.
	/// </summary>
	private static HostSecret WithReferences(HostSecret merged, HostSecret ancestor, HostSecret local, HostSecret remote, List<HostFieldConflict> conflicts)
		=> merged with
		{
			SshKeyId = Field(nameof(HostSecret.SshKeyId), ancestor.SshKeyId, local.SshKeyId, remote.SshKeyId, conflicts,
				id => id?.ToString() ?? "no key"),
			CredentialId = Field(nameof(HostSecret.CredentialId), ancestor.CredentialId, local.CredentialId, remote.CredentialId, conflicts,
				id => id?.ToString() ?? "no credential"),
			GroupId = Field(nameof(HostSecret.GroupId), ancestor.GroupId, local.GroupId, remote.GroupId, conflicts,
				id => id?.ToString() ?? "ungrouped"),
			AsksForPassword = Field(nameof(HostSecret.AsksForPassword), ancestor.AsksForPassword, local.AsksForPassword, remote.AsksForPassword, conflicts,
				asked => asked == true ? "a typed password" : "the group's binding"),
			Spelunk = Field(nameof(HostSecret.Spelunk), ancestor.Spelunk, local.Spelunk, remote.Spelunk, conflicts,
				route => route is null ? "dialled directly" : $"server {route.ServerId} on {route.ApiBase}"),
		};

	/// <summary>
	/// Ordinal comparison: a change of case alone, such as "Web" to "web", counts as an edit and
	/// can clash.
	/// </summary>
	private static string Text(string name, string ancestor, string local, string remote, List<HostFieldConflict> conflicts)
		=> Field(name, ancestor, local, remote, conflicts, value => value, StringComparer.Ordinal);

	/// <summary>
	/// Kept and Discarded pass through format, so the recorded text is what a user reads rather
	/// than a raw value. A null id reads as the caller's fallback, such as "no key".
	/// </summary>
	private static T Field<T>(string name, T ancestor, T local, T remote, List<HostFieldConflict> conflicts, Func<T, string> format, IEqualityComparer<T>? comparer = null)
	{
		var merged = ThreeWayMerge.Scalar(ancestor, local, remote, comparer);

		if (merged.IsConflicted)
			conflicts.Add(new HostFieldConflict(name, MergeSide.Local, format(merged.Value), format(merged.Discarded), false));

		return merged.Value;
	}

	private static HostOptions MergeOptions(HostOptions ancestor, HostOptions local, HostOptions remote, List<HostFieldConflict> conflicts)
	{
		// Options are matched by name under HostOption.NameComparer and their values are compared
		// ordinally. The same option set to different values on both devices therefore clashes
		// under one key.
		var merged = ThreeWayMerge.Map(ancestor.ToNameMap(), local.ToNameMap(), remote.ToNameMap(), HostOption.NameComparer, StringComparer.Ordinal);

		foreach (var conflict in merged.Conflicts)
			conflicts.Add(new HostFieldConflict("Options[" + conflict.Key + "]", conflict.DiscardedSide, conflict.Kept, conflict.Discarded, conflict.DiscardedWasRemoval));

		return HostOptions.Create(merged.Merged.Select(entry => new HostOption(entry.Key, entry.Value)));
	}

	private static TagSet MergeTags(TagSet ancestor, TagSet local, TagSet remote, List<HostFieldConflict> conflicts)
	{
		// Only membership matters for tags: the merged keys are the result, and a conflict is
		// reported as tagged versus not tagged.
		var merged = ThreeWayMerge.Map(ancestor.ToIdMap(), local.ToIdMap(), remote.ToIdMap(), EqualityComparer<Guid>.Default);

		foreach (var conflict in merged.Conflicts)
			conflicts.Add(new HostFieldConflict("TagIds[" + conflict.Key + "]", conflict.DiscardedSide,
				conflict.Kept == Guid.Empty ? "not tagged" : "tagged",
				conflict.DiscardedWasRemoval ? "not tagged" : "tagged",
				conflict.DiscardedWasRemoval));

		return TagSet.Create(merged.Merged.Keys);
	}

	private static PinnedPathList MergePinnedPaths(PinnedPathList ancestor, PinnedPathList local, PinnedPathList remote, List<HostFieldConflict> conflicts)
	{
		// Paths are matched ordinally, so "/var/log" and "/Var/log" are separate pins. As with
		// tags, only membership survives the merge.
		var merged = ThreeWayMerge.Map(ancestor.ToPathMap(), local.ToPathMap(), remote.ToPathMap(), StringComparer.Ordinal);

		foreach (var conflict in merged.Conflicts)
			conflicts.Add(new HostFieldConflict("PinnedPaths[" + conflict.Key + "]", conflict.DiscardedSide,
				conflict.Kept is null ? "not pinned" : "pinned",
				conflict.DiscardedWasRemoval ? "not pinned" : "pinned",
				conflict.DiscardedWasRemoval));

		return PinnedPathList.Create(merged.Merged.Keys);
	}

	private static PortForwardList MergePortForwards(PortForwardList ancestor, PortForwardList local, PortForwardList remote, List<HostFieldConflict> conflicts)
	{
		// Forwards are keyed by the id inside each value and rebuilt from the merged values.
		// Editing a forward's target changes that entry in place, and a side that removed it is
		// shown as "removed".
		var merged = ThreeWayMerge.Map(ancestor.ToIdMap(), local.ToIdMap(), remote.ToIdMap(), EqualityComparer<Guid>.Default);

		foreach (var conflict in merged.Conflicts)
			conflicts.Add(new HostFieldConflict("PortForwards[" + conflict.Key + "]", conflict.DiscardedSide,
				conflict.Kept?.Notation ?? "removed",
				conflict.Discarded?.Notation ?? "removed",
				conflict.DiscardedWasRemoval));

		return PortForwardList.Create(merged.Merged.Values);
	}

	private static string FormatChain(JumpChain chain)
		=> chain.Count == 0 ? "(none)" : string.Join(" → ", chain);
}
