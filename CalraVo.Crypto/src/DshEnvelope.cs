namespace CalraVo.Crypto;

/// <summary>
/// The <c>DSH1</c> envelope: a fixed binary prefix followed by the AEAD
/// ciphertext.
/// </summary>
/// <remarks>
/// <code>
/// "DSH1"   magic
/// algorithm:1
/// flags:1                    (reserved, must be 0)
/// [ephemeralPublicKey:32]    (present only for SealToX25519)
/// nonce:N                    (N = nonce size for the algorithm)
/// ciphertext‖tag             (tag: last 16 bytes of ciphertext)
/// </code>
/// The parser rejects anything it does not recognise: unknown algorithms,
/// non-zero flags, and envelopes too short for the algorithm.
/// </remarks>
public static class DshEnvelope
{
    /// <summary>magic + algorithm + flags.</summary>
    public const int HeaderSize = 6;

    /// <summary>
    /// Algorithm and flags sit right after the 4-byte magic; the ephemeral key, when present,
    /// follows at byte 6.
    /// </summary>
    private const int OffsetAlgorithm = 4;
    private const int OffsetFlags = 5;
    private const int OffsetEphemeralPublicKey = 6;

    public const int XChaChaNonceSize = 24;
    public const int AesGcmNonceSize = 12;

    /// <summary>
    /// SealTo uses the XChaCha nonce size; an unknown value throws here, so callers must have
    /// validated the algorithm first.
    /// </summary>
    public static int NonceSizeFor(CryptoSpec.AlgorithmId algorithm) => algorithm switch
    {
        CryptoSpec.AlgorithmId.XChaCha20Poly1305 => XChaChaNonceSize,
        CryptoSpec.AlgorithmId.SealToX25519 => XChaChaNonceSize,
        CryptoSpec.AlgorithmId.Aes256Gcm => AesGcmNonceSize,
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "Unknown algorithm."),
    };

    public static bool HasEphemeralPublicKey(CryptoSpec.AlgorithmId algorithm) =>
        algorithm is CryptoSpec.AlgorithmId.SealToX25519;

    /// <summary>Bytes preceding the ciphertext for <paramref name="algorithm"/>.</summary>
    public static int PrefixSizeFor(CryptoSpec.AlgorithmId algorithm) =>
        HeaderSize
            + (HasEphemeralPublicKey(algorithm) ? CryptoSpec.PublicKeySize : 0)
            + NonceSizeFor(algorithm);

    /// <summary>Smallest valid envelope for <paramref name="algorithm"/>.</summary>
    public static int MinimumSizeFor(CryptoSpec.AlgorithmId algorithm) =>
        PrefixSizeFor(algorithm) + CryptoSpec.TagSize;

    /// <summary>
    /// The ciphertext length includes the tag; no range check is made here.
    /// </summary>
    public static int SizeFor(CryptoSpec.AlgorithmId algorithm, int ciphertextLength) =>
        PrefixSizeFor(algorithm) + ciphertextLength;

    /// <summary>
    /// Writes an envelope into <paramref name="destination"/> and returns the
    /// number of bytes written (always <see cref="SizeFor"/>).
    /// </summary>
    /// <param name="ephemeralPublicKey">Required for
    /// <see cref="CryptoSpec.AlgorithmId.SealToX25519"/>, must be empty otherwise.</param>
    public static int Write(
        Span<byte> destination,
        CryptoSpec.AlgorithmId algorithm,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> ephemeralPublicKey = default)
    {
        var nonceSize = NonceSizeFor(algorithm);
        if (nonce.Length != nonceSize)
        {
            throw new ArgumentException(
                $"{algorithm} requires a {nonceSize}-byte nonce, got {nonce.Length}.", nameof(nonce));
        }

        var hasEphemeral = HasEphemeralPublicKey(algorithm);
        if (hasEphemeral && ephemeralPublicKey.Length != CryptoSpec.PublicKeySize)
        {
            throw new ArgumentException(
                $"{algorithm} requires a {CryptoSpec.PublicKeySize}-byte ephemeral public key.",
                nameof(ephemeralPublicKey));
        }
        // An ephemeral key given for an algorithm that has none is rejected rather than silently
        // dropped.
        if (!hasEphemeral && !ephemeralPublicKey.IsEmpty)
        {
            throw new ArgumentException(
                $"{algorithm} does not carry an ephemeral public key.", nameof(ephemeralPublicKey));
        }
        // Only the tag-length minimum is checked; the tag itself is not verified when writing.
        if (ciphertext.Length < CryptoSpec.TagSize)
        {
            throw new ArgumentException(
                $"Ciphertext must include a {CryptoSpec.TagSize}-byte tag.", nameof(ciphertext));
        }

        var total = SizeFor(algorithm, ciphertext.Length);
        // A longer destination is allowed; only the returned count of leading bytes belongs to the
        // envelope.
        if (destination.Length < total)
        {
            throw new ArgumentException($"Destination must be at least {total} bytes.", nameof(destination));
        }

        CryptoSpec.EnvelopeMagic.CopyTo(destination);
        destination[OffsetAlgorithm] = (byte)algorithm;
        // Flags are always written as zero, matching the parser, which rejects any other value.
        destination[OffsetFlags] = 0;

        var offset = OffsetEphemeralPublicKey;
        if (hasEphemeral)
        {
            ephemeralPublicKey.CopyTo(destination[offset..]);
            offset += CryptoSpec.PublicKeySize;
        }

        nonce.CopyTo(destination[offset..]);
        offset += nonce.Length;
        ciphertext.CopyTo(destination[offset..]);

        // Equals SizeFor for these inputs, because every field length was checked above.
        return offset + ciphertext.Length;
    }

    /// <summary>Convenience wrapper that allocates the destination.</summary>
    public static byte[] Write(
        CryptoSpec.AlgorithmId algorithm,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> ephemeralPublicKey = default)
    {
        var destination = new byte[SizeFor(algorithm, ciphertext.Length)];
        Write(destination, algorithm, nonce, ciphertext, ephemeralPublicKey);
        return destination;
    }

    /// <summary>
    /// Parses an envelope. Returns false — never throws — on anything
    /// malformed, with a single indistinguishable outcome for every bad input.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> envelope, out DshEnvelopeView view)
    {
        view = default;

        // The header is read before the algorithm is known, so its 6 bytes must be present before
        // any byte is indexed.
        if (envelope.Length < HeaderSize)
        {
            return false;
        }
        if (!envelope[..CryptoSpec.EnvelopeMagic.Length].SequenceEqual(CryptoSpec.EnvelopeMagic))
        {
            return false;
        }
        if (envelope[OffsetFlags] != 0)
        {
            // No flags are defined; an envelope setting one is not ours to parse.
            return false;
        }

        var algorithmByte = envelope[OffsetAlgorithm];
        // Any byte that is not a defined AlgorithmId is rejected, which keeps NonceSizeFor below
        // from throwing.
        if (!Enum.IsDefined(typeof(CryptoSpec.AlgorithmId), algorithmByte))
        {
            return false;
        }
        var algorithm = (CryptoSpec.AlgorithmId)algorithmByte;
        if (algorithm is CryptoSpec.AlgorithmId.Unspecified)
        {
            return false;
        }

        // Length is checked only once the algorithm is known, since the prefix size depends on it;
        // this guarantees the slices below are in bounds.
        if (envelope.Length < MinimumSizeFor(algorithm))
        {
            return false;
        }

        var offset = OffsetEphemeralPublicKey;
        var ephemeralPublicKey = ReadOnlySpan<byte>.Empty;
        if (HasEphemeralPublicKey(algorithm))
        {
            ephemeralPublicKey = envelope.Slice(offset, CryptoSpec.PublicKeySize);
            offset += CryptoSpec.PublicKeySize;
        }

        var nonceSize = NonceSizeFor(algorithm);
        var nonce = envelope.Slice(offset, nonceSize);
        offset += nonceSize;

        // The ciphertext is the remainder of the input and is at least 16 bytes because of the
        // minimum-size check.
        view = new DshEnvelopeView(algorithm, ephemeralPublicKey, nonce, envelope[offset..]);
        return true;
    }
}

/// <summary>
/// A parsed, borrowed view over an envelope. The spans point into the source
/// buffer — they do not outlive it.
/// </summary>
public readonly ref struct DshEnvelopeView
{
    /// <summary>
    /// Internal, so views can only come from TryRead and always reflect a checked layout.
    /// </summary>
    internal DshEnvelopeView(
        CryptoSpec.AlgorithmId algorithm,
        ReadOnlySpan<byte> ephemeralPublicKey,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext)
    {
        Algorithm = algorithm;
        EphemeralPublicKey = ephemeralPublicKey;
        Nonce = nonce;
        Ciphertext = ciphertext;
    }

    public CryptoSpec.AlgorithmId Algorithm { get; }
    public ReadOnlySpan<byte> EphemeralPublicKey { get; }
    public ReadOnlySpan<byte> Nonce { get; }
    public ReadOnlySpan<byte> Ciphertext { get; }
}
