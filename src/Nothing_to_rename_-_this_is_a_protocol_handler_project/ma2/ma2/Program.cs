/*
 * Reads the host's command-line flags, checks the device ids in the `-info` JSON with
 * HardwareAuth, and hands the port, UUID, register event, logger and the authorization result to
 * StreamDockHost. Ma2Settings is filled from a JSON settings object, and
 * ConnectionSettings.FromMa2Settings reduces it to an endpoint and login with defaults applied.
 * Ma2Connection uses those to open a TCP stream to the console, optionally sends a login line, and
 * then writes CRLF-terminated command lines or telnet NOP heartbeats. Connection and logging
 * failures are caught and reported as false or a log entry rather than thrown.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MiriLor;

// ═══════════════════════════════════════════════════════════════
//  MA2 TELNET PLUGIN — Stream Dock plugin
//  Runtime: .NET 8
//  Transport: Telnet TCP → MA2 console
// ═══════════════════════════════════════════════════════════════

sealed class Ma2Connection : IDisposable
{
    private readonly Logger _log;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    public Ma2Connection(Logger log) => _log = log;

    public bool IsAlive
    {
        get
        {
            // TcpClient.Connected reflects the last socket operation, so this can stay true after
            // the peer closes until a write fails.
            try { return _tcp != null && _stream != null && _tcp.Connected; } catch { return false; }
        }
    }

    public async Task<bool> ConnectAsync(ConnectionSettings s)
    {
        try
        {
            // NoDelay disables Nagle batching so each short command line goes out at once.
            _tcp = new TcpClient { NoDelay = true };
            await _tcp.ConnectAsync(s.ip, s.port);
            _stream = _tcp.GetStream();

            // A login line is sent only when a user is set; its result is not checked, so success
            // here means only that the TCP connect worked.
            if (!string.IsNullOrWhiteSpace(s.user))
            {
                string userField = QuoteTelnetLoginField(s.user);
                string passField = QuoteTelnetLoginField(s.password);
                await SendLineAsync($"login {userField} {passField}");
            }

            _log.Info("MA2", $"CONNECTED {s.ip}:{s.port}");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("MA2", "CONNECT FAIL " + ex.Message);
            // Dispose clears both fields, so IsAlive is false after a failed connect.
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Quotes a telnet login field; empty values become "" and values with whitespace are wrapped in quotes.
    /// </summary>
    private static string QuoteTelnetLoginField(string? value)
    {
        var t = (value ?? "").Trim();
        if (t.Length == 0) return "\"\"";
        // Backslashes are doubled before quotes are escaped; in the other order, the backslash
        // added for each quote would itself be doubled.
        t = t.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Example: `admin` is returned bare, `my pass` becomes `"my pass"`, and `a"b` becomes
        // `a\"b` without outer quotes.
        if (!t.Any(char.IsWhiteSpace))
            return t;
        return "\"" + t + "\"";
    }

    public async Task<bool> SendLineAsync(string line)
    {
        try
        {
            if (!IsAlive) return false;
            // Encoding.ASCII turns any non-ASCII character into '?', and CRLF ends the line.
            var b = Encoding.ASCII.GetBytes(line + "\r\n");
            await _stream!.WriteAsync(b, 0, b.Length);
            await _stream.FlushAsync();
            return true;
        }
        catch { return false; }
    }

    public async Task<bool> HeartbeatAsync()
    {
        try
        {
            if (!IsAlive) return false;
            // telnet IAC NOP
            byte[] iacNop = {255, 241};
            await _stream!.WriteAsync(iacNop, 0, 2);
            await _stream.FlushAsync();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Safe to call more than once: each step is guarded, and the fields are nulled so later sends
    /// return false.
    /// </summary>
    public void Dispose()
    {
        try { _stream?.Dispose(); } catch {}
        try { _tcp?.Close(); } catch {}
        _stream = null;
        _tcp = null;
    }
}

sealed class ConnectionSettings
{
    public string ip { get; set; } = "127.0.0.1";
    public int port { get; set; } = 30000;
    public string user { get; set; } = "";
    public string password { get; set; } = "";

    public static ConnectionSettings FromMa2Settings(Ma2Settings s) => new()
    {
        ip = string.IsNullOrWhiteSpace(s.ip) ? "127.0.0.1" : s.ip.Trim(),
        port = s.port <= 0 ? 30000 : s.port,
        user = s.user ?? "",
        password = s.password ?? ""
    };

    /// <summary>
    /// Host names compare case-insensitively, but user and password must match exactly.
    /// </summary>
    public bool SameEndpointAndLogin(ConnectionSettings other) =>
        string.Equals(ip, other.ip, StringComparison.OrdinalIgnoreCase) &&
        port == other.port &&
        string.Equals(user, other.user, StringComparison.Ordinal) &&
        string.Equals(password, other.password, StringComparison.Ordinal);
}

sealed class Ma2Settings
{
    public string ip { get; set; } = "127.0.0.1";
    public int port { get; set; } = 30000;
    public string user { get; set; } = "";
    public string password { get; set; } = "";
    public string command { get; set; } = "";
    public string knobMode { get; set; } = "cmd";           // "cmd" or "encoder"
    public bool enableCW { get; set; } = true;              // encoder: CW enabled
    public bool enableCCW { get; set; } = true;             // encoder: CCW enabled
    public bool enablePress { get; set; } = true;           // encoder: Press enabled
    public string cmdCW { get; set; } = "";                 // encoder: CW MA command
    public string cmdCCW { get; set; } = "";                // encoder: CCW MA command
    public string cmdPress { get; set; } = "";              // encoder: Press MA command
    public string encoderKey { get; set; } = "A";           // encoder key
    public int stepsPerTick { get; set; } = 1;               // encoder: steps per CW/CCW
    public bool invertDirection { get; set; } = false;
    public bool accelerationEnabled { get; set; } = false;
    public int accelerationMax { get; set; } = 8;            // range 1–16

    /// <summary>
    /// True when the JSON blob has no meaningful connection fields.
    /// </summary>
    public bool ConnectionLooksEmpty()
    {
        if (string.IsNullOrWhiteSpace(ip) || ip == "127.0.0.1") { if (port == 30000 && string.IsNullOrWhiteSpace(user) && string.IsNullOrWhiteSpace(password)) return true; }
        return false;
    }

    public static Ma2Settings FromJson(JsonElement j)
    {
        var s = new Ma2Settings();
        // GetString throws if the property holds a number or other non-string kind. A JSON null
        // leaves the default ip in place.
        if (j.TryGetProperty("ip", out var el)) s.ip = el.GetString() ?? s.ip;
        // The port is not range-checked here; FromMa2Settings replaces a value of zero or less.
        if (j.TryGetProperty("port", out el) && el.TryGetInt32(out int p)) s.port = p;
        if (j.TryGetProperty("user", out el)) s.user = el.GetString() ?? "";
        if (j.TryGetProperty("password", out el)) s.password = el.GetString() ?? "";
        if (j.TryGetProperty("command", out el)) s.command = el.GetString() ?? "";
        // knob config keys
        if (j.TryGetProperty("knobMode", out el)) s.knobMode = (el.GetString() ?? "cmd").Trim().ToLowerInvariant();
        // Any value other than "encoder" after trimming and lowercasing, including a missing key,
        // falls back to "cmd".
        if (s.knobMode != "encoder") s.knobMode = "cmd";
        // Only real JSON booleans are applied; a string like "true" is ignored and the default
        // kept.
        if (j.TryGetProperty("enableCW", out el)) { if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) s.enableCW = el.GetBoolean(); }
        if (j.TryGetProperty("enableCCW", out el)) { if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) s.enableCCW = el.GetBoolean(); }
        if (j.TryGetProperty("enablePress", out el)) { if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) s.enablePress = el.GetBoolean(); }
        if (j.TryGetProperty("cmdCW", out el)) s.cmdCW = el.GetString() ?? "";
        if (j.TryGetProperty("cmdCCW", out el)) s.cmdCCW = el.GetString() ?? "";
        if (j.TryGetProperty("cmdPress", out el)) s.cmdPress = el.GetString() ?? "";
        if (j.TryGetProperty("encoderKey", out el)) s.encoderKey = el.GetString() ?? "A";
        // Example: 0 or -3 becomes 1.
        if (j.TryGetProperty("stepsPerTick", out el) && el.TryGetInt32(out int st)) s.stepsPerTick = Math.Max(1, st);
        if (j.TryGetProperty("invertDirection", out el)) { if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) s.invertDirection = el.GetBoolean(); }
        if (j.TryGetProperty("accelerationEnabled", out el)) { if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) s.accelerationEnabled = el.GetBoolean(); }
        // Example: 20 becomes 16 and 0 becomes 1.
        if (j.TryGetProperty("accelerationMax", out el) && el.TryGetInt32(out int am)) s.accelerationMax = Math.Clamp(am, 1, 16);
        return s;
    }
}

sealed class Logger
{
    private readonly string _file;
    public Logger(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HotSpot", "StreamDock", "logs");
        // The log directory is created once here; an error at this point propagates to the caller,
        // unlike write errors.
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, fileName);
    }
    public void Info(string tag, string msg = "") => Write("INFO", tag, msg);
    public void Error(string tag, string msg = "") => Write("ERROR", tag, msg);
    private void Write(string lvl, string tag, string msg)
    {
        // Each call appends one line with a local timestamp to the millisecond; I/O errors are
        // swallowed so logging never interrupts the caller.
        try { File.AppendAllText(_file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {lvl} {tag} {msg}\n"); } catch {}
    }
}

// ARGS PARSER
static class ArgParser
{
    public static Dictionary<string, string> Parse(string[] a)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Stops one short of the end, so a[i + 1] always exists; a trailing flag with no value is
        // dropped.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i].StartsWith("-", StringComparison.Ordinal)) d[a[i]] = a[i + 1];
        return d;
    }
}

// ENTRY POINT — Stream Dock starts: -port P -pluginUUID U -registerEvent E -info JSON
static class Program
{
    public static async Task Main(string[] args)
    {
        var a = ArgParser.Parse(args);
        var log = new Logger("MA2Telnet.log");
        // A missing or non-numeric -port leaves port at 0.
        int.TryParse(a.GetValueOrDefault("-port", ""), out int port);
        bool anyAuthorized = false;
        try
        {
            // A missing -info parses as an empty object; malformed JSON is logged by the catch and
            // anyAuthorized stays false.
            using var info = JsonDocument.Parse(a.GetValueOrDefault("-info", "{}"));
            // One device with an authorized string id is enough to set the flag; it is never reset
            // to false.
            if (info.RootElement.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
                foreach (var d in devices.EnumerateArray())
                    if (d.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && HardwareAuth.IsAuthorizedDeviceId(id.GetString()!)) anyAuthorized = true;
        }
        catch (Exception ex) { log.Error("INFO", ex.Message); }
        await new StreamDockHost(port, a.GetValueOrDefault("-pluginUUID", ""), a.GetValueOrDefault("-registerEvent", ""), log, anyAuthorized).RunAsync();
    }
}
