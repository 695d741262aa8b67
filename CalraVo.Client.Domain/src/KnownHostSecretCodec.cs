using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace CalraVo.Client.Domain;

/// <summary>The versioned wire format of a pinned host key's sealed payload (<see cref="KnownHostSecret"/>).</summary>
public static class KnownHostSecretCodec
{
    /// <summary>The payload version this client writes; <see cref="KnownHostSecretDocument.IsReadOnly"/> is above it.</summary>
    public const int CurrentSchemaVersion = 1;

    public static byte[] Encode(KnownHostSecret knownHost)
    {
        ArgumentNullException.ThrowIfNull(knownHost);
        if (!knownHost.TryValidate(out var reason))
        {
            throw new ArgumentException(reason, nameof(knownHost));
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            new KnownHostPayloadDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                Host = knownHost.Host,
                Port = knownHost.Port,
                Algorithm = knownHost.Algorithm,
                Fingerprint = knownHost.Fingerprint,
            },
            VaultPayloadJsonContext.Default.KnownHostPayloadDocument);
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out KnownHostSecretDocument? document)
    {
        document = null;
        KnownHostPayloadDocument? wire;
        try
        {
            wire = JsonSerializer.Deserialize(payload, VaultPayloadJsonContext.Default.KnownHostPayloadDocument);
        }
        catch (JsonException)
        {
            return false;
        }

        if (wire is null || wire.SchemaVersion < 1)
        {
            return false;
        }

        var knownHost = new KnownHostSecret
        {
            Host = wire.Host ?? string.Empty,
            Port = wire.Port,
            Algorithm = wire.Algorithm ?? string.Empty,
            Fingerprint = wire.Fingerprint ?? string.Empty,
        };
        if (!knownHost.TryValidate(out _))
        {
            return false;
        }

        document = new(knownHost, wire.SchemaVersion);
        return true;
    }
}

internal sealed class KnownHostPayloadDocument
{
    public int SchemaVersion { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Algorithm { get; set; }
    public string? Fingerprint { get; set; }
}

public sealed record KnownHostMergeResult(KnownHostSecret Merged, IReadOnlyList<HostFieldConflict> Conflicts)
{
    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>Three-way merge of a pinned host key, field by field.</summary>
public static class KnownHostSecretMerge
{
    public static KnownHostMergeResult Merge(KnownHostSecret ancestor, KnownHostSecret local, KnownHostSecret remote)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        var conflicts = new List<HostFieldConflict>();
        var merged = new KnownHostSecret
        {
            Host = SecretFieldMerge.Text("Host", ancestor.Host, local.Host, remote.Host, conflicts)!,
            Port = SecretFieldMerge.Field("Port", ancestor.Port, local.Port, remote.Port, conflicts,
                port => port.ToString(CultureInfo.InvariantCulture)),
            Algorithm = SecretFieldMerge.Text("Algorithm", ancestor.Algorithm, local.Algorithm, remote.Algorithm, conflicts)!,
            Fingerprint = SecretFieldMerge.Text("Fingerprint", ancestor.Fingerprint, local.Fingerprint, remote.Fingerprint, conflicts)!,
        };

        return new KnownHostMergeResult(merged, conflicts);
    }
}
