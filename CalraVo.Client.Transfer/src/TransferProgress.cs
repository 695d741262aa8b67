namespace CalraVo.Client.Transfer;

/// <summary>
/// Direction is argument data only. Keep protocol direction separate from UI wording so
/// a future right-to-left presentation cannot change which side reads or writes bytes.
/// </summary>
public enum TransferDirection
{
    /// <summary>
    /// Download and Upload name which side sends the bytes, not the wording shown to the user.
    /// </summary>
    Download,
    Upload,
}

/// <summary>
/// User-visible lifecycle for one queued transfer. Callers can show each state
/// without reverse-engineering cancellation flags or copying private UI strings.
/// </summary>
public enum TransferState
{
    Queued,
    Running,
    /// <summary>
    /// Completed, Failed and Cancelled are end states, each shown separately.
    /// </summary>
    Completed,
    Failed,
    Cancelled,
}
