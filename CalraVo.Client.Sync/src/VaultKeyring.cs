using System.Security.Cryptography;
using CalraVo.Client.Storage;
using CalraVo.Crypto;

namespace CalraVo.Client.Sync;

/// <summary>
/// The client's live map from a vault to every content key it can open, by generation.
/// </summary>
/// <remarks>
/// Nothing here touches the network or the host. It is pure bookkeeping over bytes a caller
/// supplies.
/// </remarks>
public sealed class VaultKeyring : IDisposable
{
    private bool disposed;

    /// <summary>
    /// Vault id to generation to key bytes. The ring takes ownership of each array and zeroes it
    /// when it is replaced, when its vault is forgotten, or when the ring is disposed.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<uint, byte[]>> keys = new();

    /// <summary>The generation each vault is currently encrypted under, where it is known.</summary>
    private readonly Dictionary<Guid, uint> generations = new();

    /// <summary>
    /// Instances come only from Open.
    /// </summary>
    private VaultKeyring() { }

    /// <summary>The vaults whose current generation's key could not be opened.</summary>
    public IReadOnlyList<Guid> Unopened { get; private set; } = [];

    /// <summary>
    /// Opens every key in a vault's stored open set and admits each that opens.
    /// </summary>
    public static VaultKeyring Open(UserSecretBundle bundle, IReadOnlyList<StoredVault> vaults)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(vaults);

        var ring = new VaultKeyring();
        var unopened = new List<Guid>();
        try
        {
            foreach (var vault in vaults)
            {
                // Prior generations are tried before the current wrap is checked, so older keys
                // are held even for a vault that ends up in Unopened.
                ring.OpenPriorWraps(bundle, vault);

                if (vault.WrappedVaultKey is null)
                {
                    unopened.Add(vault.VaultId);
                    continue;
                }

                var key = VaultKeys.TryUnwrap(
                    bundle.EncryptionKey,
                    vault.WrappedVaultKey,
                    vault.VaultId,
                    vault.KeyGeneration);
                if (key is null)
                {
                    unopened.Add(vault.VaultId);
                    continue;
                }

                ring.Adopt(vault.VaultId, key, vault.KeyGeneration);
            }

            // Unopened is assigned only once the loop finishes, so a ring that throws never
            // exposes a partial list.
            ring.Unopened = unopened;
            return ring;
        }
        catch
        {
            // Zeroes every key admitted before the failure, since the caller never receives the
            // ring.
            ring.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Adopts a key as the vault's current key, leaving every other generation's key in place.
    /// </summary>
    public void Adopt(Guid vaultId, byte[] vaultKey, uint keyGeneration)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(vaultKey);

        // Store runs before Promote so the vault is never current at a generation that has no key.
        Store(vaultId, vaultKey, keyGeneration);
        Promote(vaultId, keyGeneration);
    }

    /// <summary>
    /// Holds an older generation's key without making it current.
    /// </summary>
    public void AdoptPrior(Guid vaultId, byte[] vaultKey, uint keyGeneration)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(vaultKey);

        Store(vaultId, vaultKey, keyGeneration);
    }

    /// <summary>
    /// Attempts every key in one vault's stored open set, and stores each that opens.
    /// </summary>
    /// <remarks>
    /// Returns whether the current generation's key could be opened.
    /// </remarks>
    public bool TryAdmit(UserSecretBundle bundle, StoredVault vault)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(vault);

        // Prior wraps are opened even when the current wrap is missing or fails.
        OpenPriorWraps(bundle, vault);

        if (vault.WrappedVaultKey is null)
        {
            return false;
        }

        // Already held for this generation: make it current without unwrapping it again.
        if (Held(vault.VaultId, vault.KeyGeneration) is not null)
        {
            Promote(vault.VaultId, vault.KeyGeneration);
            return true;
        }

        var key = VaultKeys.TryUnwrap(
            bundle.EncryptionKey,
            vault.WrappedVaultKey,
            vault.VaultId,
            vault.KeyGeneration);
        if (key is null)
        {
            return false;
        }

        Adopt(vault.VaultId, key, vault.KeyGeneration);
        return true;
    }

    /// <summary>
    /// Records that a vault's current key could not be opened.
    /// </summary>
    public void MarkUnreadable(Guid vaultId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Only the current marker is dropped. Held keys stay, so TryGetAt still works while
        // CanRead and TryGet report false.
        generations.Remove(vaultId);
        if (!Unopened.Contains(vaultId))
        {
            // A new list is built rather than mutating the old one, so an Unopened list read
            // earlier never changes under its reader.
            Unopened = [.. Unopened, vaultId];
        }
    }

    /// <summary>
    /// Deletes one vault's key generations from this live client and forgets the vault id.
    /// </summary>
    /// <remarks>
    /// This is only the memory side of separation. It does not talk to the server, update
    /// sync state, or remove stored encrypted envelopes.
    /// </remarks>
    public void Forget(Guid vaultId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        generations.Remove(vaultId);
        // The vault leaves Unopened even when no keys were held, which is why this runs before the
        // early return.
        Unopened = [.. Unopened.Where(id => id != vaultId)];
        if (!keys.Remove(vaultId, out var held))
        {
            return;
        }

        foreach (var key in held.Values)
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Gets a vault's current key, where this client holds it and it has been opened.
    /// </summary>
    public bool TryGet(Guid vaultId, out ReadOnlyMemory<byte> vaultKey, out uint keyGeneration)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (generations.TryGetValue(vaultId, out var generation)
            && Held(vaultId, generation) is { } key)
        {
            // This wraps the held array without copying it, so the bytes read as zeros once the
            // vault is forgotten or the ring is disposed.
            vaultKey = key;
            keyGeneration = generation;
            return true;
        }

        vaultKey = default;
        keyGeneration = 0;
        return false;
    }

    /// <summary>
    /// Gets the key held for one generation, which the client may hold without it yet being the
    /// vault's current key.
    /// </summary>
    public bool TryGetAt(Guid vaultId, uint keyGeneration, out ReadOnlyMemory<byte> vaultKey)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Held(vaultId, keyGeneration) is { } key)
        {
            vaultKey = key;
            return true;
        }

        vaultKey = default;
        return false;
    }

    /// <summary>The key generations this client holds for one vault, ascending.</summary>
    public IReadOnlyList<uint> GenerationsHeld(Guid vaultId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return keys.TryGetValue(vaultId, out var held)
            ? [.. held.Keys.Order()]
            : [];
    }

    /// <summary>Whether the vault's current key generation is held.</summary>
    public bool CanRead(Guid vaultId) =>
        !disposed
        && generations.TryGetValue(vaultId, out var generation)
        && Held(vaultId, generation) is not null;

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeat calls do nothing.
        if (disposed)
        {
            return;
        }

        disposed = true;
        foreach (var held in keys.Values)
        {
            foreach (var key in held.Values)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }

        keys.Clear();
        generations.Clear();
    }

    /// <summary>
    /// Tries every prior key wrap a vault's sync carries that is not already held, and holds
    /// each that opens.
    /// </summary>
    private void OpenPriorWraps(UserSecretBundle bundle, StoredVault vault)
    {
        // A null prior set counts as empty. Failed unwraps are skipped quietly and never reach
        // Unopened.
        foreach (var prior in vault.PriorKeyWraps ?? [])
        {
            // Held generations are not unwrapped again, so Store never zeroes a key that is
            // already held.
            if (Held(vault.VaultId, prior.KeyGeneration) is not null)
            {
                continue;
            }

            var priorBytes = VaultKeys.TryUnwrap(
                bundle.EncryptionKey,
                prior.WrappedKey,
                vault.VaultId,
                prior.KeyGeneration);
            if (priorBytes is not null)
            {
                AdoptPrior(vault.VaultId, priorBytes, prior.KeyGeneration);
            }
        }
    }

    private byte[]? Held(Guid vaultId, uint keyGeneration) =>
        keys.TryGetValue(vaultId, out var held) && held.TryGetValue(keyGeneration, out var key)
            ? key
            : null;

    private void Store(Guid vaultId, byte[] vaultKey, uint keyGeneration)
    {
        if (!keys.TryGetValue(vaultId, out var held))
        {
            held = new Dictionary<uint, byte[]>();
            keys[vaultId] = held;
        }

        if (held.TryGetValue(keyGeneration, out var replaced))
        {
            // Zeroes the outgoing key so its bytes do not linger once it is no longer referenced.
            CryptographicOperations.ZeroMemory(replaced);
        }

        held[keyGeneration] = vaultKey;
    }

    private void Promote(Guid vaultId, uint keyGeneration)
    {
        generations[vaultId] = keyGeneration;
        // A vault with a current key is readable, so it must not stay listed as unopened.
        Unopened = [.. Unopened.Where(id => id != vaultId)];
    }
}

/// <summary>
/// Reports that the client holds no readable key for a vault.
/// </summary>
public sealed class VaultUnreadableException(Guid vaultId)
    : InvalidOperationException($"Client has no stored key for vault {vaultId:D}.")
{
    /// <summary>The unreadable vault.</summary>
    public Guid VaultId { get; } = vaultId;
}
