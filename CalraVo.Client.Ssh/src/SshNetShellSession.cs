using Renci.SshNet;

namespace CalraVo.Client.Ssh;

/// <summary>
/// A live interactive shell over SSH.NET's <see cref="ShellStream"/>.
/// </summary>
internal sealed class SshNetShellSession : ISshShellSession
{
    private readonly ShellStream shell;
    private readonly SshClient client;
    /// <summary>
    /// Holds the message of the first transport error only.
    /// </summary>
    private string? transportFailure;

    internal SshNetShellSession(ShellStream shell, SshClient client)
    {
        this.shell = shell;
        this.client = client;
        client.ErrorOccurred += OnTransportError;
    }

    public bool IsOpen => shell.CanWrite;

    /// <summary>
    /// A volatile read is used because the field is written from SSH.NET's background thread.
    /// </summary>
    public string? TransportFailure => Volatile.Read(ref transportFailure);

    private void OnTransportError(object? sender, Renci.SshNet.Common.ExceptionEventArgs e)
    {
        // CompareExchange keeps the first error; later errors are dropped.
        Interlocked.CompareExchange(ref transportFailure, e.Exception.Message, null);

        // SSH.NET raises this from its own background thread, where an
        // exception here would be swallowed or crash the host. Disposing
        // the shell unblocks the pending read, and the owning caller reads
        // TransportFailure when its read returns 0.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            try
            {
                // state is the shell passed as the work item's argument.
                state.Dispose();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The session is already being torn down.
            }
        }, shell, preferLocal: false);
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        => shell.ReadAsync(buffer, cancellationToken);

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await shell.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        // Each write is flushed at once so keystrokes reach the host without waiting for the
        // buffer to fill.
        await shell.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Resize(TerminalSize size)
    {
        // Unusable sizes are ignored rather than sent to the host.
        if (!size.IsUsable)
        {
            return;
        }

        shell.ChangeWindowSize(
            size.Columns,
            size.Rows,
            size.PixelWidth,
            size.PixelHeight);
    }

    public async ValueTask DisposeAsync()
    {
        // The client can be shared by several shells. Unsubscribing first stops a later transport
        // error from reaching this session once it is disposed.
        client.ErrorOccurred -= OnTransportError;
        await shell.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Convenience over <see cref="ISshShellSession.WriteAsync"/> for sessions
/// that are driven with text, which is almost all of them.
/// </summary>
public static class SshShellSessionExtensions
{
    public static ValueTask WriteTextAsync(
        this ISshShellSession session,
        string text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Text is sent as UTF-8 with no byte-order mark.
        return session.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), cancellationToken);
    }
}
