using System;
using System.Security.Cryptography;
using CalraVo.Core.Protocol;

namespace CalraVo.Crypto;

/// <summary>
/// The per-item layer between the vault key and an encrypted value.
///
/// Each item gets its own random data key, and that key is what actually protects the value.
/// Holding the vault key lets you *unwrap* an item's data key — it does not decrypt anything by
/// itself. Individual items can therefore be shared, rotated or revoked without re-encrypting the
/// whole vault, and the vault key never touches a payload directly.
///
/// Two binding choices in this file look like repetition and aren't.
///
/// <para>
/// <b>Wrapping commits to the vault generation.</b> The wrapped key is a one-way function of the
/// vault key, and leaving the generation out would let an author mix a pre-rotation wrap into a
/// post-rotation epoch.
/// </para>
///
/// <para>
/// <b>Payload and wrap carry their own generations.</b> A payload's associated data names the
/// generation it was sealed under, while its wrap is bound to the generation that produced the
/// wrap. Both are needed at once during a rotation.
/// </para>
/// </summary>
public static class ItemKeys
{
    /// <summary>A fresh 256-bit key for protecting one item's payload.</summary>
    public static byte[] CreateDataKey()
    {
        // Taken from the OS cryptographic RNG; each item gets an independent key.
        return RandomNumberGenerator.GetBytes(CryptoSpec.Sizes.DataKeyLength);
    }

    public static byte[] WrapDataKey(
        ReadOnlySpan<byte> dataKey,
        ReadOnlySpan<byte> vaultKey,
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        uint keyGeneration,
        uint itemVersion)
    {
        // Lengths are checked before sealing, so a malformed key throws instead of producing a
        // wrap that could never be opened.
        RequireDataKey(dataKey);
        VaultKeys.RequireVaultKey(vaultKey);

        // The AAD names the resource type, item, vault generation and item version, so a wrap
        // moved to another item or generation fails to open.
        var descriptor = DshAad.ItemDataKey(resourceType, itemId, keyGeneration, itemVersion);
        return DshCrypto.Seal(vaultKey, dataKey, descriptor);
    }

    /// <returns>The data key, or <c>null</c> if the envelope does not open.</returns>
    public static byte[] TryUnwrapDataKey(
        ReadOnlySpan<byte> vaultKey,
        ReadOnlySpan<byte> envelope,
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        uint keyGeneration,
        uint itemVersion)
    {
        VaultKeys.RequireVaultKey(vaultKey);

        var descriptor = DshAad.ItemDataKey(resourceType, itemId, keyGeneration, itemVersion);
        // A null result covers a wrong key, tampered bytes and mismatched AAD alike; the caller
        // cannot tell which.
        var dataKey = DshCrypto.Open(vaultKey, envelope, descriptor);

        if (dataKey is null)
        {
            return null;
        }

        // Right length is as much a part of "valid" as the tag is. A wrap that opens but decodes
        // to the wrong size must not be handed to a caller that will index 32 bytes out of it.
        if (dataKey.Length != CryptoSpec.Sizes.DataKeyLength)
        {
            // The wrong-sized plaintext is wiped before it is discarded.
            CryptographicOperations.ZeroMemory(dataKey);
            return null;
        }

        return dataKey;
    }

    public static byte[] SealPayload(
        ReadOnlySpan<byte> dataKey,
        ReadOnlySpan<byte> plaintext,
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        Guid dataKeyId,
        uint keyGeneration,
        uint itemVersion)
    {
        RequireDataKey(dataKey);

        // The payload AAD also commits to dataKeyId, so a payload only opens under the data key it
        // was sealed with.
        var descriptor = DshAad.ItemPayload(resourceType, itemId, dataKeyId, keyGeneration, itemVersion);
        return DshCrypto.Seal(dataKey, plaintext, descriptor);
    }

    public static byte[] TryOpenPayload(
        ReadOnlySpan<byte> dataKey,
        ReadOnlySpan<byte> envelope,
        CryptoSpec.AadResourceType resourceType,
        Guid itemId,
        Guid dataKeyId,
        uint keyGeneration,
        uint itemVersion)
    {
        RequireDataKey(dataKey);

        var descriptor = DshAad.ItemPayload(resourceType, itemId, dataKeyId, keyGeneration, itemVersion);
        // Returns null when the envelope does not open; unlike the unwrap path, no length check is
        // made on the plaintext.
        return DshCrypto.Open(dataKey, envelope, descriptor);
    }

    private static void RequireDataKey(ReadOnlySpan<byte> dataKey)
    {
        if (dataKey.Length != CryptoSpec.Sizes.DataKeyLength)
        {
            throw new ArgumentException(
                $"A data key is {CryptoSpec.Sizes.DataKeyLength} bytes, got {dataKey.Length}.", nameof(dataKey));
        }
    }
}
