/*
 * Converts a host group to an encrypted payload and back. Seal creates a random data key, wraps it
 * under the vault key and seals the encoded group with it. The payload carries the wrapped key,
 * the envelope, a fresh data key id, the key generation and the current AAD version. TryOpen needs
 * the vault key plus the entity id and item version the group was sealed under, and yields null if
 * unwrapping, opening or decoding fails.
 */
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypts a host group into an <see cref="EncryptedPayload"/>, and opens one back up,
/// with a fresh data key per item bound to the item's identity, row version and key generation.
/// </summary>
public static class HostGroupCipher
{
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.HostGroup;

    public static EncryptedPayload Seal(
        HostGroupSecret group, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Versions below 1 throw here, while TryOpen returns null for them.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = HostGroupSecretCodec.Encode(group);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            Guid dataKeyId = Guid.CreateVersion7();
            byte[] wrapped = ItemKeys.WrapDataKey(
                dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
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

    public static HostGroupSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // An empty wrapped key returns null before any unwrap is attempted.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
            return null;

        byte[]? dataKey = ItemKeys.TryUnwrapDataKey(
            vaultKey, payload.WrappedDataKey, Resource, entityId, payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
            return null;
        try
        {
            byte[]? plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId, payload.DataKeyId,
                payload.KeyGeneration, (uint)itemVersion);
            // The data key is still wiped by the outer finally on this early return.
            if (plaintext is null)
                return null;
            try
            {
                return HostGroupSecretCodec.TryDecode(plaintext, out var doc) ? doc : null;
            }
            finally
            {
                // Clears the decrypted bytes once decoding finishes, whether or not it succeeded.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
