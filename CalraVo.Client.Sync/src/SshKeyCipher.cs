/*
 * Converts an SSH key secret to an EncryptedPayload and back. Seal encodes the key, creates a
 * fresh data key, wraps it under the vault key and seals the encoded bytes with it; TryOpen undoes
 * these steps in reverse order. Both hand the same resource type, entity id, key generation and
 * item version to ItemKeys, with TryOpen taking the generation and data key id from the payload.
 * Key and plaintext buffers are zeroed in finally blocks.
 */
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;
using System;
using System.Security.Cryptography;
using static CalraVo.Crypto.CryptoSpec;

namespace CalraVo.Client.Sync;

// The per-item SSH key cipher. Each key is independently sealed under a fresh random data key
// wrapped by the vault key.
public static class SshKeyCipher
{
    private const AadResourceType Resource = AadResourceType.SshKey;

    /// <summary>Encrypt a SSH key for storage. Returns the wire payload.</summary>
    public static EncryptedPayload Seal(
        SshKeySecret key, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Values below 1 are rejected here so the later (uint) casts never wrap; -1 would
        // otherwise become 4294967295.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = SshKeySecretCodec.Encode(key);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            // A fresh time-ordered id per seal, stored in the payload and handed back to
            // TryOpenPayload.
            Guid dataKeyId = Guid.CreateVersion7();
            byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(
                dataKey, plaintext, Resource, entityId, dataKeyId, keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Decrypt a stored SSH key; null on any failure.</summary>
    public static SshKeySecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Bad input yields null, not an exception, keeping the null-on-failure contract; an empty
        // wrapped key gives nothing to unwrap.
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
            byte[]? plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId, payload.DataKeyId, payload.KeyGeneration,
                (uint)itemVersion);
            if (plaintext is null)
            {
                return null;
            }

            try
            {
                return SshKeySecretCodec.TryDecode(plaintext, out SshKeySecretDocument document) ? document : null;
            }
            finally
            {
                // Plaintext is wiped whether decoding succeeds or fails.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
