namespace CalraVo.Client.Shell.Keyboard;

/// <summary>Which way a cursor gesture points; <see cref="None"/> (the default) until it has moved far enough.</summary>
internal enum ArrowDirection
{
    None,
    Left,
    Right,
    Up,
    Down,
}
