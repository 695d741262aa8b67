namespace CalraVo.Client.Ssh;

/// <summary>
/// The size of the grid a remote program is told it is writing onto.
/// </summary>
/// <remarks>
/// Stays a value so that nothing can change it once it has been handed out.
/// </remarks>
/// <param name="Columns">Width of the grid in character cells.</param>
/// <param name="Rows">Height of the grid in character cells.</param>
/// <param name="PixelWidth">Width in pixels, or zero when it is not known.</param>
/// <param name="PixelHeight">Height in pixels, or zero when it is not known.</param>
public readonly record struct TerminalSize(
    ushort Columns,
    ushort Rows,
    ushort PixelWidth = 0,
    ushort PixelHeight = 0)
{
    /// <summary>
    /// A sensible grid of 80 by 24 for when nothing says what the right size is.
    /// </summary>
    public static TerminalSize Default { get; } = new(Columns: 80, Rows: 24);

    /// <summary>
    /// Whether the grid has any cell in it at all.
    /// </summary>
    public bool IsUsable => Columns > 0 && Rows > 0;
}
