using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using static CalraVo.Crypto.CryptoSpec;

namespace CalraVo.Crypto;

/// <summary>
/// Represents authenticated additional data (AAD) describing the purpose and context of encrypted data.
/// </summary>
/// <remarks>
/// AadDescriptor provides a standardized way to bind encrypted data to its intended purpose and context,
/// preventing certain classes of attacks such as ciphertext substitution and replay. The descriptor is serialized
/// into a fixed 64-byte canonical encoding, which is then hashed with SHA-256 to produce a single authentication tag
/// for authenticated encryption operations. All fields are required to construct a valid descriptor, and their values
/// must accurately reflect the context of the associated encrypted data.
///
/// This ensures that decryption will fail if the AAD does not match, providing strong integrity guarantees.
/// </remarks>
/// <param name="Purpose">
/// The purpose of the encrypted data, indicating how it is intended to be used.
/// </param>
/// <param name="ResourceType">
/// The type of resource or entity that the encrypted data is associated with.
/// </param>
/// <param name="ResourceId">
/// The unique identifier of the resource or entity that the encrypted data is associated with.
/// </param>
/// <param name="KeyId">
/// The identifier of the encryption key used to encrypt the data.
/// </param>
/// <param name="KeyGeneration">
/// The generation number of the encryption key.
/// </param>
/// <param name="ItemVersion">
/// A version identifier for the encrypted item, if versioning is required.
/// </param>
public readonly record struct AadDescriptor(
    AadPurpose Purpose,
    AadResourceType ResourceType,
    Guid ResourceId,
    Guid KeyId,
    uint KeyGeneration,
    uint ItemVersion,
    byte AadVersion,
    ushort SchemaVersion)
{
    // Layout offsets (absolute byte offset within the 64-byte canonical encoding).
    private const int OffsetAadVersion = 5;
    private const int OffsetPurpose = 6;
    private const int OffsetResourceType = 7;
    private const int OffsetResourceId = 8;
    private const int OffsetKeyId = 24;
    private const int OffsetKeyGeneration = 40;
    private const int OffsetItemVersion = 44;
    private const int OffsetSchemaVersion = 48;

    /// <summary>
    /// Creates a new AadDescriptor with the specified purpose and resource identifier, optionally including a key
    /// identifier, key generation, and item version.
    /// </summary>
    /// <remarks>
    /// Use this method to construct an AadDescriptor for encrypted data, specifying the context in which the
    /// data will be authenticated. Providing an appropriate KeyId and KeyGeneration helps ensure that decryption
    /// operations use the correct key material. The ItemVersion parameter can be used to track versioning or change
    /// history for the associated resource.
    /// </remarks>
    /// <param name="purpose">
    /// The purpose for which the data is being encrypted, specifying the AAD purpose classification.
    /// </param>
    /// <param name="resourceType">
    /// The type of resource being encrypted, specifying the AAD resource type classification.
    /// </param>
    /// <param name="resourceId">
    /// The unique identifier of the resource being encrypted. This value is used to bind the encrypted data to a
    /// specific resource instance.
    /// </param>
    /// <param name="keyId">
    /// The identifier of the key used to encrypt the data. If not specified, an empty GUID is used. This value helps
    /// prevent key confusion and ensures the correct key is used for decryption.
    /// </param>
    /// <param name="keyGeneration">
    /// The generation of the key used to encrypt the data. If not specified, the default value is 1.
    /// </param>
    /// <param name="itemVersion">
    /// The version of the item being encrypted. This can be used to track revisions or changes to the data
    /// associated with the AadDescriptor. If not specified, the default value is 0.
    /// </param>
    /// <returns>An AadDescriptor initialized with the specified purpose, resource identifier, and optional key and
    /// version information. All values are immutable after creation.</returns>
    public static AadDescriptor Create(
        AadPurpose purpose,
        AadResourceType resourceType,
        Guid resourceId,
        Guid keyId = default,
        uint keyGeneration = 1,
        uint itemVersion = 0) =>
        new(purpose, resourceType, resourceId, keyId, keyGeneration, itemVersion, AadVersion: CurrentAadVersion, SchemaVersion: CurrentSchemaVersion);

    /// <summary>
    /// Writes the canonical 64-byte encoding of the additional authenticated data (AAD) descriptor to the specified
    /// destination buffer.
    /// </summary>
    /// <remarks>
    /// The AAD descriptor is serialized using a fixed, versioned layout to ensure compatibility with
    /// AEAD cryptographic operations. The destination buffer must be at least 64 bytes to accommodate the full
    /// encoding.
    /// </remarks>
    /// <param name="destination">The buffer to which the 64-byte canonical encoding is written. Must be at least 64 bytes in length.</param>
    /// <exception cref="ArgumentException">Thrown if the length of the destination buffer is less than 64 bytes.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the Purpose property is not specified, or if writing the resource or key identifiers to the encoding fails.</exception>
    public void WriteCanonicalEncoding(Span<byte> destination)
    {
        // Checked before slicing, so a short buffer gets an ArgumentException naming the parameter
        // rather than a range error from the slice. A longer buffer is accepted, and only its
        // first 64 bytes are written.
        if (destination.Length < AadEncodedLength)
        {
            throw new ArgumentException(
                $"Destination must be at least {AadEncodedLength} bytes.",
                nameof(destination));
        }

        // The check runs before anything is written, so this failure leaves the destination
        // untouched.
        if (Purpose == AadPurpose.Unspecified)
        {
            throw new InvalidOperationException("AAD purpose must be specified.");
        }

        Span<byte> buf = destination[..AadEncodedLength];
        // Zeroing is required because the caller's buffer may hold old data. Bytes 50 to 63 are
        // never written below, and without this the encoding and its hash would vary from call to
        // call.
        buf.Clear();

        // The magic goes in first at offset 0. Every field after it uses a fixed absolute offset,
        // so the write order does not shift the layout.
        AadMagic.CopyTo(buf);

        // Fixed order, fixed absolute offsets (see layout offsets above).
        buf[OffsetAadVersion] = AadVersion;
        // Only the low byte of each enum value is stored here and at offset 7.
        buf[OffsetPurpose] = (byte)Purpose;
        buf[OffsetResourceType] = (byte)ResourceType;
        // Sixteen bytes in big-endian order at offsets 8 to 23. The byte order is fixed explicitly
        // so the encoding does not depend on Guid's default byte layout.
        if (!ResourceId.TryWriteBytes(buf[OffsetResourceId..], bigEndian: true, out _))
        {
            throw new InvalidOperationException("Failed to write resource id.");
        }

        // Sixteen bytes at offsets 24 to 39, in the same big-endian order as ResourceId.
        if (!KeyId.TryWriteBytes(buf[OffsetKeyId..], bigEndian: true, out _))
        {
            throw new InvalidOperationException("Failed to write key id.");
        }

        // Each value is written big-endian: KeyGeneration at 40 to 43, ItemVersion at 44 to 47 and
        // SchemaVersion at 48 to 49. Bytes 50 to 63 stay zero from the Clear above.
        BinaryPrimitives.WriteUInt32BigEndian(buf[OffsetKeyGeneration..], KeyGeneration);
        BinaryPrimitives.WriteUInt32BigEndian(buf[OffsetItemVersion..], ItemVersion);
        BinaryPrimitives.WriteUInt16BigEndian(buf[OffsetSchemaVersion..], SchemaVersion);
    }

    /// <summary>
    /// Serializes the AadDescriptor to a 64-byte canonical encoding.
    /// </summary>
    /// <remarks>
    /// The 64-byte canonical encoding ensures that AadDescriptor instances are serialized consistently for
    /// cryptographic and storage purposes. The encoding is deterministic, making it suitable for hashing or comparing
    /// descriptors across different environments.
    /// </remarks>
    /// <returns>A byte array containing the canonical representation of the AadDescriptor. The returned array is always 64
    /// bytes in length.</returns>
    public byte[] ToCanonicalEncoding()
    {
        byte[] output = new byte[AadEncodedLength];
        WriteCanonicalEncoding(output);
        return output;
    }

    /// <summary>
    /// Computes a SHA-256 hash of the canonical encoding of the AAD and writes the result to the specified destination
    /// buffer.
    /// </summary>
    /// <remarks>
    /// The method allocates a temporary buffer for the canonical encoding and computes the hash in a
    /// single-threaded manner. The destination buffer must be at least 32 bytes to accommodate the SHA-256 hash
    /// output.
    /// </remarks>
    /// <param name="destination">The buffer to which the 32-byte AAD hash will be written. Must be at least 32 bytes in length.</param>
    /// <exception cref="ArgumentException">Thrown if the length of the destination buffer is less than 32 bytes.</exception>
    public void ComputeAad(Span<byte> destination)
    {
        // The canonical bytes stay on the stack and are only hashed, never returned.
        Span<byte> canonical = stackalloc byte[AadEncodedLength];
        WriteCanonicalEncoding(canonical);

        // Do not use a thread-static incremental hash context for this reusable value-type wrapper.
        if (!SHA256.TryHashData(canonical, destination, out _))
        {
            // TryHashData returns false here only when the destination is shorter than the 32-byte
            // SHA-256 output. A longer destination gets the hash in its first 32 bytes.
            throw new ArgumentException(
                $"Destination must be at least {DigestSize} bytes.",
                nameof(destination));
        }
    }

    /// <summary>
    /// Computes a hash value based on the serialized canonical encoding of the AAD (Authenticated Additional Data)
    /// descriptor.
    /// </summary>
    /// <remarks>
    /// The returned hash is derived from a canonical representation of the AAD descriptor, ensuring
    /// consistent results for equivalent input data. This method does not use a shared hashing context and is safe to
    /// use concurrently. The returned array contains the computed hash value.
    /// </remarks>
    /// <returns>A byte array containing the hash of the AAD descriptor. The array's length is determined by the hashing
    /// algorithm used.</returns>
    public byte[] ComputeAad()
    {
        // 32 bytes is exactly the SHA-256 output, so the overload above always fills the whole
        // array.
        byte[] aad = new byte[DigestSize];
        ComputeAad(aad);
        return aad;
    }
}
