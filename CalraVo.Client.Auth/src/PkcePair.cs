using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace CalraVo.Client.Auth;

/// <summary>
/// RFC 7636 verifier/challenge pair.
///
/// The plain method offers no protection against the authorization code being
/// intercepted — so it is never offered here, only S256.
/// </summary>
public sealed class PkcePair
{
    /// <summary>32 random bytes give a 43-character verifier — the RFC minimum length.</summary>
    private const int VerifierEntropyBytes = 32;

    public const string Method = "S256";

    private PkcePair(string codeVerifier, string codeChallenge)
    {
        CodeVerifier = codeVerifier;
        CodeChallenge = codeChallenge;
    }

    public string CodeVerifier { get; }

    public string CodeChallenge { get; }

    public static PkcePair Create()
    {
        // Base64Url output here carries no padding, so 32 bytes give 43 characters.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(VerifierEntropyBytes));
        // The challenge is the Base64Url of SHA-256 over the verifier's ASCII bytes. The 32-byte
        // hash also encodes to 43 characters.
        var challenge = Base64Url.EncodeToString(
            SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        return new PkcePair(verifier, challenge);
    }
}
