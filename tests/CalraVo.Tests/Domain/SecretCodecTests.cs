using System.Text;
using CalraVo.Client.Domain;
using Xunit;

namespace CalraVo.Tests.Domain;

public sealed class SecretCodecTests
{
    private delegate bool TryDecode<TDocument>(ReadOnlySpan<byte> payload, out TDocument? document);

    private static TDocument Decoded<TDocument>(byte[] payload, TryDecode<TDocument> decode)
    {
        Assert.True(decode(payload, out var document));
        return document!;
    }

    private static readonly Guid KeyId = Guid.CreateVersion7();

    internal static readonly HostSecret Host = new()
    {
        Label = "web",
        Hostname = "203.0.113.5",
        Port = 2222,
        Username = "core",
        SshKeyId = KeyId,
        TagIds = TagSet.Create([Guid.CreateVersion7(), Guid.CreateVersion7()]),
        Spelunk = new SpelunkRoute { ApiBase = "https://spelunk.test", ServerId = Guid.CreateVersion7(), SignInThroughSpelunk = true, SignedInDeviceId = Guid.CreateVersion7() },
    };

    [Fact]
    public void EverySecretComesBackFromItsPayloadAsWritten()
    {
        var group = new HostGroupSecret { Label = "prod", DefaultPort = 22, DefaultUsername = "ops" };
        var snippet = new SnippetSecret { Label = "uptime", Command = "uptime\n", RunsOnInsert = true };
        var store = new ObjectStoreSecret { Label = "backups", Bucket = "b1", AccessKeyId = "AK", SecretAccessKey = "SK", Region = "eu-central-1", Endpoint = null, UsePathStyle = true };
        var connection = new ConnectionLogSecret { HostLabel = "web", Address = "core@203.0.113.5", HostId = Guid.CreateVersion7(), Kind = ConnectionKind.Sftp, StartedAt = DateTimeOffset.UnixEpoch, Duration = TimeSpan.FromSeconds(3), Outcome = ConnectionOutcome.Refused, DeviceName = "laptop" };
        var credential = new CredentialSecret { Label = "db", Password = "hunter2", Username = "postgres", Notes = "n" };
        var key = new SshKeySecret { Label = "id_ed25519", PrivateKeyPem = "-----BEGIN OPENSSH PRIVATE KEY-----\nAAAA\n-----END OPENSSH PRIVATE KEY-----\n", Passphrase = "p", PublicKey = "ssh-ed25519 AAAA" };
        var tag = new TagSecret { Label = "Production" };
        var activity = new ActivityLogSecret { ItemKind = "Host", ItemId = Guid.CreateVersion7(), ItemLabel = "web", Operation = ActivityOperation.Updated, ChangedFields = "Name, Port", At = DateTimeOffset.UnixEpoch, DeviceName = "laptop", ActorUserId = Guid.CreateVersion7() };
        var knownHost = new KnownHostSecret { Host = "203.0.113.5", Port = 22, Algorithm = "ssh-ed25519", Fingerprint = "SHA256:abc" };

        Assert.Equal(Host, Decoded<HostSecretDocument>(HostSecretCodec.Encode(Host), HostSecretCodec.TryDecode).Host);
        Assert.Equal(group, Decoded<HostGroupSecretDocument>(HostGroupSecretCodec.Encode(group), HostGroupSecretCodec.TryDecode).Group);
        Assert.Equal(snippet, Decoded<SnippetSecretDocument>(SnippetSecretCodec.Encode(snippet), SnippetSecretCodec.TryDecode).Snippet);
        Assert.Equal(store, Decoded<ObjectStoreSecretDocument>(ObjectStoreSecretCodec.Encode(store), ObjectStoreSecretCodec.TryDecode).Store);
        Assert.Equal(connection, Decoded<ConnectionLogSecretDocument>(ConnectionLogSecretCodec.Encode(connection), ConnectionLogSecretCodec.TryDecode).Entry);
        Assert.Equal(credential, Decoded<CredentialSecretDocument>(CredentialSecretCodec.Encode(credential), CredentialSecretCodec.TryDecode).Credential);
        Assert.Equal(key, Decoded<SshKeySecretDocument>(SshKeySecretCodec.Encode(key), SshKeySecretCodec.TryDecode).Key);
        Assert.Equal(tag, Decoded<TagSecretDocument>(TagSecretCodec.Encode(tag), TagSecretCodec.TryDecode).Tag);
        Assert.Equal(activity, Decoded<ActivityLogSecretDocument>(ActivityLogSecretCodec.Encode(activity), ActivityLogSecretCodec.TryDecode).Entry);
        Assert.Equal(knownHost, Decoded<KnownHostSecretDocument>(KnownHostSecretCodec.Encode(knownHost), KnownHostSecretCodec.TryDecode).KnownHost);
    }

    [Fact]
    public void APayloadThatIsNotAValidSecretIsRefusedAndANewerOneIsReadOnly()
    {
        Assert.False(CredentialSecretCodec.TryDecode("{\"label\":\"db\",\"password\":\"x\"}"u8, out _));
        Assert.False(TagSecretCodec.TryDecode("{\"schemaVersion\":1,\"label\":\"a\\u0007b\"}"u8, out _));
        Assert.False(SshKeySecretCodec.TryDecode("{\"schemaVersion\":1,\"label\":\"k\",\"privateKeyPem\":\"not a key\"}"u8, out _));
        Assert.False(KnownHostSecretCodec.TryDecode("not json"u8, out _));
        Assert.Throws<ArgumentException>(() => TagSecretCodec.Encode(new TagSecret { Label = " " }));

        Assert.True(TagSecretCodec.TryDecode(Encoding.UTF8.GetBytes("{\"schemaVersion\":2,\"label\":\"x\",\"colour\":\"red\"}"), out var newer));
        Assert.True(newer.IsReadOnly);
    }

    [Fact]
    public void MergesTakeEachSidesEditAndKeepTheServersValueOnAClash()
    {
        var credential = new CredentialSecret { Label = "db", Password = "old", Username = "u" };
        var credentials = CredentialSecretMerge.Merge(credential,
            credential with { Username = "local", Password = "mine" },
            credential with { Notes = "remote", Password = "theirs" });
        Assert.Equal(credential with { Username = "local", Notes = "remote", Password = "theirs" }, credentials.Merged);
        var clash = Assert.Single(credentials.Conflicts);
        Assert.Equal(("Password", MergeSide.Local), (clash.Field, clash.DiscardedSide));
        Assert.DoesNotContain("mine", clash.Discarded);

        var key = new SshKeySecret { Label = "k", PrivateKeyPem = "-----BEGIN OPENSSH PRIVATE KEY-----\nA\n-----END OPENSSH PRIVATE KEY-----" };
        var keys = SshKeySecretMerge.Merge(key, key with { PrivateKeyPem = key.PrivateKeyPem + "\n" }, key with { Label = "k2", PrivateKeyPem = key.PrivateKeyPem + " " });
        Assert.Equal("k2", keys.Merged.Label);
        Assert.DoesNotContain("PRIVATE", Assert.Single(keys.Conflicts).Discarded);

        var tag = new TagSecret { Label = "a" };
        var tags = TagSecretMerge.Merge(tag, tag with { Label = "c" }, tag with { Label = "b" });
        Assert.Equal(("b", "c"), (tags.Merged.Label, tags.Conflicts[0].Discarded));

        var snippet = new SnippetSecret { Label = "s", Command = "ls" };
        var snippets = SnippetSecretMerge.Merge(snippet, snippet with { RunsOnInsert = true }, snippet with { Command = "ls -la" });
        Assert.Equal((true, "ls -la", false), (snippets.Merged.RunsOnInsert, snippets.Merged.Command, snippets.HasConflicts));

        var knownHost = new KnownHostSecret { Host = "h", Port = 22, Algorithm = "ssh-ed25519", Fingerprint = "SHA256:a" };
        var knownHosts = KnownHostSecretMerge.Merge(knownHost, knownHost with { Fingerprint = "SHA256:l" }, knownHost with { Fingerprint = "SHA256:r" });
        Assert.Equal(("SHA256:r", "SHA256:l"), (knownHosts.Merged.Fingerprint, knownHosts.Conflicts[0].Discarded));

        var hosts = HostSecretMerge.Merge(Host, Host with { Port = 2200 }, Host with { Username = "root", Port = 2201 });
        Assert.Equal((2201, "root"), (hosts.Merged.Port, hosts.Merged.Username));
        Assert.Equal(("2201", "2200"), (hosts.Conflicts[0].Kept, hosts.Conflicts[0].Discarded));

        // A key bound on one device and a credential on the other: the server's binding is kept whole, so the host still seals.
        var credentialId = Guid.CreateVersion7();
        var bindings = HostSecretMerge.Merge(Host with { SshKeyId = null }, Host, Host with { SshKeyId = null, CredentialId = credentialId });
        Assert.Equal((null, credentialId, "Authentication"), (bindings.Merged.SshKeyId, bindings.Merged.CredentialId, bindings.Conflicts[0].Field));
        var groupBindings = HostGroupSecretMerge.Merge(new HostGroupSecret { Label = "g" }, new HostGroupSecret { Label = "g", DefaultSshKeyId = KeyId }, new HostGroupSecret { Label = "g", DefaultCredentialId = credentialId });
        Assert.True(groupBindings.Merged.TryValidate(out _) && groupBindings.HasConflicts);

        var entry = new ActivityLogSecret { ItemKind = "Host", ItemLabel = "web", DeviceName = "a" };
        var entries = ActivityLogSecretMerge.Merge(entry, entry with { DeviceName = "b" }, entry);
        Assert.Equal((entry, true), (entries.Merged, entries.HasConflicts));
    }
}
