using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Client.Storage;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Session;

/// <summary>
/// Moves a freshly signed-in account from the server's state to a locally cached profile. Two outcomes are possible: the account
/// has never been enrolled and the user must be asked for a passphrase, or its key material is already on the server and only
/// needs mirroring locally. Both paths end with the same cache being recorded.
/// </summary>
public sealed class AccountProvisioner
{
    private readonly IAccountApi api;
    private readonly IKeyBindingAuthorizer keyBinding;
    private readonly ClientCacheFactory caches;
    private readonly TimeProvider clock;
    private readonly Argon2Profile? passphraseProfile;

    public AccountProvisioner(
        IAccountApi api,
        IKeyBindingAuthorizer keyBinding,
        ClientCacheFactory caches,
        TimeProvider clock,
        Argon2Profile? passphraseProfile = null)
    {
        this.api = api;
        this.keyBinding = keyBinding;
        this.caches = caches;
        this.clock = clock;
        this.passphraseProfile = passphraseProfile;
    }

    /// <summary>Fetches the account, caches it when it is enrolled and reports whether it is.</summary>
    public async Task<ProvisionOutcome> RefreshAsync(string serverUrl, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);

        var me = await api.GetMeAsync(cancellationToken).ConfigureAwait(false);
        // Returns before anything is cached, because an unenrolled account has no wrapped key to
        // store. Any profile cached earlier is left as it was.
        if (me.EnrollmentRequired)
        {
            return new ProvisionOutcome(ProvisionStatus.EnrollmentRequired, me, RecoveryCode: null,
                "This account has no vault key yet. Choose a passphrase to create one.");
        }

        await CacheAsync(serverUrl, me, cancellationToken).ConfigureAwait(false);
        return new ProvisionOutcome(ProvisionStatus.Ready, me, RecoveryCode: null, "Signed in. Unlock with your vault passphrase.");
    }

    /// <summary>Creates the account's vault key, binds it to this device and caches the result.</summary>
    public async Task<ProvisionOutcome> EnrollAsync(string serverUrl, string passphrase, string deviceName, string vaultName,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        // Only emptiness is rejected here; ClientEnrollment refuses a passphrase made only of spaces.
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        var me = await api.GetMeAsync(cancellationToken).ConfigureAwait(false);
        // Enrolment is decided by the server, not by the caller. An already enrolled account is
        // cached and the passphrase is ignored, so no second vault key is created.
        if (!me.EnrollmentRequired)
        {
            await CacheAsync(serverUrl, me, cancellationToken).ConfigureAwait(false);
            return new ProvisionOutcome(ProvisionStatus.Ready, me, RecoveryCode: null, "This account was already enrolled. Unlock with your existing vault passphrase.");
        }

        var enrollment = new ClientEnrollment(api, keyBinding, clock, passphraseProfile);
        var outcome = await enrollment.EnrollAsync(me, passphrase, deviceName, vaultName, bindThisDevice: false, cancellationToken).ConfigureAwait(false);
        // The bundle and the vault key are released in the finally block whether the reload or the
        // caching succeeds or throws.
        try
        {
            // Reload rather than trust the pre-enrollment snapshot.
            var enrolled = await api.GetMeAsync(cancellationToken).ConfigureAwait(false);
            await CacheAsync(serverUrl, enrolled, cancellationToken).ConfigureAwait(false);

            return new ProvisionOutcome(ProvisionStatus.Ready, enrolled, outcome.RecoveryCode,
                "Your vault was created. Write the recovery code down before continuing.");
        }
        finally
        {
            outcome.Bundle.Dispose();
            // Overwrites the vault key bytes in place so they do not stay in memory after this
            // call.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(outcome.PersonalVaultKey.AsSpan());
        }
    }

    private async Task CacheAsync(string serverUrl, MeResponse me, CancellationToken cancellationToken)
    {
        // Checked before anything is written. A rejected response leaves the existing cache
        // untouched instead of storing a profile that could not be unlocked.
        if (me.WrappedPrivateKey is null || me.KdfParameters is null || me.KeyGeneration is null)
        {
            throw new InvalidOperationException(
                "The server reported an enrolled account without the material needed to unlock it. Refusing to cache a profile that could never be opened.");
        }

        var unlockStore = new UnlockStore(caches, clock);
        await unlockStore.SaveAsync(
            new StoredUnlockMaterial(serverUrl, me.UserId, me.Issuer, me.Subject, me.Email, me.DisplayName,
                (uint)me.KeyGeneration.Value, me.WrappedPrivateKey, me.KdfParameters, clock.GetUtcNow()),
            cancellationToken).ConfigureAwait(false);

        var vaults = new VaultStore(caches, clock);
        // The server's vault summaries are fully projected into a list before the store is called.
        var cached = new List<StoredVault>();
        cached.AddRange(me.Vaults.Select(ToStored));

        await vaults.ReplaceAllAsync(cached, cancellationToken).ConfigureAwait(false);
    }

    private static StoredVault ToStored(VaultSummary summary)
        => new(summary.VaultId, summary.Name, summary.IsPersonal, summary.TeamId,
            summary.KeyGeneration, summary.Permissions, summary.WrappedVaultKey, summary.RekeyRequired, summary.PriorKeyWraps);
}

/// <summary>What <see cref="AccountProvisioner"/> found and what the application should show next.</summary>
public sealed record ProvisionOutcome(ProvisionStatus Status, MeResponse Me, string? RecoveryCode, string Message);
