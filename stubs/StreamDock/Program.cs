// STAND-IN for the Stream Dock application (HotSpot / MiraBox), which is not rebuilt here.
// It does the host's part and no more: listens for WebSockets on a free 127.0.0.1 port, starts the
// plugin with -port -pluginUUID -registerEvent -info, sends each JSON event typed on standard input to
// the plugin, keeps each context's settings (setSettings / getSettings), relays between the plugin and
// property inspectors, and prints every message ("<-" received, "->" sent).
// Usage: dotnet run --project stubs/StreamDock -- [--device ID] <plugin command> [args...]
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var cmd = args.ToList();
var deviceId = "STANDIN-0001";
if (cmd.Count >= 2 && cmd[0] == "--device") { deviceId = cmd[1]; cmd.RemoveRange(0, 2); }
if (cmd.Count == 0) { Console.Error.WriteLine("usage: StreamDock [--device ID] <plugin command> [args...]"); return 2; }

var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
var http = new HttpListener(); http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
Console.WriteLine($"# Stream Dock stand-in on ws://127.0.0.1:{port}, device {deviceId}");

var pluginUuid = Guid.NewGuid().ToString("N");
var settings = new ConcurrentDictionary<string, JsonNode?>();
var actions = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, string>();
var inspectors = new ConcurrentDictionary<string, WebSocket>();
var sendLock = new SemaphoreSlim(1, 1);
var pluginSocket = new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);

async Task Send(WebSocket ws, string who, string json)
{
    Console.WriteLine($"-> {who} {json}");
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); } catch (Exception ex) { Console.WriteLine($"# send to {who} failed: {ex.Message}"); }
    finally { sendLock.Release(); }
}

string ToContext(string evt, string context, JsonNode? payload) => new JsonObject
{
    ["action"] = actions.GetValueOrDefault(context, ""), ["event"] = evt, ["context"] = context,
    ["device"] = devices.GetValueOrDefault(context, deviceId), ["payload"] = payload
}.ToJsonString();

string DidReceiveSettings(string context) => ToContext("didReceiveSettings", context, new JsonObject { ["settings"] = settings.GetValueOrDefault(context)?.DeepClone() ?? new JsonObject() });

void Remember(JsonNode m)
{
    var context = (string?)m["context"];
    if (string.IsNullOrEmpty(context)) return;
    if (m["action"] is JsonValue a) actions[context] = (string)a!;
    if (m["device"] is JsonValue d) devices[context] = (string)d!;
}

async Task<string?> Receive(WebSocket ws, byte[] buf)
{
    var sb = new StringBuilder();
    try
    {
        WebSocketReceiveResult r;
        do { r = await ws.ReceiveAsync(buf, CancellationToken.None); if (r.MessageType == WebSocketMessageType.Close) return null; sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count)); } while (!r.EndOfMessage);
        return sb.ToString();
    }
    catch (WebSocketException) { return null; }
}

async Task Serve(WebSocket ws)
{
    var buf = new byte[64 * 1024];
    var first = await Receive(ws, buf); if (first == null) return;
    var reg = JsonNode.Parse(first)!;
    var uuid = (string?)reg["uuid"] ?? "";
    bool isInspector = (string?)reg["event"] == "registerPropertyInspector";
    var who = isInspector ? "pi:" + uuid : "plugin";
    Console.WriteLine($"<- {who} {first}");
    if (isInspector) inspectors[uuid] = ws; else pluginSocket.TrySetResult(ws);
    for (var json = await Receive(ws, buf); json != null; json = await Receive(ws, buf))
    {
        Console.WriteLine($"<- {who} {json}");
        var m = JsonNode.Parse(json)!;
        var evt = (string?)m["event"]; var context = (string?)m["context"] ?? "";
        // An inspector's setSettings is neither stored nor passed on here, and only sendToPlugin
        // and getSettings get a reply; a real host saves an inspector's settings for its action.
        if (isInspector)
        {
            if (evt == "sendToPlugin") await Send(await pluginSocket.Task, "plugin", ToContext("sendToPlugin", uuid, m["payload"]?.DeepClone()));
            else if (evt == "getSettings") await Send(ws, who, DidReceiveSettings(uuid));
            continue;
        }
        if (evt == "setSettings") settings[context] = m["payload"]?.DeepClone();
        else if (evt == "getSettings") await Send(ws, "plugin", DidReceiveSettings(context));
        else if (evt == "sendToPropertyInspector" && inspectors.TryGetValue(context, out var pi)) await Send(pi, "pi:" + context, ToContext(evt, context, m["payload"]?.DeepClone()));
    }
    if (isInspector) inspectors.TryRemove(uuid, out _);
}

_ = Task.Run(async () =>
{
    while (true)
    {
        var ctx = await http.GetContextAsync();
        if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
        _ = Serve((await ctx.AcceptWebSocketAsync(null)).WebSocket);
    }
});

// The info passed with -info holds only a platform and one device with a fixed name and type 0; a
// real host also reports details such as the application version and language.
var info = new JsonObject
{
    ["application"] = new JsonObject { ["platform"] = "stand-in" },
    ["devices"] = new JsonArray(new JsonObject { ["id"] = deviceId, ["name"] = "Stream Dock stand-in", ["type"] = 0 })
}.ToJsonString();
var psi = new ProcessStartInfo(cmd[0]) { RedirectStandardInput = true };
foreach (var a in cmd.Skip(1).Concat(new[] { "-port", port.ToString(), "-pluginUUID", pluginUuid, "-registerEvent", "registerPlugin", "-info", info })) psi.ArgumentList.Add(a);
using var plugin = Process.Start(psi)!;

if (await Task.WhenAny(pluginSocket.Task, plugin.WaitForExitAsync()) != pluginSocket.Task) { Console.WriteLine($"# plugin exited with {plugin.ExitCode} before registering"); return 1; }
var ws = pluginSocket.Task.Result;

for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    try { Remember(JsonNode.Parse(line)!); } catch (Exception ex) { Console.WriteLine($"# not JSON: {ex.Message}"); continue; }
    await Send(ws, "plugin", line);
}

Console.WriteLine("# standard input ended: closing the plugin's socket");
await sendLock.WaitAsync();
try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
finally { sendLock.Release(); }
await plugin.WaitForExitAsync();
Console.WriteLine($"# plugin exited with {plugin.ExitCode}");
return 0;
