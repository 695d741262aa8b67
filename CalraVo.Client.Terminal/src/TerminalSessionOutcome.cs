using CalraVo.Client.Ssh;

namespace CalraVo.Client.Terminal;

/// <summary>Why a terminal session ended, with a sentence the UI can show as it is.</summary>
public sealed record TerminalSessionOutcome(SshSessionEnd End, string Message);
