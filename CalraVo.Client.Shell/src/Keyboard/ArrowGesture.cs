namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// The pad's arrow key reads like a joystick: the finger's offset from where it went down picks a direction
/// and how far it has travelled picks a speed, and holding the offset sends that arrow again on a repeat that
/// speeds up the further out the finger is held. Moving back within the dead zone rests the pad without lifting
/// the finger, so one arrow can be walked about the screen. Plain values rather than a control so the gesture can
/// be pinned without a device.
/// </summary>
internal sealed class ArrowGesture
{
    internal const double DeadZone = 16;
    internal const double SecondSpeedAt = 64;
    internal const double ThirdSpeedAt = 128;
    internal const long FirstRepeatDelayMs = 400;
    internal const double AxisSwitchRatio = 1.4;
    /// <summary>
    /// Caps the arrows one Advance can return, so a stalled timer does not flood the terminal with
    /// a backlog.
    /// </summary>
    private const int MaximumBurst = 3;

    internal ArrowDirection Direction { get; private set; } = ArrowDirection.None;

    internal int Speed { get; private set; }

    private long nextDue;

    /// <summary>Every repeat's interval: slow while learning to steer, urgent once the finger is far out.</summary>
    internal static long IntervalMs(int speed) => speed switch
    {
        1 => 220,
        2 => 90,
        _ => 35,
    };

    /// <summary>
    /// This is where the finger is, measured from where it went down. Returns how many arrows are owed right now:
    /// one when the direction changes, and then whatever the repeat clock has cost.
    /// </summary>
    internal int Move(double dx, double dy, long nowMs)
    {
        var next = DirectionFor(dx, dy);
        if (next == ArrowDirection.None)
        {
            Direction = ArrowDirection.None;
            Speed = 0;
            return 0;
        }

        // Speed follows only the axis in use: a finger 20 right and 200 down while held Right
        // still counts 20, speed 1.
        var magnitude = next is ArrowDirection.Left or ArrowDirection.Right ? Math.Abs(dx) : Math.Abs(dy);
        var speed = magnitude >= ThirdSpeedAt ? 3 : magnitude >= SecondSpeedAt ? 2 : 1;
        if (next != Direction)
        {
            Direction = next;
            Speed = speed;
            // A fresh direction at speed 1 waits 400 ms before repeating, so a short nudge sends
            // exactly one arrow; faster starts repeat at once.
            nextDue = nowMs + (speed == 1 ? FirstRepeatDelayMs : IntervalMs(speed));
            return 1;
        }

        if (speed > Speed)
        {
            // Speeding up pulls the next repeat closer but never pushes it later; slowing down
            // keeps the old due time.
            nextDue = Math.Min(nextDue, nowMs + IntervalMs(speed));
        }

        Speed = speed;
        return Advance(nowMs);
    }

    /// <summary>The repeat clock with no new measurement: called on a timer while a direction is being held.</summary>
    internal int Advance(long nowMs)
    {
        if (Direction == ArrowDirection.None)
        {
            return 0;
        }

        var interval = IntervalMs(Speed);
        var owed = 0;
        // Each owed arrow moves nextDue by a whole interval, so repeats stay on the same beat
        // rather than drifting with timer jitter.
        while (nowMs >= nextDue && owed < MaximumBurst)
        {
            owed++;
            nextDue += interval;
        }

        // Still behind after the burst cap: the rest of the backlog is dropped and the clock
        // restarts one interval from now.
        if (nowMs >= nextDue)
        {
            nextDue = nowMs + interval;
        }

        return owed;
    }

    internal void Reset()
    {
        Direction = ArrowDirection.None;
        Speed = 0;
    }

    /// <summary>
    /// Inside the dead zone nothing is decided; while a direction is being held it only gives way to one that is
    /// clearly stronger, so a finger held diagonally keeps walking the way it started rather than flickering.
    /// </summary>
    private ArrowDirection DirectionFor(double dx, double dy)
    {
        var absX = Math.Abs(dx);
        var absY = Math.Abs(dy);
        if (Math.Max(absX, absY) < DeadZone)
        {
            return ArrowDirection.None;
        }

        // Switching axis needs the other axis to beat the held one by 1.4 times; with no direction
        // held the larger axis wins, ties going horizontal.
        var horizontal = Direction switch
        {
            ArrowDirection.Left or ArrowDirection.Right => absY <= absX * AxisSwitchRatio,
            ArrowDirection.Up or ArrowDirection.Down => absX > absY * AxisSwitchRatio,
            _ => absX >= absY,
        };
        return horizontal ? (dx < 0 ? ArrowDirection.Left : ArrowDirection.Right) : (dy < 0 ? ArrowDirection.Up : ArrowDirection.Down);
    }
}
