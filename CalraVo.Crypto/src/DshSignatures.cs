/*
 * Signs and verifies Ed25519 signatures over a key statement's canonical bytes. Both directions
 * prefix the message with the key-statement signing context, so signer and verifier check the same
 * concatenation. Verification returns false, rather than throwing, when the key or signature has
 * the wrong size or the key fails to import.
 */
using System;
using CalraVo.Core.Protocol;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// Standalone signatures over canonical messages. The caller emits exactly the bytes it has
/// displayed; this host never reserializes.
/// </summary>
public static class DshSignatures
{
    private static SignatureAlgorithm Algorithm => SignatureAlgorithm.Ed25519;

    public static byte[] SignKeyStatement(Key signingKey, ReadOnlySpan<byte> canonicalStatement)
    {
        ArgumentNullException.ThrowIfNull(signingKey);

        var message = BuildMessage(CryptoSpec.SigningContexts.KeyStatement, canonicalStatement);
        return Algorithm.Sign(signingKey, message);
    }

    public static bool VerifyKeyStatement(ReadOnlySpan<byte> signingPublicKey,
        ReadOnlySpan<byte> canonicalStatement, ReadOnlySpan<byte> signature)
    {
        // Checking lengths before import means a wrong-sized key or signature yields false, never
        // an exception.
        if (signingPublicKey.Length != CryptoSpec.PublicKeySize || signature.Length != CryptoSpec.SignatureSize)
        {
            return false;
        }

        PublicKey publicKey;
        try
        {
            publicKey = PublicKey.Import(Algorithm, signingPublicKey, KeyBlobFormat.RawPublicKey);
        }
        catch (FormatException)
        {
            return false;
        }

        var message = BuildMessage(CryptoSpec.SigningContexts.KeyStatement, canonicalStatement);
        return Algorithm.Verify(publicKey, message, signature);
    }

    /// <summary>
    /// Copies the context and then the payload into a new array. For example, a 5-byte context and
    /// a 10-byte payload give 15 bytes, with the payload starting at index 5.
    /// </summary>
    private static byte[] BuildMessage(ReadOnlySpan<byte> context, ReadOnlySpan<byte> payload)
    {
        var result = new byte[context.Length + payload.Length];
        context.CopyTo(result);
        payload.CopyTo(result.AsSpan(context.Length));
        return result;
    }
}
