namespace CalraVo.Client.Transfer;

/// <summary>A transfer was added, progressed, or reached a terminal state.</summary>
public sealed class TransferChangedEventArgs(TransferSnapshot transfer) : EventArgs
{
    /// <summary>The transfer at the time of the change.</summary>
    public TransferSnapshot Transfer { get; } = transfer;
}
