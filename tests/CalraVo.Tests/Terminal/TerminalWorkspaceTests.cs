/*
 * Runs TerminalWorkspace end to end against the SSH server from SshdFixture. StartWorkspaceAsync
 * trusts the server's host key, serves a page made of the data plane's token and socket
 * placeholders, and starts the workspace. AttachPageAsync then fetches that page and connects a
 * WebSocket the way a browser page would. The first test drives a session only through frames on
 * that socket, and the second checks that a session ended by the remote shell raises SessionEnded
 * a single time.
 */
using System.Net.WebSockets;
using System.Text;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Terminal;

public sealed class TerminalWorkspaceTests(SshdFixture sshd)
{
    /// <summary>
    /// Longer than the pump tests, since these waits cross a real SSH connection.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task A_page_on_the_socket_gets_the_shell_output_acknowledges_it_and_types_and_resizes()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var workspace = await StartWorkspaceAsync();
        using var page = await AttachPageAsync(workspace, ct);
        TerminalSessionResizedEventArgs? resized = null;
        // Keeps the last resize event, so it can be checked against the Resize frame sent below.
        workspace.SessionResized += (_, e) => resized = e;

        var id = await workspace.OpenSessionAsync(Request(), new TerminalSize(80, 24), null, ct);
        // The first frame after opening announces the new session under its id.
        var (opcode, session, _) = await ReceiveAsync(page, ct);
        Assert.Equal((TerminalServerOpcode.SessionOpened, id), (opcode, session));

        // More output than one credit window: the tail arrives only if acknowledgements return credit.
        await SendAsync(page, TerminalClientOpcode.Resize, id, TerminalFrame.CreateResizePayload(new TerminalSize(101, 33)), ct);
        // 400000 'y' bytes exceed one credit window; stty size prints the rows and columns set by
        // the Resize frame, and 42x appears only once the shell has evaluated the arithmetic, so
        // the echoed command line never matches it.
        await SendAsync(page, TerminalClientOpcode.Input, id, "head -c 400000 /dev/zero | tr '\\0' y; echo; stty size; echo $((40+2))x\r"u8.ToArray(), ct);
        var output = new StringBuilder();
        // Each payload's length is acknowledged right away; without this the pump stops once the
        // window is spent and 42x never arrives.
        while (!output.ToString().Contains("42x", StringComparison.Ordinal))
        {
            (opcode, session, var payload) = await ReceiveAsync(page, ct);
            Assert.Equal((TerminalServerOpcode.Output, id), (opcode, session));
            output.Append(Encoding.UTF8.GetString(payload));
            await SendAsync(page, TerminalClientOpcode.Acknowledge, id, TerminalFrame.CreateAcknowledgementPayload((uint)payload.Length), ct);
        }

        // stty prints rows first, so 101 columns by 33 rows reads as "33 101".
        Assert.Contains("33 101", output.ToString(), StringComparison.Ordinal);
        Assert.Equal((id, new TerminalSize(101, 33)), (resized!.SessionId, resized.Size));
        // At least, not exactly, because the echoed command line also contains y characters.
        Assert.True(output.ToString().Count(c => c == 'y') >= 400000);
    }

    [Fact]
    public async Task A_session_that_ended_is_announced_once_even_when_closed_afterwards()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var workspace = await StartWorkspaceAsync();
        var ended = new List<TerminalSessionEndedEventArgs>();
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        workspace.SessionEnded += (_, e) =>
        {
            lock (ended)
            {
                ended.Add(e);
            }

            // Only the first event completes the wait; later ones are still recorded, which the
            // single-entry check below relies on.
            first.TrySetResult();
        };

        var id = await workspace.OpenSessionAsync(Request(), TerminalSize.Default, null, ct);
        // exit makes the remote shell end the session by itself.
        await workspace.SendInputAsync(id, "exit\r"u8.ToArray(), ct);
        await first.Task.WaitAsync(Patience, ct);
        // Gives a second announcement time to arrive, then closing the already ended session must
        // not raise another one.
        await Task.Delay(200, ct);
        await workspace.CloseSessionAsync(id);

        var only = Assert.Single(ended);
        Assert.Equal(id, only.SessionId);
        Assert.Equal(SshSessionEnd.RemoteClosed, only.Outcome.End);
        Assert.False(workspace.IsSessionLive(id));
    }

    private SshConnectionRequest Request() =>
        new(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password));

    private async Task<TerminalWorkspace> StartWorkspaceAsync()
    {
        // The host key is trusted the way the UI does it: after the factory presents it as unknown.
        var knownHosts = new InMemoryKnownHostStore();
        var factory = new SshNetConnectionFactory(knownHosts);
        // The first connection must fail with an unknown host key, and the key's presentation from
        // that failure is what gets trusted.
        var unknown = await Assert.ThrowsAsync<SshHostKeyUnknownException>(
            () => factory.ConnectAsync(Request(), null, TestContext.Current.CancellationToken));
        await knownHosts.TrustAsync(unknown.Presentation, TestContext.Current.CancellationToken);

        // The page is the project's own placeholders, so the test learns the token and socket as a page does.
        var assets = new InMemoryTerminalAssetProvider(new Dictionary<string, TerminalAsset>
        {
            [TerminalDataPlane.PagePath] = new("text/plain", Encoding.UTF8.GetBytes(
                TerminalDataPlane.TokenPlaceholder + " " + TerminalDataPlane.SocketUrlPlaceholder)),
        });
        var workspace = new TerminalWorkspace(assets, factory, TimeProvider.System);
        workspace.Start();
        return workspace;
    }

    private static async Task<ClientWebSocket> AttachPageAsync(TerminalWorkspace workspace, CancellationToken ct)
    {
        using var http = new HttpClient();
        // Once filled in, the page reads "token socketUrl", so splitting on the space yields the
        // token and then the socket URL.
        var placeholders = (await http.GetStringAsync(workspace.PageUrl, ct)).Split(' ');
        var socket = new ClientWebSocket();
        // Origin is the page's own scheme, host and port, as a browser that loaded the page would
        // send.
        socket.Options.SetRequestHeader("Origin", workspace.PageUrl.GetLeftPart(UriPartial.Authority));
        socket.Options.AddSubProtocol(TerminalDataPlane.SubProtocol);
        // The token travels as a second subprotocol with a "token." prefix.
        socket.Options.AddSubProtocol("token." + placeholders[0]);
        await socket.ConnectAsync(new Uri(placeholders[1]), ct);
        // Returns only after the workspace reports a renderer, so the tests start sending once the
        // page is attached.
        await workspace.WaitForRendererAsync(ct);
        return socket;
    }

    private static Task SendAsync(ClientWebSocket socket, TerminalClientOpcode opcode, uint sessionId, byte[] payload, CancellationToken ct) =>
        socket.SendAsync(TerminalFrame.Create((byte)opcode, sessionId, payload), WebSocketMessageType.Binary, true, ct);

    /// <summary>
    /// Joins WebSocket fragments until EndOfMessage, so a frame larger than the 64 KiB buffer is
    /// still parsed whole.
    /// </summary>
    private static async Task<(TerminalServerOpcode Opcode, uint SessionId, byte[] Payload)> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), ct).AsTask().WaitAsync(Patience, ct);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        Assert.True(TerminalFrame.TryRead(message.ToArray(), out var opcode, out var sessionId, out var payload));
        return ((TerminalServerOpcode)opcode, sessionId, payload.ToArray());
    }
}
