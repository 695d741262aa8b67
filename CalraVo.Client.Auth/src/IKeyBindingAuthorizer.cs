namespace CalraVo.Client.Auth;

/// <summary>
/// Has the identity provider vouch for a key binding: a fresh sign-in whose id_token carries the
/// binding nonce.
/// </summary>
public interface IKeyBindingAuthorizer
{
    /// <summary>Returns the id_token whose <c>nonce</c> is the binding nonce.</summary>
    Task<string> AuthorizeKeyBindingAsync(string bindingNonce, CancellationToken cancellationToken);
}
