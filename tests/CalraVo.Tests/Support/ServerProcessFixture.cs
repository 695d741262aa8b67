using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CalraVo.Tests.Support;

/// <summary>
/// A server the tests run as a child process on 127.0.0.1, with its files in a temporary folder: the process is
/// stopped and the folder removed when the tests that share it are done.
/// </summary>
public abstract class ServerProcessFixture(string name) : IAsyncLifetime
{
    protected readonly string directory = Directory.CreateTempSubdirectory(name + "-").FullName;
    protected Process? process;

    public abstract ValueTask InitializeAsync();

    public ValueTask DisposeAsync()
    {
        if (process is { HasExited: false })
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }

        process?.Dispose();
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>A loopback port nothing listens on now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
