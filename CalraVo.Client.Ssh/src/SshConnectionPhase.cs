namespace CalraVo.Client.Ssh;

/// <summary>
/// How far the factory has got, offered so whatever is waiting says something better than a single flat "connecting" for the whole time.
/// </summary>
public enum SshConnectionPhase
{
    /// <summary>
    /// Resolving the name and opening the socket, the part that dies first on a wrong address.
    /// </summary>
    Reaching,

    /// <summary>
    /// Deciding whether the server is who we think it is, before a word of any secret is said.
    /// </summary>
    CheckingHostKey,

    /// <summary>
    /// Asking whether the configured identity is accepted.
    /// </summary>
    Authenticating,

    /// <summary>
    /// Negotiating the interactive channel itself, which can still fail after every earlier step succeeded.
    /// </summary>
    OpeningShell,
}
