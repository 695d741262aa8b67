using System;
using System.Collections.Generic;

namespace CalraVo.Client.Domain;

/// <summary>The result of folding two divergent copies of an object-store secret into one.</summary>
/// <param name="Merged">The merged secret.</param>
/// <param name="Conflicts">The fields the sides disagreed about, each reporting which value was kept. Empty when there were none.</param>
public sealed record ObjectStoreMergeResult(ObjectStoreSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    /// <summary>Whether the two sides disagreed about any field.</summary>
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Three-way merges for an object-store secret.</summary>
/// <remarks>
/// <para>Every field is a flat string or scalar: each field merges independently against its <b>own</b> ancestor,
/// and a string conflict resolves deterministically — the <i>remote</i> side wins, named, never a silent pick.</para>
/// <para>A conflict over the secret access key is recorded without either value.</para>
/// </remarks>
public static class ObjectStoreSecretMerge
{
    /// <summary>Merges <paramref name="local"/> and <paramref name="remote"/> against their common
    /// <paramref name="ancestor"/>.</summary>
    public static ObjectStoreMergeResult Merge(ObjectStoreSecret ancestor, ObjectStoreSecret local, ObjectStoreSecret remote)
    {
        // All three copies are required: a missing ancestor would leave no base to tell which side
        // changed a field.
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        // Filled by Resolve as each field is folded; stays empty when every field merges cleanly,
        // which makes HasConflicts false.
        var conflicts = new List<HostFieldConflict>();

        // Fields fold in initializer order, so conflicts are listed in this order: label, bucket,
        // access key id, secret, region, endpoint, notes.
        var merged = new ObjectStoreSecret
        {
            Label = Resolve(nameof(ObjectStoreSecret.Label), ancestor.Label, local.Label, remote.Label, conflicts),
            Bucket = Resolve(nameof(ObjectStoreSecret.Bucket), ancestor.Bucket, local.Bucket, remote.Bucket, conflicts),
            AccessKeyId = Resolve(nameof(ObjectStoreSecret.AccessKeyId), ancestor.AccessKeyId, local.AccessKeyId, remote.AccessKeyId, conflicts),
            SecretAccessKey = Resolve(nameof(ObjectStoreSecret.SecretAccessKey), ancestor.SecretAccessKey, local.SecretAccessKey, remote.SecretAccessKey, conflicts, redact: true),
            Region = Resolve(nameof(ObjectStoreSecret.Region), ancestor.Region, local.Region, remote.Region, conflicts),
            Endpoint = Resolve(nameof(ObjectStoreSecret.Endpoint), ancestor.Endpoint, local.Endpoint, remote.Endpoint, conflicts),
            UsePathStyle = ThreeWayMerge.Scalar(ancestor.UsePathStyle, local.UsePathStyle, remote.UsePathStyle).Value,
            Notes = Resolve(nameof(ObjectStoreSecret.Notes), ancestor.Notes, local.Notes, remote.Notes, conflicts),
        };

        return new ObjectStoreMergeResult(merged, conflicts);
    }

    /// <summary>Folds one field, recording a conflict when the sides disagreed about it.</summary>
    private static string Resolve(
        string name,
        string ancestor,
        string local,
        string remote,
        List<HostFieldConflict> conflicts,
        bool redact = false)
    {
        // Ordinal, so values that differ only in case still count as a disagreement between the
        // sides.
        var merged = ThreeWayMerge.Scalar(ancestor, local, remote, StringComparer.Ordinal);
        if (merged.IsConflicted)
        {
            // With redact set, only fixed placeholders enter the record, so neither secret value
            // reaches the conflict list.
            conflicts.Add(new HostFieldConflict(
                name,
                MergeSide.Local,
                redact ? "(kept the server's value)" : merged.Value ?? "(none)",
                redact ? "(a different value was discarded)" : merged.Discarded ?? "(none)",
                DiscardedWasRemoval: false));
        }

        // Returned whether or not the field conflicted; on a conflict this is the kept value.
        return merged.Value;
    }
}
