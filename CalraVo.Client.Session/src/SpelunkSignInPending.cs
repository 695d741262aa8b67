using CalraVo.Client.Ssh;

namespace CalraVo.Client.Session;

/// <summary>Credential placeholder for a Spelunk sign-in that has not completed yet.</summary>
public sealed record SpelunkSignInPending : SshCredential
{
    /// <summary>
    /// A private constructor leaves Instance as the one shared placeholder.
    /// </summary>
    private SpelunkSignInPending()
    {
    }

    public static SpelunkSignInPending Instance { get; } = new();
}
