using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalraVo.Client.Domain;

/// <summary>
/// A stored credential: a username and password a host can be bound to exclusively.
/// </summary>
public sealed record CredentialSecret : IVaultSecret
{
    public required string Label { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// Username and Notes are optional. Null is stored as null and decodes back to null.
    /// </summary>
    public string? Username { get; init; }
    public string? Notes { get; init; }

    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        // Whitespace-only text counts as a missing name.
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "A credential needs a name.";
            return false;
        }

        // Only null or empty is refused, so a password made of spaces is accepted as a value.
        if (string.IsNullOrEmpty(Password))
        {
            reason = "A credential needs a password.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>A credential payload paired with its on-the-wire schema version.</summary>
public sealed record CredentialSecretDocument(CredentialSecret Credential, int SchemaVersion)
{
    /// <summary>
    /// True for a payload from a newer client. A caller should keep it rather than re-encode it as
    /// version 1.
    /// </summary>
    public bool IsReadOnly => SchemaVersion > CredentialSecretCodec.CurrentSchemaVersion;
}

/// <summary>The versioned wire format of a credential's sealed payload.</summary>
public static class CredentialSecretCodec
{
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(CredentialSecret credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Validation runs before serialising, so an invalid credential throws and no bytes are
        // produced.
        if (!credential.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(credential));
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            new CredentialPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                Label = credential.Label,
                Password = credential.Password,
                Username = credential.Username,
                Notes = credential.Notes,
            },
            VaultPayloadJsonContext.Default.CredentialPayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out CredentialSecretDocument? document)
    {
        // Cleared first so every false return leaves the out value null.
        document = null;
        CredentialPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, VaultPayloadJsonContext.Default.CredentialPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        // A missing SchemaVersion reads as 0 and is rejected. A higher one is accepted and
        // read-only.
        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        // A missing label becomes empty and a missing password stays null. Validation below
        // refuses both, so the decode returns false.
        var credential = new CredentialSecret
        {
            Label = wire.Label ?? string.Empty,
            Password = wire.Password,
            Username = wire.Username,
            Notes = wire.Notes,
        };
        if (!credential.TryValidate(out _))
        {
            return false;
        }

        document = new(credential, wire.SchemaVersion);
        return true;
    }
}

internal sealed class CredentialPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? Label { get; set; }
    public string? Password { get; set; }
    public string? Username { get; set; }
    public string? Notes { get; set; }
}
