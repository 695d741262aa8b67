namespace CalraVo.Client.Transfer;

/// <summary>An immutable point-in-time view of a transfer.</summary>
public sealed record TransferSnapshot(
    Guid Id,
    TransferDirection Direction,
    string Name,
    string LocalPath,
    string RemotePath,
    long Length,
    long Transferred,
    TransferState State,
    double BytesPerSecond,
    string? Failure)
{
    /// <summary>Fraction of the file transferred in the range zero to one.</summary>
    public double Fraction => Length > 0 ? Math.Clamp((double)Transferred / Length, 0, 1) : 0;

    /// <summary>Whether no further progress will be reported for the transfer.</summary>
    public bool IsFinished => State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled;

    /// <summary>Whether the transfer can be continued from its partial file.</summary>
    public bool CanResume => State is TransferState.Failed or TransferState.Cancelled
        && Transferred > 0 && Transferred < Length;
}

/// <summary>File attributes preserved across a transfer.</summary>
public sealed record TransferAttributes(int? Mode, DateTimeOffset? LastWriteTimeUtc)
{
    /// <summary>Whether no attributes are recorded.</summary>
    public bool IsEmpty => Mode is null && LastWriteTimeUtc is null;
}
