namespace CalraVo.Crypto;

/// <summary>
/// Normative constants for the CalraVo 1.0 cryptographic specification.
/// Every value here is security-relevant.
/// </summary>
public static class CryptoSpec
{
    // ---- Sizes -------------------------------------------------------------

    /// <summary>Symmetric keys: vault keys, item keys, KEKs. 256 bits.</summary>
    public const int SymmetricKeySize = 32;

    /// <summary>Master key size. 512 bits.</summary>
    public const int MasterKeySize = 64;

    /// <summary>
    /// X25519 and Ed25519 public keys share this 32-byte length, which the fingerprint and SealTo
    /// layouts rely on.
    /// </summary>
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;
    /// <summary>
    /// SHA-256 output length; also the length of the computed AAD.
    /// </summary>
    public const int DigestSize = 32;
    /// <summary>
    /// Poly1305 and GCM tags are both 16 bytes; the envelope parser uses this as the shortest
    /// ciphertext it accepts.
    /// </summary>
    public const int TagSize = 16;

    /// <summary>Argon2id salt size.</summary>
    public const int SaltSize = 16;

    /// <summary>The sizes above under the names the codecs and key classes use.</summary>
    public static class Sizes
    {
        public const int KeyLogHashLength = DigestSize;
        public const int DataKeyLength = SymmetricKeySize;
        public const int PublicKeyLength = PublicKeySize;
        public const int SignatureLength = SignatureSize;
        public const int MasterKeyLength = MasterKeySize;
        public const int SaltMinLength = SaltSize;
    }

    // ---- Envelope ----------------------------------------------------------

    /// <summary>“DSH1”, the magic value that opens every envelope.</summary>
    public static ReadOnlySpan<byte> EnvelopeMagic => "DSH1"u8;

    // ---- AAD ---------------------------------------------------------------

    /// <summary>“dsh1” + LF.</summary>
    public static ReadOnlySpan<byte> AadMagic => "dsh1\n"u8;

    /// <summary>
    /// Length of the encoded descriptor before it is hashed to the 32-byte AAD.
    /// </summary>
    public const int AadEncodedLength = 64;

    /// <summary>
    /// Written into every AAD, so changing it makes every existing ciphertext fail to open.
    /// </summary>
    public const byte CurrentAadVersion = 1;
    public const ushort CurrentSchemaVersion = 1;

    /// <summary>
    /// What a ciphertext is *for*, so that valid bytes cannot be replayed
    /// across roles. These values are persisted inside AAD 1.0, so they are
    /// append-only: never renumber, never reuse.
    /// </summary>
    public enum AadPurpose : byte
    {
        /// <summary>
        /// Zero is reserved so that a default-initialised descriptor does not match a real purpose.
        /// </summary>
        Unspecified = 0,
        UserSecretBundle = 1,
        VaultKeyGrant = 2,
        ItemDataKey = 3,
        ItemPayload = 4,
        ItemMetadata = 5,
        LocalCache = 6,
    }

    /// <summary>Which kind of item a ciphertext belongs to. Also persisted;
    /// also append-only.</summary>
    public enum AadResourceType : byte
    {
        /// <summary>
        /// Values are persisted in the AAD; a new type takes the next free number and existing ones
        /// never move.
        /// </summary>
        None = 0,
        User = 1,
        Device = 2,
        Vault = 3,
        Host = 4,
        Credential = 5,
        SshKey = 6,
        HostGroup = 7,
        Tag = 8,
        Snippet = 9,
        PortForward = 10,
        KnownHostKey = 11,
        HostTag = 12,
        HostCredential = 13,
        ConnectionLogEntry = 14,
        ActivityLogEntry = 15,
        ObjectStore = 16,
        RememberedSignIn = 17,
        BridgeGrant = 18,
    }

    /// <summary>
    /// Written as the envelope's algorithm byte, so these values are persisted and must not be
    /// renumbered.
    /// </summary>
    public enum AlgorithmId : byte
    {
        /// <summary>
        /// The envelope parser rejects zero even though it is a defined value.
        /// </summary>
        Unspecified = 0,
        XChaCha20Poly1305 = 1,
        Aes256Gcm = 2,
        SealToX25519 = 3,
    }

    // ---- Domain separation -------------------------------------------------

    /// <summary>
    /// Domain-separation labels for key derivation and hashing. Distinct
    /// labels keep the outputs for different purposes unrelated.
    /// </summary>
    public static class DerivationLabels
    {
        /// <summary>Argon2id output → passphrase KEK.</summary>
        public static ReadOnlySpan<byte> PassphraseKek => "dsh1/kek/passphrase/v1"u8;

        /// <summary>Vault key → local cache key.</summary>
        public static ReadOnlySpan<byte> LocalCache => "dsh1/localcache/v2"u8;

        /// <summary>Public-key envelope: shared secret bound to both keys.</summary>
        public static ReadOnlySpan<byte> SealTo => "dsh1/sealto/v1|"u8;

        /// <summary>Identity/user public-key fingerprint.</summary>
        public static ReadOnlySpan<byte> Fingerprint => "dsh1/fp/v1"u8;
    }

    /// <summary>
    /// Domain separation for the app's signatures (Ed25519), kept apart from
    /// the public format above: leading bytes are prepended to every signed
    /// message. The <c>/vN</c> suffix marks where an incompatible layout
    /// would bump.
    /// </summary>
    public static class SigningContexts
    {
        /// <summary>
        /// Each context differs, so a signature made for one statement type does not verify as
        /// another.
        /// </summary>
        public static ReadOnlySpan<byte> KeyStatement => "dsh1/sig/keystatement/v1"u8;
        public static ReadOnlySpan<byte> Grant => "dsh1/sig/grant/v1"u8;
        public static ReadOnlySpan<byte> Attestation => "dsh1/sig/attestation/v1"u8;
    }
}
