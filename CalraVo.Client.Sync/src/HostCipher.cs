using System.Buffers.Binary;
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypts an SSH host into an <see cref="EncryptedPayload"/>, and opens one back up.
///
/// This builds the per-item shape the transport carries: a fresh data key per item — wrapped
/// under the vault key, bound to the item's identity, row version and key generation.
/// </summary>
public static class HostCipher
{
    /// <summary>
    /// The host binding; an envelope sealed for another item type fails to open as a host.
    /// </summary>
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.Host;

    /// <summary>
    /// Seals <paramref name="host"/> under <paramref name="vaultKey"/>.
    ///
    /// The caller supplies the row's existing id and version rather than letting this
    /// invent them, because they are bound into the ciphertext and so cannot be chosen
    /// after the fact.
    /// </summary>
    /// <param name="itemVersion">The version the envelope is bound to; at least 1.</param>
    public static EncryptedPayload Seal(
        HostSecret host, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Versions start at 1, matching the next-version rule, which yields 1 for a row with no
        // known version; checked before the uint casts below.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = HostSecretCodec.Encode(host);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            Guid dataKeyId = Guid.CreateVersion7();
            // Wrapping binds the data key to entity, generation and version, so the pair must be
            // resealed when any of them changes.
            byte[] wrapped = ItemKeys.WrapDataKey(
                dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(
                dataKey, plaintext, Resource, entityId, dataKeyId, keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            // Wipes run even if wrapping or sealing throws, so no raw key or plaintext is left in
            // these arrays.
            CryptographicOperations.ZeroMemory(dataKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Opens a stored host, or returns null when the payload cannot be opened under this
    /// vault key — sealed under a different key generation, bound to the wrong item or
    /// version, or not decodable as a host document. An envelope copied to another row,
    /// or left behind at an old version, fails to open rather than quietly decrypting.
    /// </summary>
    /// <param name="itemVersion">The version the envelope was sealed under.</param>
    public static HostSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // An empty wrapped key or a version under 1 yields null, like any other payload that fails
        // to open.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
            return null;

        // Unwrapping fails, giving null, when vault key, entity, generation or version differ from
        // those used at sealing.
        byte[]? dataKey = ItemKeys.TryUnwrapDataKey(
            vaultKey, payload.WrappedDataKey, Resource,
            entityId, payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
            return null;
        try
        {
            byte[]? plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId,
                payload.DataKeyId, payload.KeyGeneration, (uint)itemVersion);
            if (plaintext is null)
                return null;
            try
            {
                // Decode failure returns null; the plaintext is wiped in both cases.
                return HostSecretCodec.TryDecode(plaintext, out var doc) ? doc : null;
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
