using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Domain;

/// <summary>
/// The secret payload of one host group -- the label is held here too (the
/// outer <see cref="VaultObjectEnvelope.Label"/> duplicates it merely as a
/// server-index title), and so is everything else about the group besides its
/// id and its place in the folder tree: its parent group, and the connection
/// defaults it passes down to its hosts.
/// </summary>
public sealed record HostGroupSecret : IVaultSecret
{
    /// <summary>The group's display name.</summary>
    public required string Label { get; init; }

    /// <summary>
    /// The enclosing group, or <c>null</c> for a root-level group. Whether the
    /// referenced id names a live group is the editor's concern, not the
    /// codec's -- an orphan stays representable, just like a host manual's
    /// dangling key or credential reference.
    /// </summary>
    public Guid? ParentId { get; init; }

    /// <summary>The SSH port this group's hosts default to, when set.</summary>
    public int? DefaultPort { get; init; }

    /// <summary>The SSH username this group's hosts default to, when set.</summary>
    public string? DefaultUsername { get; init; }

    /// <summary>
    /// The stored key this group's hosts default to when their manual carries
    /// no key of its own, when set -- resolved exactly like a host manual's
    /// own key.
    /// </summary>
    public Guid? DefaultSshKeyId { get; init; }

    /// <summary>
    /// The credential this group's hosts default to when their manual carries
    /// no credential of its own, when set -- resolved exactly like a host
    /// manual's own credential.
    /// </summary>
    public Guid? DefaultCredentialId { get; init; }

    /// <inheritdoc/>
    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        // Whitespace-only names fail too. This is also why a payload without a label fails to
        // decode: TryDecode turns it into an empty string.
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "A group needs a name.";
            return false;
        }

        // No parent is spelled only as null. Guid.Empty is rejected so that "root-level" has a
        // single encoding.
        if (ParentId == Guid.Empty)
        {
            reason = "A parent reference cannot be an empty id; use no parent instead.";
            return false;
        }

        // The pattern does not match null, so an unset default passes; 0 and 65536 fail.
        if (DefaultPort is < 1 or > 65535)
        {
            reason = $"A default port must be between 1 and 65535, not {DefaultPort}.";
            return false;
        }

        // As with the parent, "no default key" must be null rather than Guid.Empty.
        if (DefaultSshKeyId == Guid.Empty)
        {
            reason = "An SSH key reference cannot be an empty id; use no default key instead.";
            return false;
        }

        if (DefaultCredentialId == Guid.Empty)
        {
            reason = "A credential reference cannot be an empty id; use no default credential instead.";
            return false;
        }

        // Either default alone, or neither, is accepted.
        if (DefaultSshKeyId is not null && DefaultCredentialId is not null)
        {
            reason = "A group defaults to a key or to a credential, not both.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>
/// A group decoded by <see cref="HostGroupSecretCodec.TryDecode"/>, together
/// with the schema version the stored document declared -- the parent id and
/// the connection defaults must carry theirs up, so a later save encodes at
/// that version instead of downgrading a newer client's group behind its back.
/// </summary>
/// <param name="Group">The group the payload carried.</param>
/// <param name="SchemaVersion">The schema version the stored document declared.</param>
public sealed record HostGroupSecretDocument(HostGroupSecret Group, int SchemaVersion)
{
    /// <summary>
    /// Whether this document comes from a newer schema than this client writes — that
    /// group must be opened read-only, because saving it would silently
    /// discard whatever a newer client wrote down.
    /// </summary>
    public bool IsReadOnly => SchemaVersion > HostGroupSecretCodec.CurrentSchemaVersion;
}

/// <summary>
/// The one place the host group payload's JSON schema lives. Schema version 1
/// documents (label only) and every later version's are decodable; versions 1
/// and 2 are writable. Unknown members of a newer document are
/// ignored rather than rejected, the same rule the envelope codec and
/// <see cref="HostSecretCodec"/> follow.
/// </summary>
public static class HostGroupSecretCodec
{
    /// <summary>The schema version of a label-only group payload.</summary>
    public const int BaseSchemaVersion = 1;

    /// <summary>
    /// The schema version of a payload carrying the parent reference and
    /// connection defaults.
    /// </summary>
    public const int ParentAndDefaultsSchemaVersion = 2;

    /// <summary>The schema version this codec writes by default.</summary>
    public const int CurrentSchemaVersion = ParentAndDefaultsSchemaVersion;

    /// <summary>
    /// Serializes a group into its payload as UTF-8 JSON, at the lowest schema
    /// version that still holds all the group's information: groups without a
    /// parent and without defaults keep version 1, so an older client can still
    /// read such a group.
    /// </summary>
    /// <param name="group">The group to encode.</param>
    /// <exception cref="ArgumentException">Thrown when the group is not valid —
    /// see <see cref="HostGroupSecret.TryValidate"/>.</exception>
    public static byte[] Encode(HostGroupSecret group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Validating before serializing means anything written here passes the same TryValidate
        // check when TryDecode reads it back.
        if (!group.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(group));
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            new HostGroupPayloadDocument
            {
                SchemaVersion = SchemaVersionFor(group),
                Label = group.Label,
                ParentId = group.ParentId,
                DefaultPort = group.DefaultPort,
                DefaultUsername = group.DefaultUsername,
                DefaultSshKeyId = group.DefaultSshKeyId,
                DefaultCredentialId = group.DefaultCredentialId,
            },
            HostGroupPayloadJsonContext.Default.HostGroupPayloadDocument);
    }

    /// <summary>The lowest schema version that still holds the whole group.</summary>
    static int SchemaVersionFor(HostGroupSecret group)
    {
        // Starts at the label-only version and is raised only when a later field is present. For
        // example, a label alone gives 1, and a label plus DefaultPort 2222 gives 2.
        var version = BaseSchemaVersion;

        // Any non-null field raises the version, including an empty DefaultUsername, since only
        // null counts as unset.
        if (group.ParentId is not null || group.DefaultPort is not null
            || group.DefaultUsername is not null || group.DefaultSshKeyId is not null
            || group.DefaultCredentialId is not null)
        {
            version = Math.Max(version, ParentAndDefaultsSchemaVersion);
        }

        return version;
    }

    /// <summary>
    /// Attempts to parse a group payload, keeping the schema version it was
    /// stored at -- <c>false</c> for malformed JSON, an unsupported schema
    /// version (zero or negative), or a group carrying content the schema
    /// cannot hold.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out HostGroupSecretDocument? document)
    {
        // Cleared first, so every false return leaves the document null.
        document = null;

        HostGroupPayloadDocument? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize(
                payload,
                HostGroupPayloadJsonContext.Default.HostGroupPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        // A JSON null literal deserializes to null. A missing schema version leaves 0 and is
        // rejected. Versions above CurrentSchemaVersion pass here and are reported through
        // IsReadOnly.
        if (parsed == null || parsed.SchemaVersion < BaseSchemaVersion)
        {
            return false;
        }

        var secret = new HostGroupSecret
        {
            Label = parsed.Label ?? string.Empty,
            ParentId = parsed.ParentId,
            DefaultPort = parsed.DefaultPort,
            DefaultUsername = parsed.DefaultUsername,
            DefaultSshKeyId = parsed.DefaultSshKeyId,
            DefaultCredentialId = parsed.DefaultCredentialId,
        };
        // The same rules Encode enforces, so a stored group that would fail them is refused rather
        // than loaded.
        if (!secret.TryValidate(out _))
        {
            return false;
        }

        // Keeps the declared version rather than recomputing it, so a version 2 document holding
        // only a label still reports 2.
        document = new HostGroupSecretDocument(secret, parsed.SchemaVersion);
        return true;
    }
}

/// <summary>
/// The wire shape of a group payload. <see cref="DefaultPort"/> is an
/// <c>int?</c>: a group's default is genuinely optional, with <c>null</c>
/// meaning "the connection's own port applies".
/// </summary>
sealed class HostGroupPayloadDocument
{
    public int SchemaVersion { get; set; }

    public string? Label { get; set; }

    public Guid? ParentId { get; set; }

    public int? DefaultPort { get; set; }

    public string? DefaultUsername { get; set; }

    public Guid? DefaultSshKeyId { get; set; }

    public Guid? DefaultCredentialId { get; set; }
}
