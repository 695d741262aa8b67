using System;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
///     Store-and-forward item encryption for an object store, on the shared
///     <see cref="ItemKeys" /> scheme.
/// </summary>
public static class ObjectStoreCipher
{
    /// <summary>
    ///     Object-store entries seal under
    ///     <see cref="CryptoSpec.AadResourceType.ObjectStore" />.
    /// </summary>
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.ObjectStore;

    /// <summary>
    ///     Encrypts the document under a fresh data key for <paramref name="entityId" />.
    /// </summary>
    /// <param name="itemVersion">The server's registered version this payload will land under, at least one.</param>
    public static EncryptedPayload Seal(
        ObjectStoreSecret store,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        uint keyGeneration,
        int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Versions start at 1 and are cast to uint below, so zero or negative values are rejected
        // first.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = ObjectStoreSecretCodec.Encode(store);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            // A fresh data key id per seal, bound into the envelope.
            Guid dataKeyId = Guid.CreateVersion7();
            // Resource type, entity id, generation and version are bound into both layers, so a
            // payload only opens for the exact item and version it was sealed for.
            byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration,
                (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(dataKey, plaintext, Resource, entityId, dataKeyId,
                keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            // Key and plaintext are wiped even if sealing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dataKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    ///     Opens a payload, or <c>null</c> when it cannot be unwrapped, decrypted or decoded.
    /// </summary>
    public static ObjectStoreSecretDocument? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Bad version or empty wrapped key returns null, matching every other failure of this
        // method.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
        {
            return null;
        }

        byte[]? dataKey = ItemKeys.TryUnwrapDataKey(vaultKey, payload.WrappedDataKey, Resource, entityId,
            payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
        {
            return null;
        }

        try
        {
            byte[]? plaintext = ItemKeys.TryOpenPayload(dataKey, payload.Envelope, Resource, entityId,
                payload.DataKeyId, payload.KeyGeneration, (uint)itemVersion);
            if (plaintext is null)
            {
                return null;
            }

            try
            {
                return ObjectStoreSecretCodec.TryDecode(plaintext, out ObjectStoreSecretDocument? document)
                    ? document
                    : null;
            }
            finally
            {
                // The decrypted bytes are wiped whether decoding succeeds or fails.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
