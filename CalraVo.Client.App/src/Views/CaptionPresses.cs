namespace CalraVo.Client.App.Views;

/// <summary>
/// Tells whether a press on the caption bar is the second of a double press, either
/// from the click count or from its time and distance to the press before it.
/// </summary>
internal sealed class CaptionPresses
{
    private ulong lastAt;
    private Avalonia.Point lastWhere;
    private bool waitingForASecond;

    internal bool IsSecond(Avalonia.Input.PointerPressedEventArgs e, Avalonia.Visual bar)
    {
        // Read at the press rather than once, so a change in the settings is honored;
        // plain defaults stand in when the platform settings are not available.
        var platform = global::Avalonia.Application.Current?.PlatformSettings;
        var within = platform?.GetDoubleTapTime(e.Pointer.Type) ?? TimeSpan.FromMilliseconds(500);
        var allowance = platform is not null
            ? platform.GetDoubleTapSize(e.Pointer.Type)
            : new Avalonia.Size(4, 4);

        var at = e.GetPosition(bar);
        var second =
            e.ClickCount == 2
            || waitingForASecond
               && e.Timestamp - lastAt <= (ulong)within.TotalMilliseconds
               && Math.Abs(at.X - lastWhere.X) <= allowance.Width
               && Math.Abs(at.Y - lastWhere.Y) <= allowance.Height;

        // After a second, the next press begins a new pair, so a triple press is not two doubles.
        waitingForASecond = !second;
        lastAt = e.Timestamp;
        lastWhere = at;
        return second;
    }
}
