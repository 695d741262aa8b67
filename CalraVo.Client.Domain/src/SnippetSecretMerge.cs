namespace CalraVo.Client.Domain;

public sealed record SnippetMergeResult(SnippetSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Three-way merge of a snippet, field by field. The command is compared exactly, whitespace included.</summary>
public static class SnippetSecretMerge
{
    public static SnippetMergeResult Merge(SnippetSecret ancestor, SnippetSecret local, SnippetSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        var conflicts = new List<HostFieldConflict>();
        var merged = new SnippetSecret
        {
            Label = SecretFieldMerge.Text("Label", ancestor.Label, local.Label, remote.Label, conflicts)!,
            Command = SecretFieldMerge.Text("Command", ancestor.Command, local.Command, remote.Command, conflicts)!,
            Notes = SecretFieldMerge.Text("Notes", ancestor.Notes, local.Notes, remote.Notes, conflicts),
            RunsOnInsert = SecretFieldMerge.Field("RunsOnInsert", ancestor.RunsOnInsert, local.RunsOnInsert, remote.RunsOnInsert, conflicts,
                runs => runs ? "runs on insert" : "inserted only"),
        };

        return new SnippetMergeResult(merged, conflicts);
    }
}
