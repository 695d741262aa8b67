using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalraVo.Client.Domain;

/// <summary>The outcome of merging a group field by field against its ancestor.</summary>
/// <param name="Merged">The merged group - every conflicted field held at the server's value. Check <see cref="HasConflicts"/>
/// before saving it</param>
/// <param name="Conflicts">Which fields the two sides changed differently, each with both sides' values</param>
public sealed record HostGroupMergeResult(
    HostGroupSecret                  Merged,
    IReadOnlyList<HostFieldConflict> Conflicts
)
{
    /// <summary>Whether any field of the merged group needs a human's call.</summary>
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Merges a host group's secret field by field, on the same three-way rule the host merge uses.</summary>
public static class HostGroupSecretMerge
{
    /// <param name="ancestor">The group both sides' edits branched from</param>
    /// <param name="local">Local's version of the group</param>
    /// <param name="remote">The server's version of the group</param>
    /// <returns>The merged group and every field the two sides changed differently</returns>
    public static HostGroupMergeResult Merge(HostGroupSecret ancestor, HostGroupSecret local, HostGroupSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        // One list collects conflicts from both steps, so the result reports every field: Label
        // and ParentId first, then the defaults.
        List<HostFieldConflict> conflicts = [];
        // Label compares ordinally, so a rename that only changes case counts as an edit. Each
        // format turns a null side into readable text for the conflict list.
        HostGroupSecret merged = new()
        {
            Label    = Field(nameof(HostGroupSecret.Label), ancestor.Label, local.Label, remote.Label, conflicts,
                       label => label,
                       StringComparer.Ordinal),
            ParentId = Field(nameof(HostGroupSecret.ParentId), ancestor.ParentId, local.ParentId, remote.ParentId, conflicts,
                       id => id?.ToString() ?? "no parent")
        };

        // WithDefaults copies merged through a with-expression, so the Label and ParentId settled
        // above carry over unchanged.
        merged = WithDefaults(merged, ancestor, local, remote, conflicts);
        // The two defaults exclude each other, so when one side set a default key and the other a
        // default credential, the server's pair is kept whole.
        if (merged.DefaultSshKeyId is not null && merged.DefaultCredentialId is not null)
        {
            conflicts.Add(new("Default authentication", MergeSide.Local, Binding(remote), Binding(local), DiscardedWasRemoval: false));
            merged = merged with { DefaultSshKeyId = remote.DefaultSshKeyId, DefaultCredentialId = remote.DefaultCredentialId };
        }

        return new(merged, conflicts);

        static string Binding(HostGroupSecret group) =>
            group.DefaultSshKeyId is { } key ? $"key {key}"
            : group.DefaultCredentialId is { } credential ? $"credential {credential}" : "no default key or credential";
    }

    private static HostGroupSecret WithDefaults(HostGroupSecret merged, HostGroupSecret ancestor, HostGroupSecret local, HostGroupSecret remote, List<HostFieldConflict> conflicts)
    {
        // Each default merges on its own; Merge settles a key and a credential taken from
        // different sides.
        return merged with
        {
            DefaultPort      = Field(nameof(HostGroupSecret.DefaultPort), ancestor.DefaultPort, local.DefaultPort, remote.DefaultPort, conflicts,
                               port => port?.ToString(CultureInfo.InvariantCulture) ?? "no default port"),
            DefaultUsername  = Field(nameof(HostGroupSecret.DefaultUsername), ancestor.DefaultUsername, local.DefaultUsername, remote.DefaultUsername, conflicts,
                               username => username ?? "no default user",
                               StringComparer.Ordinal),
            DefaultSshKeyId  = Field(nameof(HostGroupSecret.DefaultSshKeyId), ancestor.DefaultSshKeyId, local.DefaultSshKeyId, remote.DefaultSshKeyId, conflicts,
                               id => id?.ToString() ?? "no default key"),
            DefaultCredentialId = Field(nameof(HostGroupSecret.DefaultCredentialId), ancestor.DefaultCredentialId, local.DefaultCredentialId, remote.DefaultCredentialId, conflicts,
                               id => id?.ToString() ?? "no default credential")
        };
    }

    /// <returns>The agreed value where one was reachable; otherwise the server's</returns>
    private static T Field<T>(string name, T ancestor, T local, T remote, List<HostFieldConflict> conflicts, Func<T, string> format, IEqualityComparer<T>? comparer = null)
    {
        FieldMerge<T> field = ThreeWayMerge.Scalar(ancestor, local, remote, comparer);

        if (field.IsConflicted)
        {
            // The merged value is the server's. The conflict holds both sides as text so a person
            // can choose.
            conflicts.Add(new(name, MergeSide.Local, format(field.Value), format(field.Discarded!), DiscardedWasRemoval: false));
        }

        return field.Value;
    }
}
