namespace CalraVo.Client.Ssh;

/// <summary>
/// One interactive shell, the same to the terminal whatever transport is behind it.
/// </summary>
public interface ISshShellSession : IAsyncDisposable
{
    /// <summary>
    /// False once the remote side has closed or the session was disposed, after which <see cref="ReadAsync"/> returns zero.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// The raw reason the transport failed, null while there is none.
    /// </summary>
    string? TransportFailure { get; }

    /// <summary>
    /// Waits for output from the remote side, giving zero once the session has closed.
    /// </summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>
    /// Sends bytes to the remote program as if the user had typed them.
    /// </summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>
    /// Tells the remote program the grid now has a new size.
    /// </summary>
    void Resize(TerminalSize size);
}
