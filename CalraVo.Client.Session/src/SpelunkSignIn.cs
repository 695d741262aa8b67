using System.Text;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Session;

/// <summary>
/// New Spelunk sign-in identity: an Ed25519 key pair generated in memory, exposed as its public
/// key line and the matching OpenSSH private-key credential.
/// </summary>
public sealed class SpelunkSignIn
{
    public const string DefaultUser = "root";
    internal const string KeyComment = "calravo-spelunk-sign-in";

    private SpelunkSignIn(string publicKeyLine, SshPrivateKeyCredential credential)
    {
        PublicKeyLine = publicKeyLine;
        Credential = credential;
    }

    public string PublicKeyLine { get; }
    public SshPrivateKeyCredential Credential { get; }

    public static SpelunkSignIn Create()
    {
        // Each call makes a new key pair. The private key is kept as UTF-8 armour text with no
        // passphrase.
        var generated = SshKeyGenerator.Generate(SshKeyAlgorithm.Ed25519, KeyComment);
        return new SpelunkSignIn(
            generated.PublicKeyLine.Trim(),
            new SshPrivateKeyCredential(Encoding.UTF8.GetBytes(generated.PrivateKeyArmour), Passphrase: null));
    }

    /// <summary>
    /// Fixed text, so formatting this object never shows key material.
    /// </summary>
    public override string ToString() => "Spelunk sign-in key";
}
