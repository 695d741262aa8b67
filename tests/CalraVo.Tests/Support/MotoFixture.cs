/*
 * Starts moto_server on a free loopback port and waits for it. Waiting means repeatedly creating
 * the bucket with an HTTP PUT until one succeeds, so the first success both proves the server
 * answers and makes the bucket. Stopping the process and removing the folder are inherited from
 * ServerProcessFixture.
 */
using System.Diagnostics;

namespace CalraVo.Tests.Support;

/// <summary>
/// moto's S3 server (moto_server, moto 5.2.1) on 127.0.0.1 and a free port, with one bucket made at start. Stopped
/// when the tests that share it are done; it keeps its objects in memory.
/// </summary>
public sealed class MotoFixture() : ServerProcessFixture("moto")
{
    /// <summary>moto accepts any key pair.</summary>
    public const string AccessKeyId = "calravo-test";
    public const string SecretAccessKey = "calravo-test";
    public const string Bucket = "calravo-test";


    public string Endpoint { get; private set; } = "";

    public override async ValueTask InitializeAsync()
    {
        int port = FreePort();

        Endpoint = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("moto_server")
        {
            ArgumentList = { "-H", "127.0.0.1", "-p", port.ToString() },
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        process = Process.Start(start) ?? throw new InvalidOperationException("moto_server did not start.");
        // Handlers are attached and both redirected streams are read asynchronously. This keeps
        // the pipes drained so the child cannot block on a full output buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The 2-second timeout per request keeps one hung attempt from using up the 30-second
        // deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            // Exiting early gives its exit code now instead of waiting out the deadline.
            if (process.HasExited)
                throw new InvalidOperationException($"moto_server exited with {process.ExitCode}.");
            // While the server is starting, refused connections and timed-out requests are
            // expected; the loop retries every 200 ms.
            try
            {
                using var answer = await http.PutAsync($"{Endpoint}/{Bucket}", null);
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

        throw new TimeoutException("moto_server did not answer within 30 seconds.");
    }
}
