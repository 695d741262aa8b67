/*
 * Checks the SSH client against the shared sshd fixture. It covers host key trust, sign-in by key
 * and by password, shell input and output, local and dynamic port forwards, and SFTP. Each test
 * builds an SshNetConnectionFactory over a known-host store. TrustingFactoryAsync fills that store
 * with the fixture's real host key so that connections get past the host key check. Every
 * connection, shell, forward and SFTP session is disposed with await using.
 */
using System.Net.Sockets;
using System.Text;
using CalraVo.Client.Ssh;
using CalraVo.Tests.Support;
using Renci.SshNet.Common;
using Xunit;

namespace CalraVo.Tests.Ssh;

public sealed class SshTests(SshdFixture sshd)
{
    /// <summary>
    /// The test's cancellation token, so socket reads and waits stop when the run is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Builds a request for the fixture's host, port and user; only the credential varies between
    /// tests.
    /// </summary>
    private SshConnectionRequest Request(SshCredential credential) =>
        new(SshdFixture.Host, sshd.Port, SshdFixture.User, credential);

    private SshConnectionRequest PasswordRequest => Request(new SshPasswordCredential(SshdFixture.Password));

    /// <summary>
    /// Trusts the fixture's host key up front. Without this, ConnectAsync throws
    /// SshHostKeyUnknownException, as the first test shows.
    /// </summary>
    private async Task<SshNetConnectionFactory> TrustingFactoryAsync()
    {
        var store = new InMemoryKnownHostStore();
        await store.TrustAsync(new HostKeyPresentation(SshdFixture.Host, sshd.Port, SshdFixture.HostKeyAlgorithm, sshd.HostKeyFingerprint), Ct);
        return new SshNetConnectionFactory(store);
    }

    [Fact]
    public async Task Generated_Ed25519_key_connects_once_the_host_key_is_trusted_and_a_changed_key_is_refused()
    {
        // The key is made fresh and its public line is appended to the server's authorized_keys
        // before the first sign-in.
        var key = SshKeyGenerator.Generate(SshKeyAlgorithm.Ed25519, "calravo-test");
        sshd.Authorize(key.PublicKeyLine);
        var request = Request(new SshPrivateKeyCredential(Encoding.UTF8.GetBytes(key.PrivateKeyArmour), Passphrase: null));
        var store = new InMemoryKnownHostStore();
        var factory = new SshNetConnectionFactory(store);

        // An empty store gives "unknown", not "mismatch". The exception carries the presentation,
        // and trusting exactly that presentation is what lets the next attempt connect.
        var unknown = await Assert.ThrowsAsync<SshHostKeyUnknownException>(() => factory.ConnectAsync(request, null, Ct));
        Assert.Equal(sshd.HostKeyFingerprint, unknown.Presentation.Fingerprint);
        await store.TrustAsync(unknown.Presentation, Ct);
        await using (var connection = await factory.ConnectAsync(request, null, Ct))
            Assert.True(connection.IsConnected);

        var changed = new InMemoryKnownHostStore();
        // The fingerprint is made from three bytes, so it cannot equal the host's. A trusted but
        // different key must be refused as a mismatch.
        await changed.TrustAsync(unknown.Presentation with { Fingerprint = SshHostKeyFingerprint.Format([1, 2, 3]) }, Ct);
        await Assert.ThrowsAsync<SshHostKeyMismatchException>(() => new SshNetConnectionFactory(changed).ConnectAsync(request, null, Ct));
    }

    [Fact]
    public async Task Password_connects_and_a_wrong_one_is_an_authentication_failure()
    {
        var factory = await TrustingFactoryAsync();
        await using (var connection = await factory.ConnectAsync(PasswordRequest, null, Ct))
            Assert.True(connection.IsConnected);

        // A wrong password has to surface as SshAuthenticationException rather than as a generic
        // failure.
        await Assert.ThrowsAsync<SshAuthenticationException>(
            () => factory.ConnectAsync(Request(new SshPasswordCredential("not the password")), null, Ct));
    }

    [Fact]
    public async Task Shell_runs_a_command_and_its_output_is_read()
    {
        await using var connection = await (await TrustingFactoryAsync()).ConnectAsync(PasswordRequest, null, Ct);
        await using var shell = await connection.OpenShellAsync(TerminalSize.Default, Ct);

        // The shell expands $((6*7)) to 42. "calravo-42" therefore appears only in output the
        // command produced, not in the echoed input line.
        await shell.WriteTextAsync("echo calravo-$((6*7))\n", Ct);

        var output = new StringBuilder();
        var buffer = new byte[4096];
        // The 20-second limit makes ReadAsync throw instead of hanging if the text never arrives.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // Output can arrive in any number of chunks, so reading repeats until the whole marker has
        // accumulated.
        while (!output.ToString().Contains("calravo-42"))
        {
            int read = await shell.ReadAsync(buffer, timeout.Token);
            // A zero-byte read means the shell closed before printing the marker.
            Assert.NotEqual(0, read);
            output.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
    }

    [Fact]
    public async Task Local_and_dynamic_forwards_carry_bytes()
    {
        await using var connection = await (await TrustingFactoryAsync()).ConnectAsync(PasswordRequest, null, Ct);
        // Port 0 lets the system choose the port; BoundPort reports the one chosen.
        await using var local = await connection.StartForwardAsync(
            new SshPortForwardSpec(SshPortForwardKind.Local, 0, SshdFixture.Host, sshd.Port), Ct);
        await using var dynamic = await connection.StartForwardAsync(new SshPortForwardSpec(SshPortForwardKind.Dynamic, 0), Ct);

        // The target is the sshd itself, whose first bytes are its banner.
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(SshdFixture.Host, local.BoundPort, Ct);
            Assert.Equal("SSH-2.0", Encoding.ASCII.GetString(await ReadAsync(client.GetStream(), 7)));
        }

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(SshdFixture.Host, dynamic.BoundPort, Ct);
            var stream = client.GetStream();
            // SOCKS5 greeting: version 5, one method offered, method 0 (no authentication). The
            // reply 5, 0 means that method was accepted.
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, Ct);
            Assert.Equal(new byte[] { 5, 0 }, await ReadAsync(stream, 2));
            await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(sshd.Port >> 8), (byte)sshd.Port }, Ct);
            // The reply for an IPv4 address is 10 bytes long; byte 1 is the status, and 0 means
            // success.
            Assert.Equal(0, (await ReadAsync(stream, 10))[1]);
            // After the reply, the stream is tunnelled to sshd, so its banner follows.
            Assert.Equal("SSH-2.0", Encoding.ASCII.GetString(await ReadAsync(stream, 7)));
        }
    }

    [Fact]
    public async Task A_forward_the_spec_cannot_describe_is_refused_before_it_starts()
    {
        await using var connection = await (await TrustingFactoryAsync()).ConnectAsync(PasswordRequest, null, Ct);

        // A Local forward built without a target host and port must fail when started.
        await Assert.ThrowsAsync<SshPortForwardException>(
            () => connection.StartForwardAsync(new SshPortForwardSpec(SshPortForwardKind.Local, 0), Ct));
    }

    [Fact]
    public async Task Sftp_writes_resumes_at_an_offset_lists_and_reports_a_missing_path()
    {
        await using var sftp = await (await TrustingFactoryAsync()).OpenSftpAsync(PasswordRequest, Ct);
        // A unique folder per run keeps runs from colliding in the shared home directory.
        string folder = $"{sftp.HomeDirectory}/sftp-{Guid.NewGuid():N}", file = folder + "/note.txt";
        await sftp.CreateDirectoryAsync(folder, Ct);

        // Writes 10 bytes, "hello, wor".
        await using (var write = await sftp.OpenWriteAsync(file, 0, Ct))
            await write.WriteAsync("hello, wor"u8.ToArray(), Ct);
        // Writing "world" at offset 7 overwrites "wor" and extends the file to "hello, world",
        // which is 12 bytes. This shows a resume writes in place and does not truncate.
        await using (var resume = await sftp.OpenWriteAsync(file, 7, Ct))
            await resume.WriteAsync("world"u8.ToArray(), Ct);
        // Reading from offset 7 returns only the part written by the resume.
        await using (var read = await sftp.OpenReadAsync(file, 7, Ct))
            Assert.Equal("world", await new StreamReader(read).ReadToEndAsync(Ct));

        var entry = Assert.Single(await sftp.ListAsync(folder, Ct));
        Assert.Equal(("note.txt", SftpEntryKind.File, 12L), (entry.Name, entry.Kind, entry.Size));

        // The exception carries the path that was asked for.
        var missing = await Assert.ThrowsAsync<SftpPathException>(() => sftp.ListAsync(folder + "/absent", Ct));
        Assert.Equal(folder + "/absent", missing.Path);
    }

    [Fact]
    public async Task Sftp_sets_permissions_given_as_raw_posix_bits()
    {
        await using var sftp = await (await TrustingFactoryAsync()).OpenSftpAsync(PasswordRequest, Ct);
        string file = $"{sftp.HomeDirectory}/mode-{Guid.NewGuid():N}";
        // Opening for write and disposing at once leaves an empty file whose mode can be set.
        await (await sftp.OpenWriteAsync(file, 0, Ct)).DisposeAsync();

        // 0b110_100_000 groups as rw- r-- ---, which is octal 640 (decimal 416).
        await sftp.SetPermissionsAsync(file, 0b110_100_000, Ct);

        Assert.Equal("640", (await sftp.StatAsync(file, Ct))!.PermissionsOctal);
    }

    /// <summary>
    /// ReadExactlyAsync fills the whole buffer or throws if the stream ends first.
    /// </summary>
    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, Ct);
        return buffer;
    }
}
