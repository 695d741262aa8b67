using CalraVo.Client.Api;
using CalraVo.Client.Auth;
using CalraVo.Contracts;
using CalraVo.Crypto;
using Xunit;

namespace CalraVo.Tests.Crypto;

public sealed class EnrollmentSignatureTests
{
    [Fact]
    public async Task Enrollment_signs_a_key_statement_and_a_self_grant_and_wraps_the_vault_key_to_the_user()
    {
        var api = new CapturingAccountApi();
        var binding = new RecordingKeyBinding();
        var enrollment = new ClientEnrollment(api, binding, TimeProvider.System, Argon2Profile.PassphraseReduced);
        var me = new MeResponse(Guid.NewGuid(), "https://idp.test", "sub-1", "ann@example.test", "Ann", true, null, null, null, []);

        EnrollmentOutcome outcome = await enrollment.EnrollAsync(me, "correct horse", "laptop", "Personal", bindThisDevice: false, TestContext.Current.CancellationToken);
        using UserSecretBundle bundle = outcome.Bundle;

        KeyStatement s = api.Request!.Statement;
        var fields = new KeyStatementFields(s.Version, s.Issuer, s.Subject, s.Email, s.EncryptionPublicKey, s.SigningPublicKey, s.KeyGeneration, s.CreatedAt, s.DeviceName);
        Assert.True(DshSignatures.VerifyKeyStatement(s.SigningPublicKey, KeyStatementCodec.Encode(fields), api.Request.StatementSignature));
        Assert.Equal(KeyStatementCodec.ComputeNonce(fields), binding.Nonce);

        PersonalVaultRequest vault = api.Request.PersonalVault;
        byte[] fingerprint = DshCrypto.ComputeFingerprint(s.EncryptionPublicKey, s.SigningPublicKey);
        byte[] grant = GrantStatementCodec.Encode(
            vault.VaultId, 1, GrantPurpose.Member, me.UserId, fingerprint, vault.WrappedVaultKey, me.UserId, fingerprint, [], vault.GrantedAt);
        Assert.True(GrantStatementCodec.Verify(s.SigningPublicKey, grant, vault.GrantSignature));

        Assert.Equal(outcome.PersonalVaultKey, VaultKeys.TryUnwrap(bundle.EncryptionKey, vault.WrappedVaultKey, vault.VaultId, 1));
        // The wrap is bound to its generation: a rekeyed-away wrap must not open as another one.
        Assert.Null(VaultKeys.TryUnwrap(bundle.EncryptionKey, vault.WrappedVaultKey, vault.VaultId, 2));
    }

    private sealed class RecordingKeyBinding : IKeyBindingAuthorizer
    {
        public string? Nonce { get; private set; }

        public Task<string> AuthorizeKeyBindingAsync(string bindingNonce, CancellationToken cancellationToken)
        {
            Nonce = bindingNonce;
            return Task.FromResult("id-token");
        }
    }

    private sealed class CapturingAccountApi : IAccountApi
    {
        public EnrollmentRequest? Request { get; private set; }

        public Task<EnrollmentResponse> EnrollAsync(EnrollmentRequest request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new EnrollmentResponse(Guid.NewGuid(), 1, [], request.PersonalVault.VaultId, null, 1));
        }

        public Task<MeResponse> GetMeAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
