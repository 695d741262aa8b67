using CalraVo.Crypto;
using NSec.Cryptography;
using Xunit;
using static CalraVo.Crypto.CryptoSpec;

namespace CalraVo.Tests.Crypto;

public sealed class EnvelopeTests
{
    [Fact]
    public void An_item_payload_opens_under_its_data_key_unwrapped_from_the_vault_key()
    {
        byte[] vaultKey = VaultKeys.Create();
        byte[] dataKey = ItemKeys.CreateDataKey();
        Guid itemId = Guid.NewGuid(), dataKeyId = Guid.NewGuid();
        byte[] wrapped = ItemKeys.WrapDataKey(dataKey, vaultKey, AadResourceType.Host, itemId, 1, 3);
        byte[] envelope = ItemKeys.SealPayload(dataKey, "host body"u8, AadResourceType.Host, itemId, dataKeyId, 1, 3);

        byte[] unwrapped = ItemKeys.TryUnwrapDataKey(vaultKey, wrapped, AadResourceType.Host, itemId, 1, 3);

        Assert.Equal("host body"u8.ToArray(), ItemKeys.TryOpenPayload(unwrapped, envelope, AadResourceType.Host, itemId, dataKeyId, 1, 3));
    }

    [Fact]
    public void A_bundle_sealed_to_a_device_key_opens_with_that_key_and_no_other()
    {
        using var bundle = UserSecretBundle.Create(DateTimeOffset.UtcNow);
        using var device = Key.Create(KeyAgreementAlgorithm.X25519);
        using var stranger = Key.Create(KeyAgreementAlgorithm.X25519);
        AadDescriptor aad = DshAad.UserSecretBundle(Guid.NewGuid());

        byte[] sealedBundle = bundle.SealTo(device.PublicKey.Export(KeyBlobFormat.RawPublicKey), aad);

        using var opened = UserSecretBundle.TryOpenSealed(device, sealedBundle, aad);
        Assert.Equal(bundle.SigningPublicKey, opened!.SigningPublicKey);
        Assert.Null(UserSecretBundle.TryOpenSealed(stranger, sealedBundle, aad));
    }
}
