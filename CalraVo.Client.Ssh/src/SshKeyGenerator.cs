using System.Security.Cryptography;
using NSec.Cryptography;
using Algorithm = NSec.Cryptography.SignatureAlgorithm;

namespace CalraVo.Client.Ssh;

/// <summary>One freshly generated client key pair, in OpenSSH formats.</summary>
/// <param name="PrivateKeyArmour">The private half, in OpenSSH's PEM private-key format.</param>
/// <param name="PublicKeyLine">The public half, in authorized_keys format.</param>
/// <param name="Fingerprint">The public half's SHA256 fingerprint, in OpenSSH's format.</param>
public sealed record GeneratedSshKey(string PrivateKeyArmour, string PublicKeyLine, string Fingerprint);

/// <summary>Generates client SSH key pairs the way OpenSSH would write them.</summary>
public static class SshKeyGenerator
{
    /// <summary>Generates a key pair of the requested algorithm.</summary>
    public static GeneratedSshKey Generate(SshKeyAlgorithm algorithm, string comment)
        => algorithm switch
        {
            SshKeyAlgorithm.Ed25519 => Ed25519(comment),
            SshKeyAlgorithm.Rsa4096 => Rsa4096(comment),
            _ => throw new ArgumentOutOfRangeException(nameof(algorithm)),
        };

    private static GeneratedSshKey Ed25519(string comment)
    {
        // NSec refuses to export private key bytes unless plaintext export is allowed when the key
        // is created.
        var parameters = new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        };
        using var key = Key.Create(Algorithm.Ed25519, parameters);

        // NSec's raw export of an Ed25519 key is its 32-byte seed; the writer appends the public
        // half to make the 64 bytes OpenSSH keeps on disk.
        var expanded = key.Export(KeyBlobFormat.RawPrivateKey);
        // The exported private bytes are wiped in the finally, even if writing one of the formats
        // throws.
        try
        {
            var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
            var privateArmour = OpenSshKeyWriter.WriteEd25519PrivateKey(expanded, publicKey, comment);
            var publicLine = OpenSshKeyWriter.WriteEd25519PublicKey(publicKey, comment);
            // Format expects a wire-format blob, so the blob form of the key is hashed here, not
            // the raw 32 public bytes.
            var fingerprint = SshHostKeyFingerprint.Format(OpenSshKeyWriter.Ed25519PublicBlob(publicKey));
            return new GeneratedSshKey(privateArmour, publicLine, fingerprint);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expanded);
        }
    }

    private static GeneratedSshKey Rsa4096(string comment)
    {
        // The private half here is PKCS#1 PEM from ExportRSAPrivateKeyPem, with a trailing newline
        // appended.
        using var rsa = RSA.Create(4096);
        return new GeneratedSshKey(
            rsa.ExportRSAPrivateKeyPem() + "\n",
            OpenSshKeyWriter.WriteRsaPublicKey(rsa, comment),
            SshHostKeyFingerprint.Format(OpenSshKeyWriter.RsaPublicBlob(rsa)));
    }
}
