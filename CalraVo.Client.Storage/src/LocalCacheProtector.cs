using System.Security.Cryptography;
using CalraVo.Crypto;

namespace CalraVo.Client.Storage;

/// <summary>
/// Seals the local cache's plaintext fields under a key derived from the account's user secrets,
/// so a copied cache reveals nothing without them.
/// </summary>
/// <remarks>
/// Every sealed field is bound, through its AAD, to the resource type and record id it belongs to,
/// so moving a sealed value between rows, or between tables, makes it refuse to open.
/// </remarks>
public sealed class LocalCacheProtector : IDisposable
{
    private bool disposed;
    /// <summary>
    /// Filled once from the secret bundle and wiped by Dispose, so the key lives only as long as
    /// this protector.
    /// </summary>
    private readonly byte[] key = new byte[32];

    private LocalCacheProtector(UserSecretBundle bundle)
    {
        bundle.DeriveLocalCacheKey(key);
    }

    /// <summary>Binds a protector to the caller's resolved secrets.</summary>
    public static LocalCacheProtector From(UserSecretBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return new LocalCacheProtector(bundle);
    }

    /// <summary>
    /// Seals plaintext under the cache key, bound to the resource type and record id.
    /// </summary>
    public byte[] Protect(CryptoSpec.AadResourceType resourceType, Guid recordId, ReadOnlySpan<byte> plaintext)
    {
        // Checked before every use so that a disposed instance fails loudly instead of sealing
        // under the wiped key.
        ObjectDisposedException.ThrowIf(disposed, this);
        var aad = DshAad.LocalCache(resourceType, recordId);
        return DshCrypto.Seal(key, plaintext, in aad);
    }

    /// <summary>
    /// Opens a value sealed by <see cref="Protect"/>, or returns <see langword="null"/> when it was
    /// sealed under a different key or bound to a different resource type or record id.
    /// </summary>
    public byte[]? TryUnprotect(CryptoSpec.AadResourceType resourceType, Guid recordId, ReadOnlySpan<byte> envelope)
    {
        // Same check as in Protect: after disposal the key is all zeros and must not be used to
        // open anything.
        ObjectDisposedException.ThrowIf(disposed, this);
        var aad = DshAad.LocalCache(resourceType, recordId);
        return DshCrypto.Open(key, envelope, in aad);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose may be called more than once. Only the first call wipes the key.
        if (disposed)
        {
            return;
        }

        disposed = true;
        CryptographicOperations.ZeroMemory(key);
    }
}
