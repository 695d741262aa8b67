using System.Security.Cryptography;
using CalraVo.Client.Domain;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// Encrypts tags — the one item that is not a host or something a host owns, so
/// that it does not fit the host's <see cref="HostCipher"/>: a tag envelope is
/// bound to its own id, and carries the whole tag because a tag has no other
/// fields for the server to index.
/// </summary>
public static class TagCipher
{
    /// <summary>
    /// Every tag envelope and wrapped key is bound to this resource type as well as to the tag's
    /// id, so neither can be opened as another kind of item.
    /// </summary>
    const CryptoSpec.AadResourceType Resource = CryptoSpec.AadResourceType.Tag;

    public static EncryptedPayload Seal(
        TagSecret tag, ReadOnlySpan<byte> vaultKey, Guid entityId, uint keyGeneration, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // Versions start at 1. The check also keeps the uint casts below from wrapping a negative
        // number.
        ArgumentOutOfRangeException.ThrowIfLessThan(itemVersion, 1);

        var plaintext = TagSecretCodec.Encode(tag);
        var dataKey = ItemKeys.CreateDataKey();
        try
        {
            // The envelope is bound to this id too. TryOpen passes payload.DataKeyId in its place,
            // so the two must hold the same value.
            var envelopeId = Guid.CreateVersion7();
            var wrappedDataKey = ItemKeys.WrapDataKey(dataKey, vaultKey, Resource, entityId, keyGeneration, (uint)itemVersion);
            var envelope = ItemKeys.SealPayload(dataKey, plaintext, Resource, entityId, envelopeId, keyGeneration, (uint)itemVersion);
            return new EncryptedPayload(envelope, wrappedDataKey, envelopeId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            // Runs whether or not wrapping or sealing throws, so neither the data key nor the
            // encoded tag outlives the call.
            CryptographicOperations.ZeroMemory(dataKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static TagSecretDocument? TryOpen(
        EncryptedPayload payload, ReadOnlySpan<byte> vaultKey, Guid entityId, int itemVersion)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // A tag always wraps its own data key, so a payload that does not is not
        // one this method opens — and saying so here means a malformed one cannot
        // reach the wrapping primitive's length check as a "tampering" alarm.
        if (itemVersion < 1 || payload.WrappedDataKey.Length == 0)
        {
            return null;
        }

        // A wrong key or generation, a different id or version, or altered bytes all come back as
        // null rather than an exception.
        var dataKey = ItemKeys.TryUnwrapDataKey(
            vaultKey, payload.WrappedDataKey, Resource, entityId, payload.KeyGeneration, (uint)itemVersion);
        if (dataKey is null)
        {
            return null;
        }

        try
        {
            var plaintext = ItemKeys.TryOpenPayload(
                dataKey, payload.Envelope, Resource, entityId, payload.DataKeyId, payload.KeyGeneration, (uint)itemVersion);
            if (plaintext is null)
            {
                return null;
            }

            try
            {
                // A plaintext that authenticates but does not decode as a tag is also reported as
                // null.
                return TagSecretCodec.TryDecode(plaintext, out var tag) ? tag : null;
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
