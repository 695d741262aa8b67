namespace CalraVo.Client.Auth;

/// <summary>
/// Countersigns a key-binding request with the enrolled device key.
/// </summary>
public interface IKeyBindingAuthorizer
{
    /// <summary>Returns the signature over the binding nonce.</summary>
    Task<string> AuthorizeKeyBindingAsync(string bindingNonce, CancellationToken cancellationToken);
}
