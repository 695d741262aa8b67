namespace CalraVo.Client.Terminal;

/// <summary>
/// One framed message crosses this seam per call and per direction — never a
/// stream — preserving credit, resize, paste, focus, and non-blocking close
/// semantics.
/// </summary>
public interface ITerminalTransport
{
    /// <summary>
    /// Sends one complete frame to the renderer. Output frames must await
    /// credits before calling this.
    /// </summary>
    ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken);
}
