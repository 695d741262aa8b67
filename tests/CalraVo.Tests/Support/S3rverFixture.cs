using System.Diagnostics;

namespace CalraVo.Tests.Support;

/// <summary>
/// The npm package s3rver (3.7.1) on 127.0.0.1 and a free port, with one bucket configured at start, its data in a
/// temporary folder. Stopped and the folder removed when the tests that share it are done.
/// </summary>
public sealed class S3rverFixture() : ServerProcessFixture("s3rver")
{
    /// <summary>s3rver accepts only its own fixed key pair.</summary>
    public const string AccessKeyId = "S3RVER";
    public const string SecretAccessKey = "S3RVER";
    public const string Bucket = "calravo-test";


    public string Endpoint { get; private set; } = "";

    public override async ValueTask InitializeAsync()
    {
        int port = FreePort();

        Endpoint = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("s3rver")
        {
            ArgumentList = { "-d", directory, "-a", "127.0.0.1", "-p", port.ToString(), "-s", "--configure-bucket", Bucket },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // s3rver's continuation tokens use DES, which OpenSSL 3 offers only through its legacy provider.
            Environment = { ["NODE_OPTIONS"] = "--openssl-legacy-provider" },
        };
        process = Process.Start(start) ?? throw new InvalidOperationException("s3rver did not start.");
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            if (process.HasExited)
                throw new InvalidOperationException($"s3rver exited with {process.ExitCode}.");
            try
            {
                using var answer = await http.GetAsync($"{Endpoint}/{Bucket}");
                if (answer.IsSuccessStatusCode)
                    return;
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
        }

        throw new TimeoutException("s3rver did not answer within 30 seconds.");
    }
}
