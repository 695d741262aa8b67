using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

[assembly: AssemblyFixture(typeof(CalraVo.Tests.Support.SshdFixture))]

namespace CalraVo.Tests.Support;

/// <summary>
/// Debian's OpenSSH server (package openssh-server) on 127.0.0.1 and a free port, with its own config, an Ed25519 host
/// key and authorized_keys in a temporary folder: key and password sign-in for a test user, TCP forwarding and the
/// sftp subsystem. One for the whole run; stopped and the folder removed at the end. Needs root, to start sshd and to
/// create the test user (with a known password) when the machine lacks it.
/// </summary>
public sealed class SshdFixture() : ServerProcessFixture("sshd")
{
    public const string Host = "127.0.0.1";
    public const string User = "calravo-test";
    public const string Password = "calravo-test-password";
    public const string HostKeyAlgorithm = "ssh-ed25519";


    public int Port { get; private set; }

    public string HomeDirectory => "/home/" + User;

    /// <summary>The host key's fingerprint as ssh-keygen -lf prints it ("SHA256:…").</summary>
    public string HostKeyFingerprint { get; private set; } = "";

    /// <summary>An Ed25519 client key (OpenSSH armour, no passphrase) that the server accepts for <see cref="User"/>.</summary>
    public string ClientPrivateKey { get; private set; } = "";

    private string AuthorizedKeys => Path.Combine(directory, "authorized_keys");

    /// <summary>Lets a further public key (an authorized_keys line) sign in as <see cref="User"/>; sshd reads the file at each sign-in.</summary>
    public void Authorize(string publicKeyLine)
    {
        lock (directory)
            File.AppendAllText(AuthorizedKeys, publicKeyLine.Trim() + "\n");
    }

    public override async ValueTask InitializeAsync()
    {
        if (await RunAsync("/usr/bin/id", "-u", User) != 0)
            await RunAsync("/usr/sbin/useradd", "-m", "-s", "/bin/bash", User);
        if ((await ExecAsync("/usr/sbin/chpasswd", $"{User}:{Password}\n", [])).ExitCode != 0)
            throw new InvalidOperationException("chpasswd failed; the sshd fixture needs root.");

        string hostKey = Path.Combine(directory, "host_ed25519"), clientKey = Path.Combine(directory, "client_ed25519");
        await RunAsync("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", hostKey);
        await RunAsync("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "calravo-test-client", "-f", clientKey);
        HostKeyFingerprint = (await OutputAsync("/usr/bin/ssh-keygen", "-lf", hostKey + ".pub")).Split(' ')[1];
        ClientPrivateKey = File.ReadAllText(clientKey);
        Authorize(File.ReadAllText(clientKey + ".pub"));

        // The sign-in runs as the user, who must be able to read authorized_keys.
        await RunAsync("/bin/chmod", "755", directory);
        await RunAsync("/bin/chmod", "644", AuthorizedKeys);
        Directory.CreateDirectory("/run/sshd");

        Port = FreePort();

        string config = Path.Combine(directory, "sshd_config"), log = Path.Combine(directory, "sshd.log");
        File.WriteAllText(config, $"""
            Port {Port}
            ListenAddress {Host}
            HostKey {hostKey}
            PidFile {directory}/sshd.pid
            AuthorizedKeysFile {AuthorizedKeys}
            StrictModes no
            PermitRootLogin prohibit-password
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            UsePAM no
            AllowTcpForwarding yes
            Subsystem sftp internal-sftp
            MaxStartups 100
            MaxSessions 100

            """);

        process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd") { ArgumentList = { "-D", "-f", config, "-E", log } })
            ?? throw new InvalidOperationException("sshd did not start.");

        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            if (process.HasExited)
                throw new InvalidOperationException($"sshd exited with {process.ExitCode}: {File.ReadAllText(log)}");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(Host, Port);
                var banner = new byte[8];
                await client.GetStream().ReadExactlyAsync(banner);
                return;
            }
            catch (Exception exception) when (exception is SocketException or IOException)
            {
            }
        }

        throw new TimeoutException("sshd did not answer within 20 seconds.");
    }

    private static async Task<int> RunAsync(string file, params string[] arguments) => (await ExecAsync(file, null, arguments)).ExitCode;

    private static async Task<string> OutputAsync(string file, params string[] arguments) => (await ExecAsync(file, null, arguments)).Output;

    private static async Task<(int ExitCode, string Output)> ExecAsync(string file, string? stdin, string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var child = Process.Start(start) ?? throw new InvalidOperationException($"{file} did not start.");
        if (stdin is not null)
            await child.StandardInput.WriteAsync(stdin);
        child.StandardInput.Close();
        var output = child.StandardOutput.ReadToEndAsync();
        var error = child.StandardError.ReadToEndAsync();
        await child.WaitForExitAsync();
        return (child.ExitCode, await output + await error);
    }
}
