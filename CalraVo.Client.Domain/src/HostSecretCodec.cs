using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace CalraVo.Client.Domain
{
    /// <summary>
    /// Schema-versioned encodings for the secret sealed in a <see cref="VaultKind.Host"/> blob. Eleven revisions, each a superset of the
    /// last, left appendable:
    /// <list type="bullet">
    /// <item><description><b>v1</b> — host, port, username, notes, jump chain, options, relay flag. Payloads written before the managed
    /// ssh key was added are exactly a v1 JSON object, so they still decode.</description></item>
    /// <item><description><b>v2</b> — adds an optional managed ssh key to reuse (<see cref="HostSecret.SshKeyId"/>); the
    /// version is written only when such a host needs it, so hosts without one keep the v1 payload exactly.</description></item>
    /// <item><description><b>v3</b> — adds an optional stored credential to reuse (<see cref="HostSecret.CredentialId"/>); written only when
    /// one needs it, the same incremental discipline.</description></item>
    /// <item><description><b>v4</b> — adds an optional folder (<see cref="HostSecret.GroupId"/>); again written only when a host needs it.</description></item>
    /// <item><description><b>v5</b> — adds an individual ssh port (<see cref="HostSecret.Port"/>, absent means 22) and the ask-for-password choice
    /// (<see cref="HostSecret.AsksForPassword"/>). Both ride the payload, written only when they carry something, so every host
    /// before it round-trips byte for byte.</description></item>
    /// <item><description><b>v6</b> — adds the host tags (<see cref="HostSecret.TagIds"/>); written only when a host has any, so
    /// untagged hosts round-trip byte for byte.</description></item>
    /// <item><description><b>v7</b> — adds the host frequent paths (<see cref="HostSecret.PinnedPaths"/>); written only when a
    /// host has any, so unpinned hosts still round-trip byte for byte.</description></item>
    /// <item><description><b>v8</b> — adds the host port forwardings (<see cref="HostSecret.PortForwards"/>); written only when a
    /// host has any, so hosts without rules still round-trip byte for byte.</description></item>
    /// <item><description><b>v9</b> — adds the host Spelunk route (<see cref="HostSecret.Spelunk"/>); written only when a
    /// host actually has one, so hosts without a route still round-trip byte for byte.</description></item>
    /// <item><description><b>v10</b> — adds the Spelunk sign-in flag (<see cref="SpelunkRoute.SignInThroughSpelunk"/>).</description></item>
    /// <item><description><b>v11</b> — adds the signed-in device of the route (<see cref="SpelunkRoute.SignedInDeviceId"/>).</description></item>
    /// </list>
    /// A host with a Spelunk route is written at v11.
    /// </summary>
    public static class HostSecretCodec
    {
        public const int BaseSchemaVersion = 1;
        public const int SshKeyIdSchemaVersion = 2;
        public const int CredentialIdSchemaVersion = 3;
        public const int GroupIdSchemaVersion = 4;
        public const int PortInheritSchemaVersion = 5;
        public const int TagIdsSchemaVersion = 6;
        public const int PinnedPathsSchemaVersion = 7;
        public const int PortForwardsSchemaVersion = 8;
        public const int SpelunkSchemaVersion = 9;
        public const int SpelunkSignInSchemaVersion = 10;
        public const int SpelunkSignedInDeviceSchemaVersion = 11;
        /// <summary>
        /// Always the newest revision. A new field needs its own constant, this pointed at it, and
        /// a bump in SchemaVersionFor.
        /// </summary>
        public const int CurrentSchemaVersion = SpelunkSignedInDeviceSchemaVersion;

        public static byte[] Encode(HostSecret host)
        {
            // Encode refuses an invalid host with an ArgumentException carrying the rejection
            // text, so only hosts that validate are sealed.
            ArgumentNullException.ThrowIfNull(host);
            if (!host.TryValidate(out string? rejection))
            {
                throw new ArgumentException(rejection, nameof(host));
            }

            // Keyed by the option name comparer so options are written in a stable sorted order,
            // and equal hosts encode to the same bytes. Names the comparer treats as equal keep
            // only the last value.
            SortedDictionary<string, string> options = new(HostOption.NameComparer);
            foreach (HostOption option in host.Options)
            {
                options[option.Name] = option.Value;
            }

            HostPayloadDocument document = new()
            {
                SchemaVersion = SchemaVersionFor(host),
                Label = host.Label,
                Hostname = host.Hostname,
                Port = host.Port,
                Username = host.Username,
                Notes = host.Notes,
                JumpHostIds = host.JumpHostIds.ToArray(),
                Options = options,
                RelayEnabled = host.RelayEnabled,
                SshKeyId = host.SshKeyId,
                CredentialId = host.CredentialId,
                GroupId = host.GroupId,
                AsksForPassword = host.AsksForPassword is true ? true : null,
                TagIds = host.TagIds.Count == 0 ? null : host.TagIds.ToArray(),
                PinnedPaths = host.PinnedPaths.Count == 0 ? null : host.PinnedPaths.ToArray(),
                PortForwards = host.PortForwards.Count == 0
                    ? null
                    : [.. host.PortForwards.Select(PortForwardDocument.From)],
                Spelunk = host.Spelunk is { } route ? SpelunkPayloadDocument.From(route) : null,
            };

            return JsonSerializer.SerializeToUtf8Bytes(document, HostPayloadJsonContext.Default.HostPayloadDocument);
        }

        /// <summary>
        /// Schema 1 when a host uses nothing newer, each newer field bumping it. So every host written before a field was added keeps its
        /// exact older payload — the format grows, the data doesn't churn.
        /// </summary>
        private static int SchemaVersionFor(HostSecret host)
        {
            // Every check uses Math.Max, so the result is the highest version any used field
            // needs, and the checks can run in any order.
            int version = BaseSchemaVersion;
            if (host.SshKeyId is not null)
            {
                version = Math.Max(version, SshKeyIdSchemaVersion);
            }

            if (host.CredentialId is not null)
            {
                version = Math.Max(version, CredentialIdSchemaVersion);
            }

            if (host.GroupId is not null)
            {
                version = Math.Max(version, GroupIdSchemaVersion);
            }

            // Port and the ask-for-password choice share v5. A port of 22 set explicitly still
            // bumps to v5; only an absent port means 22.
            if (host.Port is not null || host.AsksForPassword is true)
            {
                version = Math.Max(version, PortInheritSchemaVersion);
            }

            if (host.TagIds.Count > 0)
            {
                version = Math.Max(version, TagIdsSchemaVersion);
            }

            if (host.PinnedPaths.Count > 0)
            {
                version = Math.Max(version, PinnedPathsSchemaVersion);
            }

            if (host.PortForwards.Count > 0)
            {
                version = Math.Max(version, PortForwardsSchemaVersion);
            }

            if (host.Spelunk is not null)
            {
                // A route jumps straight to v11, not v9, because the route always carries the
                // sign-in flag and device fields from v10 and v11.
                version = Math.Max(version, SpelunkSignedInDeviceSchemaVersion);
            }

            return version;
        }

        /// <summary>Decodes a v1+ host payload. <c>false</c> when the bytes aren't one or don't make a valid host.</summary>
        public static bool TryDecode(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out HostSecretDocument? document)
        {
            document = null;
            HostPayloadDocument? parsed;
            try
            {
                // Malformed JSON surfaces as JsonException and becomes a plain false, not an
                // exception to the caller.
                parsed = JsonSerializer.Deserialize(payload, HostPayloadJsonContext.Default.HostPayloadDocument);
            }
            catch (JsonException)
            {
                return false;
            }

            // A record without a schemaVersion field deserializes with 0, so this check rejects it
            // along with any negative value. A JSON literal null comes back as a null document and
            // is rejected here too.
            if (parsed is null || parsed.SchemaVersion < BaseSchemaVersion)
            {
                return false;
            }

            if (!TryBuild(parsed, out HostSecret? host))
            {
                return false;
            }

            // The stored version is reported as read, not recomputed, so callers can tell which
            // schema the bytes were written at.
            document = new HostSecretDocument(host, parsed.SchemaVersion);
            return true;
        }

        private static bool TryBuild(HostPayloadDocument parsed, [NotNullWhen(true)] out HostSecret? host)
        {
            host = null;
            // A missing options object counts as no options. Any option HostOptions refuses fails
            // the whole decode; the reason is discarded.
            if (!HostOptions.TryCreate((parsed.Options ?? new SortedDictionary<string, string>()).Select(static entry => new HostOption(entry.Key, entry.Value)), out HostOptions options, out _))
            {
                return false;
            }

            if (!TryBuildForwards(parsed.PortForwards, out PortForwardList forwards))
            {
                return false;
            }

            HostSecret candidate = new()
            {
                Label = parsed.Label ?? string.Empty,
                Hostname = parsed.Hostname ?? string.Empty,
                Port = parsed.Port,
                Username = parsed.Username,
                Notes = parsed.Notes,
                JumpHostIds = JumpChain.Create(parsed.JumpHostIds ?? []),
                Options = options,
                RelayEnabled = parsed.RelayEnabled,
                SshKeyId = parsed.SshKeyId,
                CredentialId = parsed.CredentialId,
                GroupId = parsed.GroupId,
                AsksForPassword = parsed.AsksForPassword is true ? true : null,
                TagIds = TagSet.Create(parsed.TagIds ?? []),
                PinnedPaths = PinnedPathList.Create(parsed.PinnedPaths ?? []),
                PortForwards = forwards,
                Spelunk = RouteFrom(parsed.Spelunk),
            };

            // Decoded data must pass the same check Encode demands, so any host TryDecode returns
            // can be encoded again without throwing.
            if (!candidate.TryValidate(out _))
            {
                return false;
            }

            host = candidate;
            return true;
        }

        /// <summary>
        /// Parses the stored forwards into their rules. A rule missing its id, kind or bind port fails the whole payload rather than
        /// being left for <see cref="PortForwardList.Create"/> to mint a fresh id for, which would hand a decoded host a different
        /// identity every time it was opened.
        /// </summary>
        private static bool TryBuildForwards(
            PortForwardDocument[]? parsed,
            [NotNullWhen(true)] out PortForwardList forwards)
        {
            forwards = PortForwardList.Empty;
            if (parsed is null)
            {
                return true;
            }

            List<PortForwardRule> rules = new(parsed.Length);
            foreach (PortForwardDocument? entry in parsed)
            {
                // A null entry in the array fails the payload the same way as an entry missing a
                // required field.
                if (entry?.Id is not { } id || entry.Kind is not { } kind || entry.BindPort is not { } port)
                {
                    return false;
                }

                rules.Add(new PortForwardRule
                {
                    Id = id,
                    Kind = (PortForwardKind)kind,
                    BindPort = port,
                    TargetHost = entry.TargetHost,
                    TargetPort = entry.TargetPort,
                });
            }

            forwards = PortForwardList.Create(rules);
            return true;
        }

        /// <summary>Builds the route from its document; a missing server id just becomes "no server", the ref doing the rest.</summary>
        private static SpelunkRoute? RouteFrom(SpelunkPayloadDocument? parsed)
        {
            return parsed is null
                ? null
                : new SpelunkRoute
                {
                    ApiBase = parsed.Api ?? string.Empty,
                    ServerId = parsed.ServerId ?? Guid.Empty,
                    SignInThroughSpelunk = parsed.SignIn is true,
                    SignedInDeviceId = parsed.SignedInDeviceId,
                };
        }
    }

    /// <summary>
    /// Wire shape of the sealed JSON. The property names are the stored field names, so renaming
    /// one makes existing records read that field as absent.
    /// </summary>
    internal sealed class HostPayloadDocument
    {
        public int SchemaVersion { get; set; }
        public string? Label { get; set; }
        public string? Hostname { get; set; }
        public int? Port { get; set; }
        public string? Username { get; set; }
        public string? Notes { get; set; }
        public Guid[]? JumpHostIds { get; set; }
        public SortedDictionary<string, string>? Options { get; set; }
        public bool RelayEnabled { get; set; }
        public Guid? SshKeyId { get; set; }
        public Guid? CredentialId { get; set; }
        public Guid? GroupId { get; set; }
        public bool? AsksForPassword { get; set; }
        public Guid[]? TagIds { get; set; }
        public string[]? PinnedPaths { get; set; }
        public PortForwardDocument[]? PortForwards { get; set; }
        public SpelunkPayloadDocument? Spelunk { get; set; }
    }
}
