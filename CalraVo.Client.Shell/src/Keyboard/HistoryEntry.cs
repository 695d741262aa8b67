namespace CalraVo.Client.Shell.Keyboard;

/// <summary>
/// A command typed at the shell prompt, remembered with where it was run.
/// </summary>
/// <param name="Command">The command line as the user typed it.</param>
/// <param name="Host">Where it was run.</param>
internal sealed record HistoryEntry(string Command, string Host);
