/*
 * Stands in for the Stream Dock application: it listens for one WebSocket connection on a free
 * loopback port and queues each complete text message, parsed as JSON, in a channel. AcceptAsync
 * must run before SendAsync, NextAsync or CloseAsync, because it creates the socket and starts the
 * background receive loop that fills the channel. NextAsync takes one message with a ten-second
 * limit, and DrainAsync collects messages until none has arrived for a second.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace MA2Telnet.Tests;

// Plays the Stream Dock application's side: a WebSocket listener on 127.0.0.1 that the plugin connects to.
sealed class FakeStreamDock : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly HttpListener _listener = new();
    private readonly Channel<JsonElement> _received = Channel.CreateUnbounded<JsonElement>();
    private WebSocket? _ws;

    /// <summary>
    /// The port is chosen once per instance, and both the listener prefix and the plugin use it.
    /// </summary>
    public int Port { get; } = FreePort();

    public FakeStreamDock()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
    }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port; the probe is stopped at once so the port
        // can be bound again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async Task AcceptAsync()
    {
        var context = await _listener.GetContextAsync().WaitAsync(Wait);
        // Passing null accepts the upgrade without choosing a subprotocol.
        _ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // The loop runs without being awaited; its only output is the channel.
        _ = Task.Run(ReceiveLoopAsync);
    }

    private async Task ReceiveLoopAsync()
    {
        // A message may arrive in several frames, so the text is collected until EndOfMessage.
        var buf = new byte[256 * 1024];
        try
        {
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult res;
                do
                {
                    res = await _ws!.ReceiveAsync(buf, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                } while (!res.EndOfMessage);
                // Clone gives an element that does not depend on the parsed document.
                _received.Writer.TryWrite(JsonDocument.Parse(text.ToString()).RootElement.Clone());
            }
        }
        catch (WebSocketException) { }
        finally { _received.Writer.TryComplete(); }
    }

    public Task SendAsync(string json) =>
        _ws!.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    public async Task<JsonElement> NextAsync()
    {
        using var cts = new CancellationTokenSource(Wait);
        return await _received.Reader.ReadAsync(cts.Token);
    }

    // Everything the plugin sends until it has been quiet for a while.
    public async Task<List<JsonElement>> DrainAsync()
    {
        var all = new List<JsonElement>();
        while (true)
        {
            // A new one-second token for each read means the quiet period restarts after every
            // message.
            using var cts = new CancellationTokenSource(1000);
            try { all.Add(await _received.Reader.ReadAsync(cts.Token)); }
            catch (OperationCanceledException) { return all; }
        }
    }

    /// <summary>
    /// Sends the close frame without waiting for the plugin's reply.
    /// </summary>
    public Task CloseAsync() => _ws!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

    public void Dispose()
    {
        _ws?.Dispose();
        _listener.Close();
    }
}
