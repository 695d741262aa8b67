using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalraVo.Client.Domain;

/// <summary>
/// An SSH private key kept in the vault: the PEM or OpenSSH text, its passphrase when it has one, and its public half
/// when that was stored.
/// </summary>
public sealed record SshKeySecret : IVaultSecret
{
    public required string Label { get; init; }
    public required string PrivateKeyPem { get; init; }
    public string? Passphrase { get; init; }
    public string? PublicKey { get; init; }
    public string? Notes { get; init; }

    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(Label))
        {
            reason = "An SSH key needs a name.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(PrivateKeyPem)
            || !PrivateKeyPem.Contains("-----BEGIN ", StringComparison.Ordinal)
            || !PrivateKeyPem.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
        {
            reason = "An SSH key needs its private key in PEM or OpenSSH form.";
            return false;
        }

        reason = null;
        return true;
    }
}

/// <summary>An SSH key payload paired with its on-the-wire schema version.</summary>
public sealed record SshKeySecretDocument(SshKeySecret Key, int SchemaVersion)
{
    public bool IsReadOnly => SchemaVersion > SshKeySecretCodec.CurrentSchemaVersion;
}

/// <summary>The versioned wire format of an SSH key's sealed payload.</summary>
public static class SshKeySecretCodec
{
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(SshKeySecret key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!key.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(key));
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            new SshKeyPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                Label = key.Label,
                PrivateKeyPem = key.PrivateKeyPem,
                Passphrase = key.Passphrase,
                PublicKey = key.PublicKey,
                Notes = key.Notes,
            },
            VaultPayloadJsonContext.Default.SshKeyPayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out SshKeySecretDocument? document)
    {
        document = null;
        SshKeyPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, VaultPayloadJsonContext.Default.SshKeyPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        var key = new SshKeySecret
        {
            Label = wire.Label ?? string.Empty,
            PrivateKeyPem = wire.PrivateKeyPem ?? string.Empty,
            Passphrase = wire.Passphrase,
            PublicKey = wire.PublicKey,
            Notes = wire.Notes,
        };
        if (!key.TryValidate(out _))
        {
            return false;
        }

        document = new(key, wire.SchemaVersion);
        return true;
    }
}

internal sealed class SshKeyPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? Label { get; set; }
    public string? PrivateKeyPem { get; set; }
    public string? Passphrase { get; set; }
    public string? PublicKey { get; set; }
    public string? Notes { get; set; }
}

public sealed record SshKeyMergeResult(SshKeySecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Three-way merge of an SSH key, field by field; the private key and passphrase are redacted in conflicts.</summary>
public static class SshKeySecretMerge
{
    public static SshKeyMergeResult Merge(SshKeySecret ancestor, SshKeySecret local, SshKeySecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        var conflicts = new List<HostFieldConflict>();
        var merged = new SshKeySecret
        {
            Label = SecretFieldMerge.Text("Label", ancestor.Label, local.Label, remote.Label, conflicts)!,
            PrivateKeyPem = SecretFieldMerge.Text("PrivateKeyPem", ancestor.PrivateKeyPem, local.PrivateKeyPem, remote.PrivateKeyPem, conflicts, redact: true)!,
            Passphrase = SecretFieldMerge.Text("Passphrase", ancestor.Passphrase, local.Passphrase, remote.Passphrase, conflicts, redact: true),
            PublicKey = SecretFieldMerge.Text("PublicKey", ancestor.PublicKey, local.PublicKey, remote.PublicKey, conflicts),
            Notes = SecretFieldMerge.Text("Notes", ancestor.Notes, local.Notes, remote.Notes, conflicts),
        };

        return new SshKeyMergeResult(merged, conflicts);
    }
}
