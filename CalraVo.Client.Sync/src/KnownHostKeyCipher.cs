using System;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
///     Store-and-forward item encryption for a recorded host key, on the shared
///     <see cref="ItemKeys" /> scheme.
/// </summary>
public static class KnownHostKeyCipher
{
    /// <summary>
    ///     Known host entries seal under <see cref="CryptoSpec.AadResourceType.KnownHostKey" />.
    /// </summary>
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.KnownHostKey;

    /// <summary>
    ///     Encrypts the document under a fresh data key for <paramref name="entityId" />.
    /// </summary>
    /// <param name="itemVersion">The server's registered version this payload will land under, at least one.</param>
    public static EncryptedPayload Seal(
        KnownHostSecret knownHost,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        uint keyGeneration,
        int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(knownHost);
        // Versions start at 1; the value is cast to uint below, so a zero or negative version is
        // rejected rather than wrapped.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = KnownHostSecretCodec.Encode(knownHost);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            // A new data key id per seal; it is bound into the envelope so a payload cannot be
            // opened under another key id.
            Guid dataKeyId = Guid.CreateVersion7();
            // The wrapped key and envelope both bind resource type, entity id, key generation and
            // version, so a payload moved to another item, version or generation fails to open.
            byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration,
                (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(dataKey, plaintext, Resource, entityId, dataKeyId,
                keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            // Key and plaintext are wiped even if wrapping or sealing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dataKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    ///     Opens a payload, or <c>null</c> when it cannot be unwrapped, decrypted or decoded.
    /// </summary>
    public static KnownHostSecretDocument? TryOpen(
        EncryptedPayload payload,
        ReadOnlySpan<byte> vaultKey,
        Guid entityId,
        int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A zero or negative version or an empty wrapped key returns null instead of throwing, so
        // callers treat it like any other unreadable payload.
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
                return KnownHostSecretCodec.TryDecode(plaintext, out KnownHostSecretDocument? document)
                    ? document
                    : null;
            }
            finally
            {
                // The plaintext is wiped whether decoding succeeds or not; the decoded document is
                // the only copy returned.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
