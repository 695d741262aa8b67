/*
 * Kinds of binding a resolution can yield: typed password, SSH key or credential.
 */
namespace CalraVo.Client.Domain;

public enum ResolvedBindingKind
{
    TypedPassword,
    SshKey,
    Credential,
}
