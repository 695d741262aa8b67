using System.Security.Cryptography;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// The key a vault is encrypted with, and the way it is carried between users.
///
/// Two jobs here, kept together because they are one idea. Minting the key is what it means to
/// create a vault, and it has to be unpredictable: anyone who guessed it could read them all.
///
/// Wrapping it to another user is how a membership is expressed at all. The server holds these
/// envelopes for every member of a vault, which is what lets one of them run, and lets it index
/// nothing — it has the key for none of them.
/// </summary>
public static class VaultKeys
{
    const int VaultKeyLength = CryptoSpec.SymmetricKeySize;

    /// <summary>A fresh vault key, from the operating system's CSPRNG — never from a library PRNG.</summary>
    public static byte[] Create()
    {
        // Always 32 bytes; TryUnwrap refuses any grant that decrypts to a different length.
        return RandomNumberGenerator.GetBytes(VaultKeyLength);
    }

    /// <summary>
    /// Seal a vault key to one member's agreement key, bound to which vault and which generation.
    /// The grant has to say which generation of the key is inside it: otherwise a grant left behind
    /// by a revocation would open under the current key, and revoking would revoke nothing.
    /// </summary>
    public static byte[] WrapTo(
        ReadOnlySpan<byte> vaultKey,
        ReadOnlySpan<byte> recipientEncryptionPublicKey,
        Guid vaultId,
        uint keyGeneration)
    {
        RequireVaultKey(vaultKey);
        // The vault id and generation go only into the associated data, so a grant opens only when
        // the caller asks for exactly the vault and generation it was sealed for.
        return DshCrypto.SealTo(
            recipientEncryptionPublicKey,
            vaultKey,
            DshAad.VaultKeyGrant(vaultId, keyGeneration));
    }

    /// <summary>
    /// Open a grant with this user's key. Null means it was not addressed to them, for this vault and
    /// this generation, or it was altered — the same answer for all three, because a caller has no
    /// use for telling a forgery from a mistake.
    /// </summary>
    public static byte[]? TryUnwrap(
        Key recipientKey,
        ReadOnlySpan<byte> envelope,
        Guid vaultId,
        uint keyGeneration)
    {
        // The associated data is rebuilt from the caller's arguments, so a mismatched vault or
        // generation fails authentication and looks just like tampering.
        var key = DshCrypto.OpenSealed(recipientKey, envelope, DshAad.VaultKeyGrant(vaultId, keyGeneration));

        if (key is null)
        {
            return null;
        }

        if (key.Length != VaultKeyLength)
        {
            // A sealed blob of the wrong shape is not this protocol's to interpret, and returning it
            // would hand the caller a key that fails later, far from the cause.
            CryptographicOperations.ZeroMemory(key);
            return null;
        }

        return key;
    }

    internal static void RequireVaultKey(ReadOnlySpan<byte> vaultKey)
    {
        if (vaultKey.Length != VaultKeyLength)
        {
            // Checked before sealing, so a grant holding a key of the wrong length is never
            // produced; such a grant would later fail the length check in TryUnwrap.
            throw new ArgumentException($"A vault key is {VaultKeyLength} bytes, got {vaultKey.Length}.", nameof(vaultKey));
        }
    }
}
