/*
 * Rebuilds EncryptedPayload values from nullable cache columns, for both the current and the
 * ancestor version of an outbox row.
 */
using CalraVo.Contracts;

namespace CalraVo.Client.Storage;

// Rows are decrypted with their own stored columns; push rebuilds exactly what was sealed.
internal static class CacheMapping
{
    /// <summary>
    /// Yields null unless envelope, wrapped key and key id are all non-null; generation and AAD
    /// version are passed through unchecked.
    /// </summary>
    internal static EncryptedPayload? ToPayload(
        byte[]? envelope,
        byte[]? wrappedDataKey,
        Guid? dataKeyId,
        uint keyGeneration,
        byte aadVersion) =>
        envelope is not null && wrappedDataKey is not null && dataKeyId is { } key
            ? new EncryptedPayload(envelope, wrappedDataKey, key, keyGeneration, aadVersion)
            : null;

    internal static EncryptedPayload? ToAncestorPayload(OutboxRow row) =>
        ToPayload(
            row.AncestorPayload,
            row.AncestorWrappedDataKey,
            row.AncestorDataKeyId,
            row.AncestorKeyGeneration ?? 0,
            row.AncestorAadVersion ?? 0);
}
