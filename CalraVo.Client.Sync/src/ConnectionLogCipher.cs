/*
 * Seals a connection-log attempt under its own data key and opens such payloads again. Seal
 * encodes the entry and draws a new data key. It wraps that key under the vault key and encrypts
 * the encoded bytes, passing the connection-log resource type, entity id, key generation and item
 * version to both calls. TryOpen unwraps with the key generation read from the payload, opens the
 * envelope with the stored data key id, then decodes, and any stage can end the call with null.
 */
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypts a connection-log attempt into an <see cref="EncryptedPayload"/>, and opens one back up.
/// </summary>
public static class ConnectionLogCipher
{
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.ConnectionLogEntry;

    public static EncryptedPayload Seal(
        ConnectionLogSecret entry, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = ConnectionLogSecretCodec.Encode(entry);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            // A new version 7 id is made per seal. SealPayload binds it, and TryOpen reads it back
            // from the payload, but the wrap call does not take it.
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

    public static ConnectionLogSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Returns null rather than throwing, so a version such as 0 or -1 never reaches the (uint)
        // cast, where -1 would become 4294967295.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
            return null;

        byte[]? dataKey = ItemKeys.TryUnwrapDataKey(
            vaultKey, payload.WrappedDataKey, Resource, entityId, payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
            return null;
        try
        {
            byte[]? plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId, payload.DataKeyId, payload.KeyGeneration, (uint)itemVersion);
            if (plaintext is null)
                return null;
            try
            {
                return ConnectionLogSecretCodec.TryDecode(plaintext, out var doc) ? doc : null;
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
