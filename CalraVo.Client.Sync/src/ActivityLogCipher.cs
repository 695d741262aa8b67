/*
 * Turns an activity-log entry into an encrypted payload and back, with a fresh random data key on
 * every seal. Seal wraps that key under the vault key and seals the encoded entry with it, and
 * both steps are bound to the activity-log resource type, entity id, key generation and item
 * version. TryOpen runs the steps in reverse and returns null at the first one that fails. Its
 * caller must pass the entity id and version used at seal, because the payload stores neither.
 */
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypts an activity-log entry into an <see cref="EncryptedPayload"/>, and opens one back up.
/// </summary>
public static class ActivityLogCipher
{
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.ActivityLogEntry;

    public static EncryptedPayload Seal(
        ActivityLogSecret entry, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Versions below 1 throw here, so the later (uint) casts never wrap a negative number.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = ActivityLogSecretCodec.Encode(entry);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            Guid dataKeyId = Guid.CreateVersion7();
            byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(
                dataKey, plaintext, Resource, entityId, dataKeyId, keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
            // The raw data key and encoded entry are wiped whether sealing succeeds or throws.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static ActivityLogSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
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
                // A blob that opens but fails to decode also yields null.
                return ActivityLogSecretCodec.TryDecode(plaintext, out var doc) ? doc : null;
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
