/*
 * Holds an immutable session id and host pair, compared by value.
 */
namespace CalraVo.Client.Shell.ViewModels;

internal sealed record TypingTarget(uint SessionId, string Host);
