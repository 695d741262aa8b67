using System.Buffers.Binary;
using System.Text;
using CalraVo.Client.Import;
using Xunit;

namespace CalraVo.Tests.Import;

public sealed class SshConfigImportTests : IDisposable
{
    private readonly string home = Directory.CreateTempSubdirectory("calravo-home-").FullName;
    private string Ssh => Path.Combine(home, ".ssh");

    public void Dispose() => Directory.Delete(home, recursive: true);

    /// <summary>An OpenSSH private key file whose body names <paramref name="cipher"/>; the rest of the key is not read.</summary>
    private static string OpenSshKey(string cipher)
    {
        var magic = Encoding.ASCII.GetBytes("openssh-key-v1\0");
        var blob = new byte[magic.Length + 4 + cipher.Length];
        magic.CopyTo(blob, 0);
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(magic.Length), (uint)cipher.Length);
        Encoding.ASCII.GetBytes(cipher).CopyTo(blob, magic.Length + 4);
        return "-----BEGIN OPENSSH PRIVATE KEY-----\n" + Convert.ToBase64String(blob) + "\n-----END OPENSSH PRIVATE KEY-----\n";
    }

    [Fact]
    public async Task ImportsHostsFromTheConfigAndWhatItIncludes()
    {
        Directory.CreateDirectory(Path.Combine(Ssh, "conf.d"));
        File.WriteAllText(Path.Combine(Ssh, "config"), """
            Include ~/.ssh/conf.d/*.conf
            Host web
              HostName 203.0.113.5
              Port 2222
            Host *
              User ops
              Port 22
              IdentityFile ~/.ssh/id_work
              ServerAliveInterval 30
            """);
        File.WriteAllText(Path.Combine(Ssh, "conf.d", "work.conf"), "Host db\n  User postgres\n  ProxyJump web\n");
        File.WriteAllText(Path.Combine(Ssh, "id_work"), OpenSshKey("none"));
        File.WriteAllText(Path.Combine(Ssh, "id_work.pub"), "ssh-ed25519 AAAA work\n");
        var locator = new SshConfigLocator(Ssh);

        var imported = await locator.ReadAsync(TestContext.Current.CancellationToken);

        Assert.Equal(["db", "web"], imported.Hosts.Select(host => host.Alias));
        Assert.Equal(["*"], imported.SkippedPatterns);
        var db = imported.Hosts[0];
        Assert.Equal(("db", "postgres", 22, "web"), (db.Hostname, db.Username, db.Port, db.ProxyJump));
        var web = imported.Hosts[1].ToSecret();
        Assert.Equal(("203.0.113.5", 2222, "ops"), (web.Hostname, web.Port, web.Username));
        Assert.True(web.Options.TryGetValue("ServerAliveInterval", out var interval) && interval == "30");
        Assert.True(web.Options.TryGetValue("IdentityFile", out var identity) && identity == "~/.ssh/id_work");

        var key = locator.ReadIdentity(identity);
        Assert.Equal((Path.Combine(Ssh, "id_work"), true, false, "ssh-ed25519 AAAA work"), (key.Path, key.WasRead, key.IsEncrypted, key.PublicKey));
        Assert.StartsWith("-----BEGIN OPENSSH PRIVATE KEY-----", key.PrivateKeyPem);
    }

    [Fact]
    public void AQuotedHostPatternStaysOnePattern()
    {
        var document = SshConfigParser.Parse("Host \"my box\"\n  HostName 192.0.2.1\n");

        Assert.Equal(["my box"], Assert.Single(document.Blocks).Patterns);
    }

    [Fact]
    public void AKeyFileIsReadOnlyWhenItIsAPrivateKeyAndSaysWhenItIsEncrypted()
    {
        Directory.CreateDirectory(Ssh);
        File.WriteAllText(Path.Combine(Ssh, "locked"), OpenSshKey("aes256-ctr"));
        File.WriteAllText(Path.Combine(Ssh, "notes.txt"), "not a key");

        Assert.True(SshIdentityFiles.Read("locked", Ssh).IsEncrypted);
        Assert.False(SshIdentityFiles.Read("notes.txt", Ssh).WasRead);
        var missing = SshIdentityFiles.Read("~/.ssh/absent", Ssh);
        Assert.Equal((false, "the file does not exist"), (missing.WasRead, missing.Failure));
    }
}
