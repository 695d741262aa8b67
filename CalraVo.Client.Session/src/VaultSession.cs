using System.Security.Cryptography;
using CalraVo.Client.Api;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;
using CalraVo.Client.Storage;
using CalraVo.Client.Sync;
using CalraVo.Contracts;
using CalraVo.Crypto;
using NSec.Cryptography;

namespace CalraVo.Client.Session;

/// <summary>
/// Everything the client knows once a person has signed in: the open local store, the keys that
/// read each vault they can reach, and the repositories that read and write it. Dispose it when
/// the app closes.
/// </summary>
public sealed class VaultSession : IAsyncDisposable
{
    readonly UserSecretBundle bundle;
    readonly LocalCacheProtector protector;
    readonly VaultKeyring keyring;
    readonly TimeProvider clock;
    readonly SyncOptions options;
    readonly ActivityRecorder activity;
    bool disposed;

    internal VaultSession(
        StoredUnlockMaterial profile,
        IReadOnlyList<StoredVault> vaults,
        Guid activeVaultId,
        UserSecretBundle bundle,
        LocalCacheProtector protector,
        VaultKeyring keyring,
        ClientCacheFactory caches,
        TimeProvider clock,
        SyncOptions options)
    {
        Profile = profile;
        Vaults = vaults;
        ActiveVaultId = activeVaultId;
        this.bundle = bundle;
        this.protector = protector;
        this.keyring = keyring;
        this.clock = clock;
        this.options = options;

        Items = new ItemStore(caches, protector);
        Outbox = new OutboxStore(caches, protector, clock);
        SyncState = new SyncStateStore(caches);
        Conflicts = new ConflictStore(caches, protector, clock);
        Vault = new VaultStore(caches, clock);
        Unlock = new UnlockStore(caches, clock);
        // Remembered sign-ins are scoped to this profile's user id.
        SignIn = new RememberedSignInStore(caches, protector, profile.UserId, clock);
        SpelunkSignIns = new SpelunkSignInStore(caches, protector, clock);
        // The log repositories take no recorder, so writing a log entry never records activity of
        // its own.
        ConnectionLog = new ConnectionLogRepository(Items, Outbox, keyring);
        ActivityLog = new ActivityLogRepository(Items, Outbox, keyring);

        // The recorder tags activity with the active vault, this user and the machine name. The
        // repositories below take it, so their changes are logged.
        activity = new ActivityRecorder(ActivityLog, activeVaultId, profile.UserId, Environment.MachineName, clock);
        Hosts = new HostRepository(Items, Outbox, keyring, activity);
        SshKeys = new SshKeyRepository(Items, Outbox, keyring, activity);
        Credentials = new CredentialRepository(Items, Outbox, keyring, activity);
        KnownHosts = new KnownHostRepository(Items, Outbox, keyring, activity);
        HostGroups = new HostGroupRepository(Items, Outbox, keyring, activity);
        Tags = new TagRepository(Items, Outbox, keyring, activity);
        Snippets = new SnippetRepository(Items, Outbox, keyring, activity);
        ObjectStores = new ObjectStoreRepository(Items, Outbox, keyring, activity);
    }

    /// <summary>The person signed in and this device.</summary>
    public StoredUnlockMaterial Profile { get; }

    /// <summary>
    /// Every vault the profile belongs to, including ones whose keys this device doesn't hold.
    /// <see cref="ReadableVaults"/> is the subset this session can actually read.
    /// </summary>
    public IReadOnlyList<StoredVault> Vaults { get; private set; }

    /// <summary>Which vault new records go to.</summary>
    public Guid ActiveVaultId { get; }

    /// <summary>
    /// The vaults this session can actually read and write: those in the vault list whose key the
    /// keyring holds. <see cref="UnreadableVaults"/> is the rest.
    /// </summary>
    public IEnumerable<StoredVault> ReadableVaults =>
        Vaults.Where(vault => keyring.CanRead(vault.VaultId));

    public HostRepository Hosts { get; }
    public SshKeyRepository SshKeys { get; }
    public CredentialRepository Credentials { get; }
    public KnownHostRepository KnownHosts { get; }
    public HostGroupRepository HostGroups { get; }
    public TagRepository Tags { get; }
    public SnippetRepository Snippets { get; }
    public ObjectStoreRepository ObjectStores { get; }
    public ConnectionLogRepository ConnectionLog { get; }
    public ActivityLogRepository ActivityLog { get; }

    /// <summary>Vaults listed for the profile that the keyring could not open on this device.</summary>
    public IReadOnlyList<Guid> UnreadableVaults => keyring.Unopened;

    internal ItemStore Items { get; }
    internal OutboxStore Outbox { get; }
    internal SyncStateStore SyncState { get; }
    internal ConflictStore Conflicts { get; }
    internal VaultStore Vault { get; }
    internal UnlockStore Unlock { get; }
    internal RememberedSignInStore SignIn { get; }
    public SpelunkSignInStore SpelunkSignIns { get; }

    /// <summary>Remember the refresh token on this device so the next session can re-establish
    /// itself without a password prompt. A sign-in that issued no refresh token cannot be
    /// remembered, so any token kept from an earlier one is forgotten instead.</summary>
    public Task RememberSignInAsync(string? refreshToken, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return string.IsNullOrWhiteSpace(refreshToken)
            ? SignIn.ForgetAsync(cancellationToken)
            : SignIn.SaveAsync(refreshToken, cancellationToken);
    }

    public Task<string?> ReadRememberedSignInAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return SignIn.ReadAsync(cancellationToken);
    }

    public Task ForgetSignInAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return SignIn.ForgetAsync(cancellationToken);
    }

    /// <summary>
    /// Run one sync of one vault.
    /// </summary>
    public Task<SyncReport> SyncAsync(ISyncApi api, Guid vaultId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);
        return new SyncEngine(api, Items, Outbox, SyncState, Conflicts, keyring, clock, options)
            .SyncAsync(vaultId, cancellationToken);
    }

    /// <summary>
    /// Finish a rekey for one vault: re-wrap the records sealed under an old key at its current
    /// generation.
    /// </summary>
    public Task<ResealReport> ResealVaultAsync(ISyncApi api, Guid vaultId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);
        return new VaultResealer(api, Items, Outbox, keyring, clock, options).ResealAsync(vaultId, cancellationToken);
    }

    /// <summary>
    /// Sync every vault this device can read, one after another. Unlike <see cref="SyncAsync"/>,
    /// this reports per vault: a vault whose sync fails is recorded in its entry rather than
    /// rethrown and aborting the rest. Vaults that cannot be read from this device (see
    /// <see cref="UnreadableVaults"/>) are not attempted.
    /// </summary>
    public async Task<IReadOnlyList<VaultSyncReport>> SyncAllAsync(ISyncApi api, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);

        var reports = new List<VaultSyncReport>();
        // The readable list is copied first, so a Vaults refresh during the loop does not disturb
        // the enumeration.
        foreach (var vault in ReadableVaults.ToList())
        {
            try
            {
                var report = await SyncAsync(api, vault.VaultId, cancellationToken).ConfigureAwait(false);
                reports.Add(new VaultSyncReport(vault.VaultId, vault.Name, report, null));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                reports.Add(new VaultSyncReport(vault.VaultId, vault.Name, null, exception));
            }
        }
        return reports;
    }

    /// <summary>
    /// Register this device with the server and remember its key here, so the next sign-in is
    /// unattended. A registration retires the device registered here before it.
    /// </summary>
    public async Task<bool> RegisterDeviceAsync(
        IAccountApi api,
        IDeviceKeyStore deviceKeys,
        string deviceName,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(deviceKeys);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

        // Without a usable device key store the device is not registered at all, and the caller
        // gets false rather than an exception.
        if (!await deviceKeys.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            return false;

        using var device = Key.Create(KeyAgreementAlgorithm.X25519, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        });
        var publicKey = device.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var aad = DshAad.UserSecretBundle(Profile.UserId, Profile.KeyGeneration);
        // The bundle is sealed to the fresh device public key and bound to this user and key
        // generation by the AAD, so it opens only for this user, at this generation, with the
        // private key saved next.
        var sealedBundle = bundle.SealTo(publicKey, aad);
        // The raw private key is exported only so the device key store can hold it; the buffer is
        // wiped in the finally below whether or not the save succeeds.
        var privateKey = device.Export(NSec.Cryptography.KeyBlobFormat.RawPrivateKey);

        try
        {
            // The private key is stored before the server hears of the device, so a failed save
            // leaves nothing registered that this device could not open.
            await deviceKeys.SaveAsync(privateKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }

        // Whatever this device registered before is retired now rather than left standing.
        var previous = (await Unlock.ReadAsync(cancellationToken).ConfigureAwait(false))?.DeviceId;

        var registered = await api.RegisterDeviceAsync(
            new RegisterDeviceRequest(deviceName, publicKey, sealedBundle), cancellationToken)
            .ConfigureAwait(false);

        // The old device is revoked only when the server assigned a different id; revoking the id
        // just returned would retire the new registration.
        if (previous is { } existing && existing != registered.DeviceId)
            await api.RevokeDeviceAsync(existing, cancellationToken).ConfigureAwait(false);

        // The local record is updated last, so a failure in registration or revocation leaves the
        // earlier device id in place.
        await Unlock.AttachDeviceAsync(registered.DeviceId, sealedBundle, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Forget this device's keys locally and retire it from the account. Without an API the
    /// server step is skipped.
    /// </summary>
    public async Task<DeviceRevocation> ForgetDeviceAsync(
        IAccountApi? api,
        IDeviceKeyStore deviceKeys,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(deviceKeys);

        // The local device key is forgotten first, so even if the server revocation below fails,
        // this device can no longer unlock unattended.
        await deviceKeys.ForgetAsync(cancellationToken).ConfigureAwait(false);

        var stored = await Unlock.ReadAsync(cancellationToken).ConfigureAwait(false);
        // The stored record is read before it is detached, because the device id is needed
        // afterwards to revoke it on the server.
        await Unlock.DetachDeviceAsync(cancellationToken).ConfigureAwait(false);

        // When no device was ever registered here, there is nothing to revoke, even if an API was
        // supplied.
        if (stored?.DeviceId is not { } deviceId)
            return DeviceRevocation.NothingRegistered;

        if (api is null)
            return DeviceRevocation.LocalOnly;

        await api.RevokeDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false);
        return DeviceRevocation.Complete;
    }

    /// <summary>The conflicts awaiting acknowledgement, surfaced for the UI to show plainly.</summary>
    public async Task<IReadOnlyList<ConflictNotice>> ReadConflictsAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Only conflicts in the active vault are listed.
        var stored = await Conflicts.ListAsync(ActiveVaultId, includeAcknowledged: false, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var notices = new List<ConflictNotice>();
        notices.AddRange(stored.Select(Describe));
        return notices;
    }

    /// <summary>The person's answer to one: clear it from this device's list.</summary>
    public Task<bool> AcknowledgeConflictAsync(Guid conflictId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return Conflicts.AcknowledgeAsync(conflictId, cancellationToken);
    }

    /// <summary>
    /// Changes this device has made that the server hasn't accepted yet. Log entries don't count:
    /// the person made no change for those.
    /// </summary>
    public async Task<int> PendingChangeCountAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        var pending = await Outbox.ListAllAsync(ActiveVaultId, cancellationToken).ConfigureAwait(false);
        // Only the active vault's outbox is counted, and log entries are excluded because the
        // person made no change for them.
        return pending.Count(operation => operation.EntityType is not (SyncEntityType.ActivityLogEntry
            or SyncEntityType.ConnectionLogEntry));
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;
        // The flag is set before any awaited disposal, so a second call returns at once instead of
        // disposing twice.
        disposed = true;

        // The recorder is closed before the keys its writes depend on are.
        await activity.DisposeAsync().ConfigureAwait(false);
        // The keys are disposed only after the recorder has closed, because its writes need the
        // keyring.
        keyring.Dispose();
        protector.Dispose();
        bundle.Dispose();
    }

    static ConflictNotice Describe(StoredConflict conflict)
    {
        // Detail that cannot be read still yields a notice with a fixed summary and no fields, so
        // the conflict stays visible and can be acknowledged.
        var detail = ConflictDetails.TryRead(conflict.Detail);
        return new ConflictNotice(
            conflict.Id,
            conflict.EntityId,
            conflict.Kind,
            detail?.Summary ?? "The details of this conflict could not be read.",
            detail?.Fields ?? [],
            conflict.DetectedAt);
    }

    /// <summary>
    /// Create a team vault and store its key. The key is generated here and wrapped toward this
    /// person's own key, so the server is never shown it. When anything fails before the keyring
    /// adopts the key, the key is wiped; the error propagates.
    /// </summary>
    public async Task<StoredVault> CreateTeamVaultAsync(
        ITeamApi api, Guid teamId, string name, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var vaultId = Guid.CreateVersion7();
        var vaultKey = VaultKeys.Create();
        var adopted = false;
        var now = clock.GetUtcNow();

        try
        {
            var request = BuildCreateRequest(vaultId, vaultKey, name, now);
            var summary = await api.CreateTeamVaultAsync(teamId, request, cancellationToken).ConfigureAwait(false);

            var stored = ToStored(summary);
            await Vault.UpsertAsync(stored, cancellationToken).ConfigureAwait(false);
            // The key is adopted only after the server created the vault and the local record was
            // written; before that, the catch below wipes it.
            keyring.Adopt(vaultId, vaultKey, summary.KeyGeneration);
            adopted = true;

            // Vaults is reloaded from the store, so it reflects the upsert rather than being
            // patched in memory.
            Vaults = await Vault.ListAsync(cancellationToken).ConfigureAwait(false);
            return stored;
        }
        catch
        {
            if (!adopted)
                CryptographicOperations.ZeroMemory(vaultKey);
            throw;
        }
    }

    /// <summary>Rename a vault. Only the name changes — no key material.</summary>
    public async Task<StoredVault> RenameVaultAsync(
        IVaultGrantApi api, Guid vaultId, string name, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var summary = await api.RenameVaultAsync(vaultId, new UpdateVaultRequest(name), cancellationToken)
            .ConfigureAwait(false);

        var existing = Vaults.FirstOrDefault(vault => vault.VaultId == vaultId);
        // A vault not yet in the local list is built entirely from the server's summary; otherwise
        // only the name is replaced and the rest of the local record is kept.
        var stored = existing is null
            ? ToStored(summary)
            : existing with { Name = summary.Name };
        await Vault.UpsertAsync(stored, cancellationToken).ConfigureAwait(false);
        Vaults = await Vault.ListAsync(cancellationToken).ConfigureAwait(false);
        return stored;
    }

    /// <summary>
    /// Delete a vault where the server permits it. Once the server has deleted it, this device
    /// forgets its keys and removes it from the local list.
    /// </summary>
    public async Task<bool> DeleteVaultAsync(IVaultGrantApi api, Guid vaultId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);

        // When the server refuses, the local keys and record are left as they were.
        if (!await api.DeleteVaultAsync(vaultId, cancellationToken).ConfigureAwait(false))
            return false;

        // The key is forgotten only after the server confirms the deletion.
        keyring.Forget(vaultId);
        await Vault.RemoveAsync(vaultId, cancellationToken).ConfigureAwait(false);
        Vaults = await Vault.ListAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Share a vault this device reads with another person, by wrapping each key generation held
    /// here toward their key. The recipient is looked up by user and verified against the key log
    /// before any key is wrapped to them.
    /// </summary>
    public async Task<ShareOutcome> ShareVaultAsync(
        IVaultGrantApi grants, IDirectoryApi directory, Guid vaultId, Guid recipientUserId,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(directory);

        // A vault whose key this device lacks cannot be shared, because no key could be wrapped
        // toward the recipient.
        if (!keyring.TryGet(vaultId, out _, out var generation))
            throw new VaultUnreadableException(vaultId);

        // The server chose what to answer, so the entry is verified against the key log before
        // anything is wrapped to it.
        var entry = await directory.LookupByIdAsync(recipientUserId, cancellationToken).ConfigureAwait(false);
        var log = await KeyLogAudit.ReadAsync(directory, cancellationToken).ConfigureAwait(false);
        var verification = KeyLogAudit.Verify(log, entry);
        // An unverified recipient is reported through the outcome rather than thrown, so batch
        // callers can record it and carry on.
        if (!verification.IsVerified)
            return new ShareOutcome(false, verification, verification.Message, 0);

        var recipient = verification.Recipient!;
        var held = keyring.GenerationsHeld(vaultId);
        // Every generation held here is wrapped, not only the current one, so the recipient can
        // also read records still sealed under an older key.
        foreach (var heldGeneration in held)
        {
            // A generation listed as held but no longer retrievable is skipped rather than failing
            // the whole share.
            if (!keyring.TryGetAt(vaultId, heldGeneration, out var key))
                continue;
            await IssueAsync(grants, vaultId, key, heldGeneration, recipient, cancellationToken).ConfigureAwait(false);
        }

        return new ShareOutcome(
            true,
            verification,
            "Shared. Check the fingerprint with them out of band — everything the client can verify " +
                "on its own only proves this server has been consistent with itself.",
            held.Count);
    }

    /// <summary>
    /// Rotate a vault's key to a new generation, share the vault again with each of
    /// <paramref name="recipients"/> (other than this person), then sync and re-wrap the vault's
    /// records onto the new generation. A recipient that could not be shared with is reported with
    /// the reason rather than failing the rekey.
    /// </summary>
    public async Task<VaultRekeyReport> RekeyVaultAsync(
        IVaultGrantApi grants,
        IDirectoryApi directory,
        ISyncApi sync,
        Guid vaultId,
        IReadOnlyList<Guid> recipients,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(recipients);

        if (!keyring.TryGet(vaultId, out _, out var generation))
            throw new VaultUnreadableException(vaultId);

        var vaultName = Vaults.FirstOrDefault(vault => vault.VaultId == vaultId)?.Name ?? "this vault";
        // The rotation runs before any sharing, so each share below already includes the new
        // generation among those held.
        var summary = await RotateAsync(grants, vaultId, generation, cancellationToken).ConfigureAwait(false);

        var shared = new List<Guid>();
        var unshared = new List<(Guid UserId, string Reason)>();

        // Duplicates are removed and this person is skipped, because rotating already wrapped the
        // new key toward them.
        foreach (var recipient in recipients.Distinct().Where(id => id != Profile.UserId))
        {
            try
            {
                var outcome = await ShareVaultAsync(
                    grants, directory, vaultId, recipient, cancellationToken).ConfigureAwait(false);

                if (outcome.Shared)
                    shared.Add(recipient);
                else
                    unshared.Add((recipient, outcome.Message));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed share is recorded against that recipient and the loop goes on;
                // cancellation still propagates.
                unshared.Add((recipient, exception.Message));
            }
        }

        // The vault's records are still sealed under the prior generation: sync, then re-wrap them
        // onto the new one.
        await SyncAsync(sync, vaultId, cancellationToken).ConfigureAwait(false);
        var reseal = await ResealVaultAsync(sync, vaultId, cancellationToken).ConfigureAwait(false);

        return new VaultRekeyReport(
            vaultId, vaultName, summary.KeyGeneration, shared, unshared, Failure: null, reseal);
    }

    /// <summary>
    /// Wrap one key generation of a vault toward a verified recipient and issue the signed grant.
    /// </summary>
    async Task IssueAsync(
        IVaultGrantApi grants,
        Guid vaultId,
        ReadOnlyMemory<byte> vaultKey,
        uint keyGeneration,
        VerifiedRecipient recipient,
        CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        var entry = recipient.Entry;

        // The wrap binds the vault id and generation, so a grant cannot be replayed onto another
        // vault or generation.
        var sealedToThem = VaultKeys.WrapTo(vaultKey.Span, entry.EncryptionPublicKey, vaultId, keyGeneration);
        var signerFingerprint = DshCrypto.ComputeFingerprint(
            bundle.EncryptionPublicKey, bundle.SigningPublicKey);

        // The signed statement covers the recipient's fingerprint and the key log head they were
        // verified against, tying the grant to that verification.
        var statement = GrantStatementCodec.Encode(
            vaultId, keyGeneration, GrantPurpose.Member,
            entry.UserId, recipient.Fingerprint, sealedToThem,
            Profile.UserId, signerFingerprint,
            recipient.KeyLogHead,
            now);

        await grants.IssueVaultGrantAsync(
            vaultId,
            new IssueVaultGrantRequest(
                entry.UserId, recipient.Fingerprint, keyGeneration, sealedToThem,
                recipient.KeyLogHead, GrantStatementCodec.Sign(bundle.SigningKey, statement), now),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The request that carries a team vault's creation: its key wrapped toward this person, and a
    /// grant this device signs itself as the grantor.
    /// </summary>
    CreateTeamVaultRequest BuildCreateRequest(Guid vaultId, byte[] vaultKey, string name, DateTimeOffset now)
    {
        // A new team vault always starts at generation 1, matching the statement below.
        var wrapped = VaultKeys.WrapTo(vaultKey, bundle.EncryptionPublicKey, vaultId, 1);

        var signer = DshCrypto.ComputeFingerprint(bundle.EncryptionPublicKey, bundle.SigningPublicKey);
        var statement = GrantStatementCodec.Encode(
            vaultId, 1, GrantPurpose.Member,
            Profile.UserId, signer, wrapped, Profile.UserId, signer, default, now);

        return new CreateTeamVaultRequest(vaultId, name, wrapped, GrantStatementCodec.Sign(bundle.SigningKey, statement), now);
    }

    static StoredVault ToStored(VaultSummary summary) => new(
        summary.VaultId, summary.Name, summary.IsPersonal, summary.TeamId,
        summary.KeyGeneration, summary.Permissions, summary.WrappedVaultKey,
        summary.RekeyRequired, summary.PriorKeyWraps);

    /// <summary>
    /// Rotate a vault's key: create the next generation's key here, wrap it toward this person,
    /// sign the grant, and have the server record the rekey. The new key is adopted by the keyring
    /// once the server accepts it, and wiped if anything fails before that.
    /// </summary>
    async Task<VaultSummary> RotateAsync(
        IVaultGrantApi grants, Guid vaultId, uint keyGeneration, CancellationToken cancellationToken)
    {
        // The next generation is one past the current one; for example, generation 3 rotates to 4.
        var newGeneration = keyGeneration + 1;
        var newKey = VaultKeys.Create();
        var adopted = false;
        var now = clock.GetUtcNow();

        try
        {
            var wrapped = VaultKeys.WrapTo(newKey, bundle.EncryptionPublicKey, vaultId, newGeneration);
            var signer = DshCrypto.ComputeFingerprint(bundle.EncryptionPublicKey, bundle.SigningPublicKey);
            var statement = GrantStatementCodec.Encode(
                vaultId, newGeneration, GrantPurpose.Member,
                Profile.UserId, signer, wrapped, Profile.UserId, signer, default, now);

            var summary = await grants.RekeyVaultAsync(vaultId,
                new RekeyVaultRequest(newGeneration, wrapped, GrantStatementCodec.Sign(bundle.SigningKey, statement), now),
                cancellationToken).ConfigureAwait(false);

            var stored = ToStored(summary);
            await Vault.UpsertAsync(stored, cancellationToken).ConfigureAwait(false);
            // The key is adopted only after the server accepted the rekey and the local store was
            // updated, so the keyring never holds a generation the server rejected.
            keyring.Adopt(vaultId, newKey, summary.KeyGeneration);
            adopted = true;
            Vaults = await Vault.ListAsync(cancellationToken).ConfigureAwait(false);
            return summary;
        }
        catch
        {
            // On a failure before adoption the new key is wiped before rethrowing. Once the
            // keyring took it, the keyring owns it.
            if (!adopted)
                CryptographicOperations.ZeroMemory(newKey);
            throw;
        }
    }

    /// <summary>
    /// Share every team vault this device reads with one person, collecting a per-vault failure
    /// rather than aborting at the first one.
    /// </summary>
    public async Task<IReadOnlyList<VaultShareReport>> ShareTeamVaultsAsync(
        IVaultGrantApi grants,
        IDirectoryApi directory,
        Guid teamId,
        Guid recipientUserId,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(directory);

        var reports = new List<VaultShareReport>();
        foreach (var vault in TeamVaults(teamId))
        {
            try
            {
                var outcome = await ShareVaultAsync(
                    grants, directory, vault.VaultId, recipientUserId, cancellationToken).ConfigureAwait(false);
                reports.Add(new VaultShareReport(vault.VaultId, vault.Name, outcome, null));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                reports.Add(new VaultShareReport(vault.VaultId, vault.Name, null, exception));
            }
        }
        return reports;
    }

    /// <summary>
    /// Rekey every team vault this device reads, one at a time, collecting a per-vault failure
    /// rather than aborting at the first one; a failure is reported via
    /// <see cref="VaultRekeyReport.Failure"/>.
    /// </summary>
    public async Task<IReadOnlyList<VaultRekeyReport>> RekeyTeamVaultsAsync(
        IVaultGrantApi grants,
        IDirectoryApi directory,
        ISyncApi sync,
        Guid teamId,
        IReadOnlyList<Guid> recipients,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(recipients);

        var reports = new List<VaultRekeyReport>();
        foreach (var vault in TeamVaults(teamId))
        {
            try
            {
                reports.Add(await RekeyVaultAsync(
                    grants, directory, sync, vault.VaultId, recipients, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed rekey is reported with generation 0 and empty recipient lists, because
                // no rekey result exists for it.
                reports.Add(new VaultRekeyReport(
                    vault.VaultId, vault.Name, 0, [], [], exception, Reseal: null));
            }
        }
        return reports;
    }

    /// <summary>
    /// The team vaults this device currently reads, snapshot into a list so a loop over it is
    /// unaffected by <see cref="Vaults"/> being refreshed mid-pass.
    /// </summary>
    List<StoredVault> TeamVaults(Guid teamId) =>
        ReadableVaults.Where(vault => vault.TeamId == teamId && keyring.CanRead(vault.VaultId)).ToList();

    /// <summary>
    /// Bring the local vault list into line with what the server reports now, admitting any key
    /// grants the device did not hold. Returns how many vaults were newly readable.
    /// </summary>
    public async Task<int> RefreshVaultsAsync(IAccountApi api, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(api);

        var replacement = await api.GetMeAsync(cancellationToken).ConfigureAwait(false);
        // The local vault list is replaced wholesale with the server's, so vaults the server no
        // longer reports are dropped here.
        await Vault.ReplaceAllAsync(replacement.Vaults.Select(ToStored).ToList(), cancellationToken)
            .ConfigureAwait(false);

        var newlyReadable = 0;
        Vaults = await Vault.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var vault in Vaults)
        {
            // Readability is checked before TryAdmit, so only vaults that changed from unreadable
            // to readable are counted.
            var wasReadable = keyring.CanRead(vault.VaultId);
            if (keyring.TryAdmit(bundle, vault))
            {
                if (!wasReadable)
                    newlyReadable++;
            }
            else
            {
                // A vault that cannot be admitted is marked unreadable, even if it was readable
                // before this refresh.
                keyring.MarkUnreadable(vault.VaultId);
            }
        }

        return newlyReadable;
    }
}
