using System.Security.Cryptography;
using CalraVo.Client.Storage;
using CalraVo.Crypto;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>Opens a remote payload under one vault generation and re-seals the identical bytes under another (key rotation).</summary>
internal static class PayloadReseal
{
    /// <summary>
    /// Re-seals the <em>same plaintext</em> under the vault's current key, or returns
    /// <see langword="null"/> when it cannot be opened here.
    /// </summary>
    /// <remarks>
    /// The payload is opened with the key of the generation it carries
    /// (<see cref="EncryptedPayload.KeyGeneration"/>), not with whatever the keyring reports as
    /// current; only the new envelope uses the current key and generation.
    /// </remarks>
    internal static EncryptedPayload? TryReseal(
        VaultKeyring keyring,
        Guid vaultId,
        SyncEntityType entityType,
        Guid entityId,
        EncryptedPayload payload,
        int openAtVersion,
        int sealAtVersion)
    {
        // Both keys must be held: the old generation's key to open and the current one to seal; if
        // either is missing the item counts as unreadable.
        if (!keyring.TryGetAt(vaultId, payload.KeyGeneration, out var openWith)
            || !keyring.TryGet(vaultId, out var sealWith, out var generation))
        {
            return null;
        }

        // The resource type, entity id, generation and version are passed to every unwrap, open,
        // seal and wrap, so an envelope stays bound to that one item, generation and version.
        var resource = AadResourceTypes.For(entityType);
        var dataKey = ItemKeys.TryUnwrapDataKey(
            openWith.Span,
            payload.WrappedDataKey,
            resource,
            entityId,
            payload.KeyGeneration,
            (uint)openAtVersion);
        if (dataKey is null)
        {
            return null;
        }

        try
        {
            var plaintext = ItemKeys.TryOpenPayload(
                dataKey,
                payload.Envelope,
                resource,
                entityId,
                payload.DataKeyId,
                payload.KeyGeneration,
                (uint)openAtVersion);
            if (plaintext is null)
            {
                return null;
            }

            // The nested finally blocks wipe the plaintext, and then the old data key, even if
            // Seal throws.
            try
            {
                return Seal(plaintext, sealWith.Span, resource, entityId, generation, (uint)sealAtVersion);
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

    private static EncryptedPayload Seal(
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> vaultKey,
        CryptoSpec.AadResourceType resource,
        Guid entityId,
        uint keyGeneration,
        uint itemVersion)
    {
        // Every reseal gets a fresh data key and id rather than reusing the old one, so the old
        // wrapped key has no part in the new envelope.
        var dataKey = ItemKeys.CreateDataKey();
        try
        {
            var newDataKeyId = Guid.CreateVersion7();
            var envelope = ItemKeys.SealPayload(
                dataKey,
                plaintext,
                resource,
                entityId,
                newDataKeyId,
                keyGeneration,
                itemVersion);
            var wrappedKey = ItemKeys.WrapDataKey(
                dataKey,
                vaultKey,
                resource,
                entityId,
                keyGeneration,
                itemVersion);
            // The data key's memory is wiped below, so the returned payload keeps only the wrapped
            // form.
            return new EncryptedPayload(envelope, wrappedKey, newDataKeyId, keyGeneration, CryptoSpec.CurrentAadVersion);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
