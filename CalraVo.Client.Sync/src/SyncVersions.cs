namespace CalraVo.Client.Sync;

/// <summary>
/// Row-version arithmetic shared by the item replicators.
///
/// A row with no known version counts as version zero, and the version of a write is
/// always the version it followed, plus one.
/// </summary>
internal static class SyncVersions
{
    /// <summary>
    /// Null counts as zero: null gives 1, and 4 gives 5.
    /// </summary>
    internal static int NextVersion(int? expectedVersion)
        => (expectedVersion ?? 0) + 1;
}
