using System.Security.Cryptography;
using CalraVo.Client.Auth;
using CalraVo.Contracts;
using CalraVo.Crypto;
using NSec.Cryptography;

namespace CalraVo.Client.Api;

/// <summary>
/// Derives every wrapping key from the human factors and assembles
/// the atomic enrollment request. The IdP's <c>id_token</c> is obtained for the key
/// statement's nonce, and the secret bundle is wrapped only under keys made on this device.
/// </summary>
public sealed class ClientEnrollment
{
    private readonly IAccountApi api;
    private readonly IKeyBindingAuthorizer keyBinding;
    private readonly TimeProvider clock;
    // The passphrase is the one human factor not CSPRNG-strong, so the
    // passphrase-wrapped copy is KDF-hardened; the recovery copy is derived
    // fast because its secret is random.
    private readonly Argon2Profile passphraseProfile;

    public ClientEnrollment(
        IAccountApi api,
        IKeyBindingAuthorizer keyBinding,
        TimeProvider clock,
        Argon2Profile? passphraseProfile = null)
    {
        this.api = api;
        this.keyBinding = keyBinding;
        this.clock = clock;
        // A null profile falls back to PassphraseDefault.
        this.passphraseProfile = passphraseProfile ?? Argon2Profile.PassphraseDefault;
    }

    /// <summary>
    /// Enrolls a brand-new account. <paramref name="bindThisDevice"/> controls whether a
    /// device keypair is generated and the bundle sealed to it.
    /// </summary>
    public async Task<EnrollmentOutcome> EnrollAsync(
        MeResponse me,
        string passphrase,
        string deviceName,
        string vaultName,
        bool bindThisDevice,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(me);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

        var now = clock.GetUtcNow();
        // On failure the bundle is disposed here. On success it is not disposed, because ownership
        // passes to the caller through EnrollmentOutcome.
        var bundle = UserSecretBundle.Create(now, 1);
        try
        {
            var statement = BuildStatement(me, bundle, now, deviceName);

            // The statement's nonce is the binding challenge, tying the
            // id_token to this exact key statement.
            var nonce = KeyStatementCodec.ComputeNonce(ToFields(statement));
            // The nonce is computed from the finished statement, so the id_token can only be
            // requested after BuildStatement. Any later change to the statement would no longer
            // match the nonce the identity provider signed.
            var idToken = await keyBinding.AuthorizeKeyBindingAsync(nonce, cancellationToken)
                .ConfigureAwait(false);

            var request = BuildRequest(
                me, bundle, statement, idToken, passphrase, passphraseProfile, vaultName,
                bindThisDevice, now, out var material);

            var response = await api.EnrollAsync(request, cancellationToken).ConfigureAwait(false);
            return new EnrollmentOutcome(
                response, bundle, material.VaultKey, material.DevicePrivateKey, material.RecoveryCode);
        }
        catch
        {
            bundle.Dispose();
            throw;
        }
    }

    private static KeyStatement BuildStatement(
        MeResponse me, UserSecretBundle bundle, DateTimeOffset now, string deviceName) =>
        new(
            Version: 1,
            me.Issuer,
            me.Subject,
            me.Email,
            bundle.EncryptionPublicKey,
            bundle.SigningPublicKey,
            KeyGeneration: 1,
            now,
            DeviceName: deviceName);

    private static EnrollmentRequest BuildRequest(
        MeResponse me,
        UserSecretBundle bundle,
        KeyStatement statement,
        string idToken,
        string passphrase,
        Argon2Profile passphraseProfile,
        string vaultName,
        bool bindThisDevice,
        DateTimeOffset now,
        out SessionMaterial material)
    {
        var rootAad = DshAad.UserSecretBundle(me.UserId, keyGeneration: 1);
        // Fresh 16-byte salts are made for every enrollment, one per factor.
        var passphraseSalt = RandomNumberGenerator.GetBytes(CryptoSpec.SaltSize);
        var recoveryMasterSalt = RandomNumberGenerator.GetBytes(CryptoSpec.SaltSize);
        var recoveryCode = GenerateRecoveryCode();

        // Each factor gets its own KDF salt so wrapping keys never repeat.
        byte[] passphraseWrapped;
        using (var masterKey = MasterKey.Derive(passphrase, passphraseSalt, passphraseProfile))
        {
            passphraseWrapped = masterKey.WrapBundle(bundle, rootAad);
        }

        byte[] recoveryWrapped;
        // The recovery code is random, so it uses the RandomSecret profile. It is wrapped under
        // the same AAD as the passphrase copy.
        using (var masterKey = MasterKey.Derive(
                   recoveryCode, recoveryMasterSalt, Argon2Profile.RandomSecret))
        {
            recoveryWrapped = masterKey.WrapBundle(bundle, rootAad);
        }

        byte[]? bindingPublicKey = null;
        byte[]? deviceWrapped = null;

        byte[]? devicePrivateKey = null;
        if (bindThisDevice)
        {
            // The bundle is sealed to this device's X25519 key; the private half is
            // handed back to the caller as DevicePrivateKey.
            var exchange = KeyAgreementAlgorithm.X25519;
            // Plaintext export must be allowed, or exporting the private key below would fail.
            using var deviceKey = Key.Create(exchange,
                new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
            bindingPublicKey = deviceKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
            deviceWrapped = bundle.SealTo(bindingPublicKey, rootAad);
            // The raw private key is exported before deviceKey is disposed at the end of this
            // block. The caller then holds the only copy.
            devicePrivateKey = deviceKey.Export(KeyBlobFormat.RawPrivateKey);
        }

        var personalVault = BuildPersonalVault(me, bundle, vaultName, now, out var vaultKey);

        material = new SessionMaterial(vaultKey, devicePrivateKey, recoveryCode);

        // The signature covers the same field encoding whose nonce went to the identity provider,
        // so the statement and the id_token stay bound to each other.
        return new EnrollmentRequest(
            statement,
            DshSignatures.SignKeyStatement(bundle.SigningKey, KeyStatementCodec.Encode(ToFields(statement))),
            idToken,
            passphraseWrapped,
            ToContract(passphraseSalt, passphraseProfile),
            bindingPublicKey,
            deviceWrapped,
            recoveryWrapped,
            ToContract(recoveryMasterSalt, Argon2Profile.RandomSecret),
            personalVault);
    }

    private static PersonalVaultRequest BuildPersonalVault(
        MeResponse me,
        UserSecretBundle bundle,
        string vaultName,
        DateTimeOffset now,
        out byte[] vaultKey)
    {
        var vaultId = Guid.CreateVersion7();
        vaultKey = VaultKeys.Create();
        // The vault id and generation 1 given to the wrap must match the vaultId and
        // vaultKeyGeneration in the grant statement below.
        var wrappedVaultKey = VaultKeys.WrapTo(vaultKey, bundle.EncryptionPublicKey, vaultId, 1);

        var fingerprint = DshCrypto.ComputeFingerprint(
            bundle.EncryptionPublicKey, bundle.SigningPublicKey);
        // This is a self-grant, so grantee and granter are the same user and fingerprint. The
        // key-log head is empty in the bytes that get signed.
        var statementBytes = GrantStatementCodec.Encode(
            vaultId,
            keyGeneration: 1,
            GrantPurpose.Member,
            granteeUserId: me.UserId,
            granteeKeyFingerprint: fingerprint,
            wrappedKey: wrappedVaultKey,
            granterUserId: me.UserId,
            granterKeyFingerprint: fingerprint,
            keyLogHead: [],
            now);

        return new PersonalVaultRequest(
            vaultId,
            vaultName,
            wrappedVaultKey,
            GrantStatementCodec.Sign(bundle.SigningKey, statementBytes),
            now);
    }

    /// <summary>
    /// A 160-bit recovery code, grouped in fives for readability. 160 bits fill
    /// whole five-bit characters exactly, so every character is uniform.
    /// </summary>
    private const int RecoveryEntropyBytes = 20;

    private static string GenerateRecoveryCode()
    {
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // 20 bytes × 8 / 5 = 32 characters, one per entry of the 32-symbol alphabet.
        const int Characters = RecoveryEntropyBytes * 8 / 5;
        var entropy = RandomNumberGenerator.GetBytes(RecoveryEntropyBytes);
        // 32 characters plus a hyphen before characters 5, 10, … 30 gives 32 + 31/5 = 38 chars.
        var chars = new char[Characters + (Characters - 1) / 5];
        var at = 0;
        for (var i = 0; i < Characters; i++)
        {
            if (i > 0 && i % 5 == 0)
            {
                chars[at++] = '-';
            }

            var value = 0;
            for (var bit = 0; bit < 5; bit++)
            {
                var bitIndex = i * 5 + bit;
                // Bits are read most-significant first. Character 1 takes bits 5..9, which spans
                // the low three bits of byte 0 and the top two of byte 1.
                value = (value << 1) | ((entropy[bitIndex / 8] >> (7 - bitIndex % 8)) & 1);
            }

            chars[at++] = Alphabet[value];
        }

        // Only the raw entropy can be wiped here; the returned string cannot be zeroed.
        CryptographicOperations.ZeroMemory(entropy);
        return new string(chars);
    }

    /// <summary>
    /// Only memory and passes vary per profile; parallelism is the same for every profile.
    /// </summary>
    private static KdfParameters ToContract(byte[] salt, Argon2Profile profile) =>
        new("argon2id", salt, profile.MemoryKibibytes, profile.Passes, Argon2Profile.Parallelism);

    private static KeyStatementFields ToFields(KeyStatement statement) =>
        new(
            statement.Version,
            statement.Issuer,
            statement.Subject,
            statement.Email,
            statement.EncryptionPublicKey,
            statement.SigningPublicKey,
            statement.KeyGeneration,
            statement.CreatedAt,
            statement.DeviceName);

    private readonly record struct SessionMaterial(
        byte[] VaultKey, byte[]? DevicePrivateKey, string RecoveryCode);
}

public sealed record EnrollmentOutcome(
    EnrollmentResponse Response,
    UserSecretBundle Bundle,
    byte[] PersonalVaultKey,
    byte[]? DevicePrivateKey,
    string RecoveryCode);
