using System.Buffers.Binary;
using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>Encrypts a credential into an <see cref="EncryptedPayload"/>, and opens one back up.</summary>
/// <remarks>
/// Where <see cref="HostCipher"/> holds the host's secrets, this is its counterpart for the
/// credentials a host authenticates with. The shape is the same — one EncryptedPayload per
/// record, with a data key bound to the item's id, version and key generation — and it
/// differs only in which secrets it covers and the resource binding it seals under, which
/// is what stops a host envelope being replayed as a credential or the other way round.
/// </remarks>
public static class CredentialCipher
{
    /// <summary>
    /// This binding separates credential envelopes from host and other item envelopes; changing it
    /// makes every stored credential unopenable.
    /// </summary>
    private const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.Credential;

    /// <summary>
    /// Seals <paramref name="credential"/> under <paramref name="vaultKey"/>. The caller
    /// supplies the row's existing id and version, which are bound into the
    /// ciphertext and so cannot be chosen later.
    /// </summary>
    public static EncryptedPayload Seal(
        CredentialSecret credential, ReadOnlySpan<byte> vaultKey, Guid entityId,
        uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Versions start at 1; the check runs before the uint casts below, where a negative
        // version would wrap to a large value.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        byte[] plaintext = CredentialSecretCodec.Encode(credential);
        byte[] dataKey = ItemKeys.CreateDataKey();
        try
        {
            Guid dataKeyId = Guid.CreateVersion7();
            // The data key is wrapped under the same entity, generation and version as the
            // envelope, so both must be sealed again whenever the version changes.
            byte[] wrapped = ItemKeys.WrapDataKey(
                dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            byte[] envelope = ItemKeys.SealPayload(
                dataKey, plaintext, Resource, entityId, dataKeyId, keyGeneration, (uint)itemVersion);
            // The payload records the key generation it was sealed under; opening reads it back
            // from the payload, not from the caller.
            return new EncryptedPayload(envelope, wrapped, dataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            // Runs on every path, so neither the raw data key nor the encoded secret outlives this
            // call.
            CryptographicOperations.ZeroMemory(dataKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Opens a stored credential. Null when the payload was sealed under a different key
    /// generation or version than this row now holds, or when the blob does not
    /// decode as a secrets document this build understands.
    /// </summary>
    public static CredentialSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload with an empty wrapped key cannot be unwrapped, so it is answered with null up
        // front.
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
            if (plaintext is null)
                return null;
            try
            {
                // A plaintext that authenticates but does not decode still gives null, and the
                // plaintext is wiped either way.
                return CredentialSecretCodec.TryDecode(plaintext, out var doc) ? doc : null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            // The unwrapped data key is wiped whether opening succeeds, fails or throws.
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
