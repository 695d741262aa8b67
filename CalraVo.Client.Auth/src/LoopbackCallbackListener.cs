using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalraVo.Client.Auth;

/// <summary>
/// The loopback HTTP listener the browser returns to. A plain <see cref="TcpListener"/> on
/// 127.0.0.1 and a port the system picks, bound at construction so <see cref="RedirectUri"/>
/// names the real port before the browser opens.
/// </summary>
public sealed class LoopbackCallbackListener : IAuthorizationCallback
{
    private readonly TcpListener listener;
    private readonly string path;

    public LoopbackCallbackListener(string path)
    {
        this.path = path;
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        RedirectUri = new Uri($"http://127.0.0.1:{port}{path}");
    }

    public Uri RedirectUri { get; }

    /// <summary>
    /// Answers every request; only a GET on the redirect path ends the wait, anything else gets 404.
    /// </summary>
    public async Task<CallbackResult> WaitForCallbackAsync(string completionHtml, CancellationToken cancellationToken)
    {
        while (true)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            using NetworkStream stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);

            string? requestLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (requestLine is null)
            {
                // A connection opened and closed without a request (a browser's preconnect).
                continue;
            }

            // The headers are read and dropped so the browser sees its request consumed.
            string? header;
            do
            {
                header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            }
            while (!string.IsNullOrEmpty(header));

            string[] parts = requestLine.Split(' ');
            string target = parts.Length >= 2 ? parts[1] : string.Empty;
            int queryAt = target.IndexOf('?');
            string targetPath = queryAt < 0 ? target : target[..queryAt];

            if (parts.Length < 2 || parts[0] != "GET" || !string.Equals(targetPath, path, StringComparison.Ordinal))
            {
                await RespondAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Not found", cancellationToken).ConfigureAwait(false);
                continue;
            }

            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            string query = queryAt < 0 ? string.Empty : target[(queryAt + 1)..];
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = Decode(equals < 0 ? pair : pair[..equals]);
                string value = equals < 0 ? string.Empty : Decode(pair[(equals + 1)..]);
                parameters.TryAdd(name, value);
            }

            await RespondAsync(stream, "200 OK", "text/html; charset=utf-8", completionHtml, cancellationToken).ConfigureAwait(false);
            return new CallbackResult(parameters);
        }
    }

    public void Dispose() => listener.Dispose();

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    private static async Task RespondAsync(
        NetworkStream stream, string status, string contentType, string body, CancellationToken cancellationToken)
    {
        byte[] content = Encoding.UTF8.GetBytes(body);
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
    }
}
