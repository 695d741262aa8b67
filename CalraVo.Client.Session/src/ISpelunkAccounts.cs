using CalraVo.Client.Storage;

namespace CalraVo.Client.Session;

/// <summary>
/// Account access to the elements the signed-in account has enrolled at.
/// </summary>
/// <remarks>
/// <see cref="SignInAsync"/> runs one browser session against the origin and returns one
/// short-lived credential for the account, so one sign-in covers every element the account is
/// enrolled at. The credential is bound to its origin.
/// </remarks>
public interface ISpelunkAccounts
{
    /// <summary>
    /// Runs one browser session against the origin and stores the credential locally only.
    /// </summary>
    /// <param name="apiBase">The origin whose native client to open.</param>
    /// <param name="cancellationToken">A token observed while the browser flow runs.</param>
    Task<SpelunkSignInRecord> SignInAsync(
        string apiBase,
        CancellationToken cancellationToken);

    /// <summary>
    /// Forgets one origin's account sign-in, on this machine and at the origin.
    /// </summary>
    /// <param name="signIn">The held credential.</param>
    /// <param name="cancellationToken">A token observed while contacting the origin.</param>
    Task SignOutAsync(SpelunkSignInRecord signIn, CancellationToken cancellationToken);
}
