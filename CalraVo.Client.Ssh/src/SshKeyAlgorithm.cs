namespace CalraVo.Client.Ssh;

/// <summary>
/// The kind of key this client itself can generate, deliberately less than the set SSH defines.
/// </summary>
public enum SshKeyAlgorithm
{
    /// <summary>
    /// An Ed25519 key.
    /// </summary>
    Ed25519,

    /// <summary>
    /// The other one, and the only RSA size this client will make.
    /// </summary>
    Rsa4096,
}
