using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;
using System;
using System.Security.Cryptography;
using static CalraVo.Crypto.CryptoSpec;

namespace CalraVo.Client.Sync;

// The per-item snippet cipher: a plain function from item to ciphertext blob — no keyring,
// stores, or I/O. Each `snippet` row is independently sealed under a fresh random data key
// wrapped by the vault key, with the vault-key generation stamped into the AAD.
public static class SnippetCipher
{
    /// <summary>
    /// Distinct from the SSH key resource type, so a snippet envelope cannot be opened as an SSH
    /// key or the reverse.
    /// </summary>
    private const AadResourceType Resource = AadResourceType.Snippet;

    /// <summary>Encrypt a snippet for storage. Returns the wire payload.</summary>
    public static EncryptedPayload Seal(
        SnippetSecret snippet, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        // Rejects zero and negatives before the uint casts, keeping the version bound into the AAD
        // at 1 or above.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = SnippetSecretCodec.Encode(snippet);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            Guid dataKeyId = Guid.CreateVersion7();
            // A fresh data key per seal means every update re-encrypts under a new key; the
            // generation stamps which vault key wrapped it.
            byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(
                dataKey, plaintext, Resource, entityId, dataKeyId, keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
            // Runs on both success and exception, so the encoded snippet never remains in memory
            // after sealing.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Decrypt a stored snippet; null on any failure.</summary>
    public static SnippetSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Returns null instead of throwing here, matching the contract that any failure yields
        // null.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
        {
            return null;
        }

        byte[]? dataKey = ItemKeys.TryUnwrapDataKey(
            vaultKey, payload.WrappedDataKey, Resource, entityId, payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
        {
            return null;
        }

        try
        {
            // The data key id from the payload is part of the AAD, so a payload whose id was
            // changed fails authentication.
            byte[]? plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId, payload.DataKeyId, payload.KeyGeneration,
                (uint)itemVersion);
            if (plaintext is null)
            {
                return null;
            }

            try
            {
                // A payload that decrypts but does not decode still yields null, so callers cannot
                // tell a bad key from a bad body.
                return SnippetSecretCodec.TryDecode(plaintext, out SnippetSecretDocument document) ? document : null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
