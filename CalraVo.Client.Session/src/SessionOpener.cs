using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Crypto;
using Microsoft.EntityFrameworkCore;
using NSec.Cryptography;

namespace CalraVo.Client.Session;

/// <summary>
/// Turns a passphrase or a remembered device key into an unlocked <see cref="VaultSession"/>.
///
/// This is the only place the client decides how to recover the key material, so the
/// account-recovery and device-remember flows cannot drift apart the way they do when
/// each client rebuilds the unlock sequence on its own.  The platforms keep ownership
/// of UI, prompting and OS secret storage; everything below those is portable.
/// </summary>
public sealed class SessionOpener
{
    private readonly ClientCacheFactory caches;
    private readonly TimeProvider clock;
    private readonly SyncOptions options;

    /// <param name="caches">Factory for short-lived cache contexts; each operation gets its own.</param>
    /// <param name="clock">Time source for record timestamps.</param>
    /// <param name="options">Sync options; <c>null</c> selects the defaults.</param>
    public SessionOpener(ClientCacheFactory caches, TimeProvider clock, SyncOptions? options = null)
    {
        this.caches = caches;
        this.clock = clock;
        this.options = options ?? SyncOptions.Default;
    }

    /// <summary>
    /// Whether this machine can be unlocked at all, and with which KDF parameters.
    /// </summary>
    /// <remarks>
    /// A frontend that wants to prompt for a passphrase only when one is actually needed
    /// reads this first rather than opening the cache itself.
    /// </remarks>
    public Task<StoredUnlockMaterial?> ReadProfileAsync(CancellationToken cancellationToken) =>
        new UnlockStore(caches, clock).ReadAsync(cancellationToken);

    /// <summary>Unlocks with the account passphrase.</summary>
    public async Task<UnlockOutcome> UnlockAsync(string passphrase, CancellationToken cancellationToken)
    {
        // An empty passphrase throws ArgumentException rather than producing a WrongPassphrase
        // outcome.
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        StoredUnlockMaterial? profile = await ReadProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            return new UnlockOutcome(
                UnlockStatus.NotEnrolled,
                null,
                "This machine is not enrolled yet. Sign in to a CalraVo server to set it up.");
        }

        if (!TryReadKdf(profile, out Argon2Profile kdf))
        {
            return new UnlockOutcome(
                UnlockStatus.UnsupportedKdf,
                null,
                "The stored key derivation settings ('" + profile.KdfParameters.Algorithm +
                "') are not supported by this version. Update CalraVo.");
        }

        // A null bundle only says the wrapped key did not open with this passphrase. Wrong input
        // and damaged data look the same here.
        UserSecretBundle? bundle = OpenBundle(profile, passphrase, kdf, out LocalCacheProtector? protector);
        if (bundle is null)
        {
            return new UnlockOutcome(
                UnlockStatus.WrongPassphrase,
                null,
                "That passphrase did not open the vault.");
        }

        try
        {
            // OpenBundle sets protector whenever it returns a bundle, so the null-forgiving
            // operator holds on this path.
            return await BuildSessionAsync(profile, bundle, protector!, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Only reached when BuildSessionAsync threw, in which case it transferred no
            // ownership: protector and bundle are still ours to release.  After a
            // successful build these statements are skipped and the returned session owns
            // the material.
            protector!.Dispose();
            bundle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Unlocks with the device key this machine released, still sealed under its hardware.
    /// </summary>
    /// <remarks>
    /// There is deliberately no fallback here: when the device key no longer opens the
    /// vault, the outcome says so, and the frontend can drop back to prompting for the
    /// passphrase.
    /// </remarks>
    public async Task<UnlockOutcome> UnlockWithDeviceAsync(
        IDeviceKeyStore deviceKeys,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceKeys);

        StoredUnlockMaterial? profile = await ReadProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            return new UnlockOutcome(
                UnlockStatus.NotEnrolled,
                null,
                "This machine is not enrolled yet. Sign in to a CalraVo server to set it up.");
        }

        // This is checked before the device store is asked for material, so no key is loaded when
        // nothing here could use it.
        byte[]? wrap = profile.DeviceWrappedPrivateKey;
        if (wrap is null)
        {
            return new UnlockOutcome(
                UnlockStatus.NoDeviceKey,
                null,
                "This machine has no device key registered. Unlock with your passphrase.");
        }

        byte[]? material = await deviceKeys.TryLoadAsync(cancellationToken).ConfigureAwait(false);
        if (material is null)
        {
            return new UnlockOutcome(
                UnlockStatus.DeviceKeyUnavailable,
                null,
                "This machine did not release its device key. Unlock with your passphrase.");
        }

        return await OpenWithDeviceAsync(profile, wrap, material, cancellationToken).ConfigureAwait(false);
    }

    private async Task<UnlockOutcome> OpenWithDeviceAsync(
        StoredUnlockMaterial profile,
        byte[] wrap,
        byte[] material,
        CancellationToken cancellationToken)
    {
        UserSecretBundle? bundle;
        try
        {
            bundle = OpenSealedBundle(profile, wrap, material);
        }
        finally
        {
            // ZeroMemory is unconditional, so a failed open cannot leave the raw device
            // key sitting in memory the caller has already moved on from.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
        }

        // Null covers both a wrongly sized device key and a key that did not open the sealed
        // bundle.
        if (bundle is null)
        {
            return new UnlockOutcome(
                UnlockStatus.DeviceKeyRejected,
                null,
                "This machine's device key no longer opens the vault. Unlock with your passphrase; "
                + "the device can then be registered again.");
        }

        // Unlike the passphrase path, the protector is derived here, after the bundle is open. If
        // this line throws, nothing disposes the bundle.
        LocalCacheProtector protector = LocalCacheProtector.From(bundle);
        try
        {
            return await BuildSessionAsync(profile, bundle, protector, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // BuildSessionAsync transferred no ownership when it threw (see UnlockAsync).
            protector.Dispose();
            bundle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a device-sealed bundle, or returns <c>null</c> when the device key does not match.
    /// </summary>
    private static UserSecretBundle? OpenSealedBundle(StoredUnlockMaterial profile, byte[] wrap, byte[] material)
    {
        // A raw X25519 private key is 32 bytes. Any other length is reported as a non-matching
        // device key (null) instead of letting Key.Import fail.
        if (material.Length != KeyAgreementAlgorithm.X25519.PrivateKeySize)
        {
            return null;
        }

        using Key deviceKey = Key.Import(
            KeyAgreementAlgorithm.X25519,
            material,
            KeyBlobFormat.RawPrivateKey);

        // Both unlock paths build this descriptor from the same user id and key generation.
        AadDescriptor aad = DshAad.UserSecretBundle(profile.UserId, profile.KeyGeneration);
        return UserSecretBundle.TryOpenSealed(deviceKey, wrap, aad);
    }

    private static UserSecretBundle? OpenBundle(
        StoredUnlockMaterial profile,
        string passphrase,
        Argon2Profile kdf,
        out LocalCacheProtector? protector)
    {
        protector = null;
        using MasterKey masterKey = MasterKey.Derive(passphrase, profile.KdfParameters.Salt, kdf);

        AadDescriptor aad = DshAad.UserSecretBundle(profile.UserId, profile.KeyGeneration);
        UserSecretBundle? bundle = masterKey.TryOpenBundle(profile.WrappedPrivateKey, aad);
        if (bundle is null)
        {
            return null;
        }

        try
        {
            protector = LocalCacheProtector.From(bundle);
            return bundle;
        }
        catch
        {
            // Derived while the master key is in scope, so it outlives it.
            bundle.Dispose();
            throw;
        }
    }

    private async Task<UnlockOutcome> BuildSessionAsync(
        StoredUnlockMaterial profile,
        UserSecretBundle bundle,
        LocalCacheProtector protector,
        CancellationToken cancellationToken)
    {
        // If listing throws, the keyring does not exist yet, and the caller still releases
        // protector and bundle.
        IReadOnlyList<StoredVault> vaults = await new VaultStore(caches, clock).ListAsync(cancellationToken).ConfigureAwait(false);

        VaultKeyring keyring = VaultKeyring.Open(bundle, vaults);
        try
        {
            // The first vault in the order ListAsync returns that the keyring can read becomes the
            // open vault. Reordering that list changes which vault a session starts on.
            StoredVault? open = vaults.FirstOrDefault(vault => keyring.CanRead(vault.VaultId));
            if (open is null)
            {
                // No session takes ownership on this path, so all three are released here before
                // returning. The caller's catch is not reached, so nothing is disposed twice.
                keyring.Dispose();
                protector.Dispose();
                bundle.Dispose();
                return new UnlockOutcome(
                    UnlockStatus.NoReadableVault,
                    null,
                    vaults.Count == 0
                        ? "No vaults are cached on this machine yet. Sign in to synchronise them."
                        : "Your key does not open any cached vault. It was probably rotated; "
                          + "a member with sharing rights needs to re-issue your access.");
            }

            var session = new VaultSession(profile, vaults, open.VaultId, bundle, protector, keyring, caches, clock, options);
            return new UnlockOutcome(UnlockStatus.Unlocked, session, "Unlocked '" + open.Name + "'.");
        }
        catch
        {
            // Only the keyring is released here. Protector and bundle are left to the caller's
            // catch, so each is disposed exactly once when the VaultSession constructor throws.
            keyring.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the stored KDF parameters, refusing to guess at anything unfamiliar.
    /// </summary>
    private static bool TryReadKdf(StoredUnlockMaterial profile, out Argon2Profile kdf)
    {
        // This assignment only satisfies the out parameter. Callers read kdf only when the method
        // returns true.
        kdf = Argon2Profile.PassphraseDefault;
        // The comparison is ordinal and case-sensitive, so "Argon2id" counts as unsupported.
        if (!string.Equals(profile.KdfParameters.Algorithm, "argon2id", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            kdf = Argon2Profile.FromStoredParameters(
                profile.KdfParameters.MemoryKibibytes,
                profile.KdfParameters.Passes,
                profile.KdfParameters.Parallelism);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // A future server handing us cost figures this client will not accept is the
            // same situation as an algorithm it does not know: unusable, and worth
            // saying so.
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }
}
