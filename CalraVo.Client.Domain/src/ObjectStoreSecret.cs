/*
 * Holds the credentials and location of an object-store bucket and converts them to and from
 * versioned UTF-8 JSON. Encode validates the record, copies it into the mutable
 * ObjectStorePayloadDocument and serializes it through the generated JSON context. TryDecode
 * parses the same shape, turns missing strings into empty ones and rejects anything TryValidate
 * refuses. Decoded documents keep their stored schema version, so IsReadOnly can flag data written
 * under a newer schema.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalraVo.Client.Domain;

public sealed record ObjectStoreSecret : IVaultSecret
{
    public required string Label { get; init; }

    public required string Bucket { get; init; }

    public required string AccessKeyId { get; init; }

    public required string SecretAccessKey { get; init; }

    public string? Region { get; init; }

    public string? Endpoint { get; init; }

    public bool UsePathStyle { get; init; }

    public string? Notes { get; init; }

    /// <summary>
    /// Checks run in order and the first failure wins, so a blank Label is reported even when every
    /// other field is empty too; reason is null only on success.
    /// </summary>
    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "A bucket needs a name.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(Bucket))
        {
            reason = "A bucket needs the bucket it points at.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(AccessKeyId) || string.IsNullOrWhiteSpace(SecretAccessKey))
        {
            reason = "A bucket needs an access key id and a secret access key.";
            return false;
        }

        // When Endpoint is present, it must parse as an absolute URI whose scheme is exactly http
        // or https, so an empty string fails here.
        if (Endpoint is not null)
        {
            if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out Uri? endpoint))
            {
                reason = "The endpoint has to be a full URL, like https://minio.internal:9000.";
                return false;
            }

            if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                && !string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal))
            {
                reason = "The endpoint has to be http or https.";
                return false;
            }
        }

        // Either Region or Endpoint alone is enough, but a store with neither is rejected.
        if (Region is null && Endpoint is null)
        {
            reason = "A bucket needs a region, an endpoint, or both.";
            return false;
        }

        reason = null;
        return true;
    }
}

public sealed record ObjectStoreSecretDocument(ObjectStoreSecret Store, int SchemaVersion)
{
    /// <summary>
    /// A payload stamped version 2 decodes under CurrentSchemaVersion 1 but reports true here,
    /// because Encode would restamp it as version 1.
    /// </summary>
    public bool IsReadOnly => SchemaVersion > ObjectStoreSecretCodec.CurrentSchemaVersion;
}

public static class ObjectStoreSecretCodec
{
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(ObjectStoreSecret store)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Throwing here means Encode never emits a payload that fails TryValidate.
        if (!store.TryValidate(out string? reason))
        {
            throw new ArgumentException(reason, nameof(store));
        }

        var payload = new ObjectStorePayloadDocument
        {
            SchemaVersion = CurrentSchemaVersion,
            Label = store.Label,
            Bucket = store.Bucket,
            AccessKeyId = store.AccessKeyId,
            SecretAccessKey = store.SecretAccessKey,
            Region = store.Region,
            Endpoint = store.Endpoint,
            UsePathStyle = store.UsePathStyle,
            Notes = store.Notes
        };

        return JsonSerializer.SerializeToUtf8Bytes(payload, ObjectStorePayloadJsonContext.Default.ObjectStorePayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out ObjectStoreSecretDocument? document)
    {
        document = null;

        ObjectStorePayloadDocument? parsed;
        try
        {
            // Malformed JSON becomes a false result; no other exception type is caught.
            parsed = JsonSerializer.Deserialize(payload, ObjectStorePayloadJsonContext.Default.ObjectStorePayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        // A literal null or a missing SchemaVersion, which reads as the int default 0, is
        // rejected.
        if (parsed is null || parsed.SchemaVersion < 1)
        {
            return false;
        }

        // Missing strings become empty only so the record can be built; the validation below then
        // rejects them.
        var store = new ObjectStoreSecret
        {
            Label = parsed.Label ?? string.Empty,
            Bucket = parsed.Bucket ?? string.Empty,
            AccessKeyId = parsed.AccessKeyId ?? string.Empty,
            SecretAccessKey = parsed.SecretAccessKey ?? string.Empty,
            Region = parsed.Region,
            Endpoint = parsed.Endpoint,
            UsePathStyle = parsed.UsePathStyle,
            Notes = parsed.Notes
        };

        if (!store.TryValidate(out _))
        {
            return false;
        }

        document = new ObjectStoreSecretDocument(store, parsed.SchemaVersion);
        return true;
    }
}

internal sealed class ObjectStorePayloadDocument
{
    public int SchemaVersion { get; set; }

    public string? Label { get; set; }

    public string? Bucket { get; set; }

    public string? AccessKeyId { get; set; }

    public string? SecretAccessKey { get; set; }

    public string? Region { get; set; }

    public string? Endpoint { get; set; }

    public bool UsePathStyle { get; set; }

    public string? Notes { get; set; }
}
