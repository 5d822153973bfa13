/*
 * Runs a plugin process that joins a host application over a local WebSocket, registers, and turns
 * key, dial and property-inspector events into command lines sent over one shared console
 * connection. RunAsync reads messages in a loop and passes each to HandleMessage. HandleMessage
 * records the action, device id and settings for each context, checks authorization and connection
 * state, and queues the command work on the thread pool. The shared connection, its settings and
 * the heartbeat timer are guarded by _connLock. EnsureSharedConnected opens the connection, loads
 * the Lua helpers and starts the watchdog. Failed sends or heartbeats tear the connection down and
 * broadcast a Disconnected state.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace MiriLor;

internal sealed class StreamDockHost
{
    private readonly int _port;
    private readonly string _pluginUuid;
    private readonly string _registerEvent;
    private readonly Logger _log;
    /// <summary>
    /// Icon images as PNG data URLs, loaded once in the constructor; a null entry means the file
    /// was not found or failed to read, and UpdateActionIcon then sends no image.
    /// </summary>
    private readonly string? _iconKeyConnectedDataUrl;
    private readonly string? _iconKeyDisconnectedDataUrl;
    private readonly string? _iconDialConnectedDataUrl;
    private readonly string? _iconDialDisconnectedDataUrl;

    /// <summary>
    /// Created in RunAsync; SendAsync silently drops messages while this is null or not open.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Serializes outgoing WebSocket frames, since SendAsync is called fire-and-forget from the
    /// receive loop, thread-pool tasks and timer callbacks, and a ClientWebSocket accepts only one
    /// send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Per-context settings; entries are added by didReceiveSettings, sendToPlugin and
    /// GetSettingsOrDefault, and the key set is what BroadcastState walks.
    /// </summary>
    private readonly ConcurrentDictionary<string, Ma2Settings> _settingsByContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last non-empty action id seen per context, used by UpdateActionIcon to choose dial or key
    /// icons.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _actionByContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Device id captured from incoming messages; a context with no entry here is treated as
    /// locked.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _deviceIdByContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A plain dictionary is enough because AlertOnce, its only user, runs synchronously inside
    /// HandleMessage on the receive loop.
    /// </summary>
    private readonly Dictionary<string, long> _lastAlertTickByContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the previous rotation per context, read by GetAccelerationMultiplier to measure the
    /// gap between rotations.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastRotateTickByContext = new(StringComparer.OrdinalIgnoreCase);
    private const int AlertDebounceMs = 700;
    private readonly bool _anyAuthorizedConnected;

    /// <summary>
    /// Shared console connection and the settings it was opened with; both are set and cleared
    /// together, under _connLock.
    /// </summary>
    private Ma2Connection? _sharedConnection;
    private ConnectionSettings? _sharedConnectionSettings;
    /// <summary>
    /// Non-reentrant lock for the shared connection, so the _NoLock methods must only run while it
    /// is already held.
    /// </summary>
    private readonly SemaphoreSlim _connLock = new(1, 1);
    private System.Threading.Timer? _sharedWatchdog;
    private const int WatchdogPeriodMs = 400;
    /// <summary>
    /// Rotation ticks per event are clamped to ±25 before any work, and encoder steps per command
    /// to ±100.
    /// </summary>
    private const int MaxTicksPerEvent = 25;
    private const int MaxStepsPerCommand = 100;
    private const int CleanerPluginSlot = 8798;
    private const int FixedPluginSlot = 8799;
    /// <summary>
    /// Set to the fixed slot when the core loads and reset to 0 after cleanup, so a second cleanup
    /// skips deleting the core slot.
    /// </summary>
    private int _currentPluginSlot = FixedPluginSlot;
    /// <summary>
    /// Number of feedback lines the flush loop prints after core load or cleanup; the quick count
    /// is used after each single hidden command.
    /// </summary>
    private const int FeedbackFlushLines = 1100;
    private const int FeedbackQuickFlushLines = 40;
    private const string LuaCleanerName = "AlnoLiaCleaner";
    private const string LuaCoreName = "AlnoLiaEncoderCore";
    private const string LuaImportPath = "C:/ProgramData/RuntimeHost/MA2";
    private const string IconKeyConnectedFile = "key_connected.png";
    private const string IconKeyDisconnectedFile = "key_disconnected.png";
    private const string IconDialConnectedFile = "dial_connected.png";
    private const string IconDialDisconnectedFile = "dial_disconnected.png";

    /// <summary>
    /// Loads all four icon data URLs eagerly, so missing image files are found once at startup
    /// rather than on each state update.
    /// </summary>
    public StreamDockHost(int port, string pluginUuid, string registerEvent, Logger log, bool anyAuthorizedConnected)
    {
        _port = port;
        _pluginUuid = pluginUuid;
        _registerEvent = registerEvent;
        _log = log;
        _anyAuthorizedConnected = anyAuthorizedConnected;

        _iconKeyConnectedDataUrl = TryLoadIconSmart(IconKeyConnectedFile);
        _iconKeyDisconnectedDataUrl = TryLoadIconSmart(IconKeyDisconnectedFile);
        _iconDialConnectedDataUrl = TryLoadIconSmart(IconDialConnectedFile);
        _iconDialDisconnectedDataUrl = TryLoadIconSmart(IconDialDisconnectedFile);

        _log.Info("AUTH", $"anyAuthorizedConnected(from -info)={_anyAuthorizedConnected}");
    }

    public async Task RunAsync()
    {
        _ws = new ClientWebSocket();
        await _ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}"), CancellationToken.None);

        // The registration message must be the first frame sent, before the host will deliver
        // events for this plugin.
        await SendAsync(new { @event = _registerEvent, uuid = _pluginUuid });

        // Reused 64 KB receive buffer; ReceiveTextAsync joins fragments, so larger messages still
        // arrive whole.
        var buf = new byte[64 * 1024];
        while (_ws.State == WebSocketState.Open)
        {
            var json = await ReceiveTextAsync(_ws, buf);
            if (json == null)
            {
                break;
            }

            // Exceptions are logged per message so one bad message does not end the loop, e.g. a
            // message with no "event" property makes GetProperty throw.
            try
            {
                HandleMessage(json);
            }
            catch (Exception ex)
            {
                _log.Error("HANDLE", ex.ToString());
            }
        }

        // When the socket closes, the connection is disposed without the Lua cleanup that
        // DisconnectSharedAsync performs.
        StopSharedWatchdog();
        DisconnectShared();
    }

    /// <summary>
    /// Dispatches one host message by its event name. Shared bookkeeping runs first: it records the
    /// action and device id for the context. Command-sending branches check the device lock, then
    /// the connection, and then hand the console work to Task.Run so slow sends do not block the
    /// receive loop.
    /// </summary>
    private void HandleMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // GetProperty throws when "event" is missing; RunAsync catches and logs it.
        var evt = root.GetProperty("event").GetString() ?? "";
        var ctx = root.TryGetProperty("context", out var ctxEl) ? (ctxEl.GetString() ?? "") : "";

        _log.Info("EVENT", evt + " ctx=" + ctx);

        if (evt == "dialRotate" || evt == "dialDown" || evt == "dialUp")
        {
            _log.Info("EVENT_JSON", json);
        }

        // Algunos mensajes (didReceiveSettings) pueden venir sin context.
        if (evt != "didReceiveSettings" && string.IsNullOrWhiteSpace(ctx))
        {
            return;
        }

        // Records the action for any event that carries a context, so icons can be chosen even
        // before settings arrive.
        if (!string.IsNullOrWhiteSpace(ctx) && root.TryGetProperty("action", out var actElNonSetting))
        {
            var actNonSetting = actElNonSetting.GetString() ?? "";

            if (!string.IsNullOrWhiteSpace(actNonSetting))
            {
                _actionByContext[ctx] = actNonSetting;
            }
        }

        if (!string.IsNullOrWhiteSpace(ctx))
        {
            CaptureDeviceIdForContext(ctx, root);
        }

        // Stores settings for the context and answers with state. A didReceiveSettings message
        // without a context passes the earlier check but is dropped here.
        if (evt == "didReceiveSettings")
        {
            var cxt = root.TryGetProperty("context", out var c0) ? (c0.GetString() ?? "") : "";

            if (string.IsNullOrWhiteSpace(cxt))
            {
                return;
            }

            CaptureDeviceIdForContext(cxt, root);

            if (root.TryGetProperty("action", out var actEl))
            {
                var act = actEl.GetString() ?? "";

                if (!string.IsNullOrWhiteSpace(act))
                {
                    _actionByContext[cxt] = act;
                }
            }

            var payload = root.GetProperty("payload");
            if (payload.TryGetProperty("settings", out var s))
            {
                var settings = Ma2Settings.FromJson(s);
                _settingsByContext[cxt] = settings;

                // PI connection is shared, so backfill empty connection fields.
                if (_sharedConnectionSettings != null && settings.ConnectionLooksEmpty())
                {
                    settings.ip = _sharedConnectionSettings.ip;
                    settings.port = _sharedConnectionSettings.port;
                    settings.user = _sharedConnectionSettings.user;
                    settings.password = _sharedConnectionSettings.password;
                    PersistSettings(cxt, settings);
                }
            }

            SendState(cxt);
            return;
        }

        if (evt == "willAppear")
        {
            // Stream Dock may not always send didReceiveSettings reliably.
            // Proactively request persisted settings for this context.
            _ = SendAsync(new
            {
                @event = "getSettings",
                context = ctx
            });

            SendState(ctx);
            return;
        }

        // Property-inspector operations. Incoming settings are stored and persisted before the op
        // is acted on, so a "connect" sent together with settings uses the new values.
        if (evt == "sendToPlugin")
        {
            var payload = root.GetProperty("payload");
            var op = payload.TryGetProperty("op", out var opEl) ? (opEl.GetString() ?? "") : "";
            _log.Info("PI_OP", op);

            if (op == "status" || op == "lockStatus")
            {
                SendState(ctx);
                return;
            }

            if (payload.TryGetProperty("settings", out var sEl))
            {
                var incoming = Ma2Settings.FromJson(sEl);
                _settingsByContext[ctx] = incoming;
                PersistSettings(ctx, incoming);
            }

            // Disconnect is handled before the lock check, so an unauthorized device can still
            // close the shared connection; it uses the async path that also removes the Lua
            // plugins.
            if (op == "disconnect")
            {
                _ = Task.Run(async () =>
                {
                    await DisconnectSharedAsync();
                    BroadcastState("Disconnected");
                });
                return;
            }

            if (IsLockedForContext(ctx))
            {
                AlertOnce(ctx);
                SendState(ctx, "DEVICE NOT AUTHORIZED");
                return;
            }

            // Connects with this context's settings; on success EnsureSharedConnected copies the
            // connection fields into every stored context.
            if (op == "connect")
            {
                _ = Task.Run(async () =>
                {
                    var s = GetSettingsOrDefault(ctx);
                    var okShared = await EnsureSharedConnected(s);
                    BroadcastState(okShared ? "Connected" : "Disconnected");
                });
                return;
            }

            if (op == "save")
            {
                // Save ya persistió con setSettings. Refrescamos PI sin volver a tocar
                // la conexión compartida.
                SendState(ctx);
            }

            return;
        }

        // A key press sends the context's single command line; an empty command does nothing, and
        // a failed send disconnects and marks every context Disconnected.
        if (evt == "keyUp")
        {
            if (IsLockedForContext(ctx))
            {
                AlertOnce(ctx);
                SendState(ctx, "DEVICE NOT AUTHORIZED");
                return;
            }

            if (!IsSharedConnected())
            {
                SendState(ctx, "Disconnected");
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var s = GetSettingsOrDefault(ctx);
                    if (string.IsNullOrWhiteSpace(s.command))
                    {
                        return;
                    }

                    var okKey = await SendSharedLineAsync(s.command);
                    if (!okKey)
                    {
                        DisconnectShared();
                        BroadcastState("Disconnected");
                        return;
                    }

                    SendState(ctx);
                }
                catch (Exception ex)
                {
                    _log.Error("KEY", ex.Message);
                    DisconnectShared();
                    BroadcastState("Disconnected");
                }
            });

            return;
        }

        // A dial press only acts in encoder mode; for encoder key I,
        // SendEncoderPressWithOneShotTokenAsync reports success without sending anything.
        if (evt == "dialDown")
        {
            if (IsLockedForContext(ctx))
            {
                AlertOnce(ctx);
                SendState(ctx, "DEVICE NOT AUTHORIZED");
                return;
            }

            if (!IsSharedConnected())
            {
                SendState(ctx, "Disconnected");
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var s = GetSettingsOrDefault(ctx);
                    if (!string.Equals(s.knobMode, "encoder", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    var okPress = await SendEncoderPressWithOneShotTokenAsync(s.encoderKey);
                    if (!okPress)
                    {
                        DisconnectShared();
                        BroadcastState("Disconnected");
                        return;
                    }

                    SendState(ctx);
                }
                catch (Exception ex)
                {
                    _log.Error("DIALDOWN", ex.Message);
                    DisconnectShared();
                    BroadcastState("Disconnected");
                }
            });
            return;
        }

        // All four event names are treated as the same rotation event.
        if (evt == "dialRotate" || evt == "dialRotateEvent" || evt == "encoderRotate" || evt == "rotate")
        {
            if (IsLockedForContext(ctx))
            {
                AlertOnce(ctx);
                SendState(ctx, "DEVICE NOT AUTHORIZED");
                return;
            }

            if (!IsSharedConnected())
            {
                SendState(ctx, "Disconnected");
                return;
            }

            // A zero result means no usable tick count was found, and the event is ignored.
            var ticks = GetTicks(root);
            _log.Info("DIAL", $"ctx={ctx} ticks={ticks}");
            if (ticks == 0)
            {
                return;
            }

            if (ticks > MaxTicksPerEvent)
            {
                ticks = MaxTicksPerEvent;
            }
            if (ticks < -MaxTicksPerEvent)
            {
                ticks = -MaxTicksPerEvent;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var s = GetSettingsOrDefault(ctx);
                    if (string.Equals(s.knobMode, "encoder", StringComparison.OrdinalIgnoreCase))
                    {
                        // Worked example: ticks 3, stepsPerTick 2, multiplier 4 gives 3*2*4 = 24
                        // steps; ticks -20, stepsPerTick 5, multiplier 2 gives -200, clamped to
                        // -100. A stepsPerTick of zero or less counts as 1.
                        var dir = ticks > 0 ? 1 : -1;
                        if (s.invertDirection)
                        {
                            dir *= -1;
                        }

                        var multiplier = GetAccelerationMultiplier(ctx, s);
                        var steps = Math.Abs(ticks) * Math.Max(1, s.stepsPerTick) * multiplier * dir;

                        if (steps > MaxStepsPerCommand)
                        {
                            steps = MaxStepsPerCommand;
                        }
                        if (steps < -MaxStepsPerCommand)
                        {
                            steps = -MaxStepsPerCommand;
                        }

                        var okEnc = await SendEncoderWithOneShotTokenAsync(s.encoderKey, steps);
                        if (!okEnc)
                        {
                            DisconnectShared();
                            BroadcastState("Disconnected");
                            return;
                        }
                    }
                    else
                    {
                        // Command mode sends the CW or CCW line once per tick, e.g. ticks -3 sends
                        // cmdCCW three times, each line awaited in turn; the first failed send
                        // disconnects and stops the rest.
                        if (ticks > 0 && !s.enableCW)
                        {
                            return;
                        }
                        if (ticks < 0 && !s.enableCCW)
                        {
                            return;
                        }

                        var cmd = ticks > 0 ? s.cmdCW : s.cmdCCW;
                        if (string.IsNullOrWhiteSpace(cmd))
                        {
                            return;
                        }

                        var times = Math.Abs(ticks);
                        for (var i = 0; i < times; i++)
                        {
                            var okDial = await SendSharedLineAsync(cmd);
                            if (!okDial)
                            {
                                DisconnectShared();
                                BroadcastState("Disconnected");
                                return;
                            }
                        }
                    }

                    SendState(ctx);
                }
                catch (Exception ex)
                {
                    _log.Error("DIAL", ex.Message);
                    DisconnectShared();
                    BroadcastState("Disconnected");
                }
            });

            return;
        }

        // Release sends the press command only outside encoder mode; in encoder mode the press is
        // handled by dialDown.
        if (evt == "dialUp")
        {
            if (IsLockedForContext(ctx))
            {
                AlertOnce(ctx);
                SendState(ctx, "DEVICE NOT AUTHORIZED");
                return;
            }

            if (!IsSharedConnected())
            {
                SendState(ctx, "Disconnected");
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var s = GetSettingsOrDefault(ctx);
                    if (string.Equals(s.knobMode, "encoder", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    if (!s.enablePress)
                    {
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(s.cmdPress))
                    {
                        return;
                    }

                    var okPress = await SendSharedLineAsync(s.cmdPress);
                    if (!okPress)
                    {
                        DisconnectShared();
                        BroadcastState("Disconnected");
                        return;
                    }

                    SendState(ctx);
                }
                catch (Exception ex)
                {
                    _log.Error("PRESS", ex.Message);
                    DisconnectShared();
                    BroadcastState("Disconnected");
                }
            });
        }
    }

    /// <summary>
    /// Turns the time since this context's last rotation into a speed multiplier. A gap under 25 ms
    /// gives 8, under 60 ms gives 4, under 120 ms gives 2, and anything longer gives 1. The result
    /// is capped by accelerationMax clamped to 1..16; since the top tier is 8, caps above 8 change
    /// nothing. Example: rotations 40 ms apart with accelerationMax 3 give min(4, 3) = 3. The first
    /// rotation has no previous time and uses a 9999 ms gap, so it gets 1.
    /// </summary>
    private int GetAccelerationMultiplier(string ctx, Ma2Settings s)
    {
        if (!s.accelerationEnabled)
        {
            // The time is recorded even when acceleration is off, so turning it on later measures
            // from the real last rotation.
            _lastRotateTickByContext[ctx] = Environment.TickCount64;
            return 1;
        }

        var now = Environment.TickCount64;
        long deltaMs = 9999;

        if (_lastRotateTickByContext.TryGetValue(ctx, out var last))
        {
            deltaMs = Math.Max(0, now - last);
        }

        _lastRotateTickByContext[ctx] = now;

        var maxMultiplier = Math.Clamp(s.accelerationMax, 1, 16);

        int multiplier;
        if (deltaMs < 25)
        {
            multiplier = 8;
        }
        else if (deltaMs < 60)
        {
            multiplier = 4;
        }
        else if (deltaMs < 120)
        {
            multiplier = 2;
        }
        else
        {
            multiplier = 1;
        }

        return Math.Min(multiplier, maxMultiplier);
    }

    /// <summary>
    /// Tries payload keys ticks, delta, rotation and value in that order and returns the first that
    /// holds an Int32. Non-integer values such as 1.5 fall through to the next key. A missing or
    /// non-object payload throws inside the try and yields 0.
    /// </summary>
    private static int GetTicks(JsonElement root)
    {
        try
        {
            var payload = root.GetProperty("payload");

            if (payload.TryGetProperty("ticks", out var t) && t.TryGetInt32(out var v1))
            {
                return v1;
            }
            if (payload.TryGetProperty("delta", out var d) && d.TryGetInt32(out var v2))
            {
                return v2;
            }
            if (payload.TryGetProperty("rotation", out var r) && r.TryGetInt32(out var v3))
            {
                return v3;
            }
            if (payload.TryGetProperty("value", out var val) && val.TryGetInt32(out var v4))
            {
                return v4;
            }
        }
        catch
        {
        }

        return 0;
    }

    private async Task<bool> SendEncoderWithOneShotTokenAsync(string encoderKey, int steps)
    {
        var key = NormalizeEncoderKey(encoderKey);

        var token = CreateToken();
        // The token is hex only, so it can sit inside single quotes in the Lua string without
        // escaping.
        var tokenCommand = "Lua \"DP.a('" + token + "')\"";
        var encoderCommand = key == "I"
            ? $"Lua \"DP.d({steps},'{token}')\""
            : $"Lua \"DP.e('{key}',{steps},'{token}')\"";

        _log.Info("SEND", tokenCommand);
        if (!await SendSharedLineAsync(tokenCommand))
        {
            return false;
        }

        await Task.Delay(35);

        _log.Info("SEND", encoderCommand);
        return await SendSharedLineAsync(encoderCommand);
    }

    private async Task<bool> SendEncoderPressWithOneShotTokenAsync(string encoderKey)
    {
        var key = NormalizeEncoderKey(encoderKey);
        if (key == "I")
        {
            return true;
        }

        var token = CreateToken();
        var tokenCommand = "Lua \"DP.a('" + token + "')\"";
        var pressCommand = $"Lua \"DP.p('{key}','{token}')\"";

        _log.Info("SEND", tokenCommand);
        if (!await SendSharedLineAsync(tokenCommand))
        {
            return false;
        }

        await Task.Delay(35);

        _log.Info("SEND", pressCommand);
        return await SendSharedLineAsync(pressCommand);
    }

    /// <summary>
    /// Format "N" gives 32 lowercase hex digits with no hyphens; the first 12 are kept.
    /// </summary>
    private static string CreateToken()
    {
        return Guid.NewGuid().ToString("N")[..12];
    }

    private static string NormalizeEncoderKey(string? key)
    {
        key = (key ?? "A").Trim().ToUpperInvariant();
        return key switch
        {
            "A" => "A",
            "B" => "B",
            "C" => "C",
            "D" => "D",
            "E" => "E",
            "F" => "F",
            "G" => "G",
            "H" => "H",
            "I" => "I",
            // Numeric values: preserve old physical mapping.
            "0" => "A",
            "1" => "A",
            "2" => "B",
            "3" => "C",
            "4" => "D",
            "5" => "E",
            "6" => "F",
            "7" => "G",
            "8" => "H",
            "9" => "I",
            _ => "A"
        };
    }

    /// <summary>
    /// Caches the default it builds, so later calls return the same instance and the context is
    /// included in BroadcastState and in the connection-field backfill.
    /// </summary>
    private Ma2Settings GetSettingsOrDefault(string ctx)
    {
        if (_settingsByContext.TryGetValue(ctx, out var s))
        {
            return s;
        }

        var def = new Ma2Settings();

        // If PI had a shared connection, prefer it.
        if (_sharedConnectionSettings != null)
        {
            def.ip = _sharedConnectionSettings.ip;
            def.port = _sharedConnectionSettings.port;
            def.user = _sharedConnectionSettings.user;
            def.password = _sharedConnectionSettings.password;
        }

        _settingsByContext[ctx] = def;
        return def;
    }

    /// <summary>
    /// A context counts as unlocked only when a device id was captured for it and HardwareAuth
    /// accepts that id; until a message with a device field arrives, the context stays locked.
    /// </summary>
    private bool IsLockedForContext(string context)
    {
        return !(_deviceIdByContext.TryGetValue(context, out var deviceId) && HardwareAuth.IsAuthorizedDeviceId(deviceId));
    }

    /// <summary>
    /// Only a non-blank string "device" property overwrites the stored id, so messages without it
    /// keep the earlier value.
    /// </summary>
    private void CaptureDeviceIdForContext(string context, JsonElement root)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            return;
        }

        if (root.TryGetProperty("device", out var deviceEl) && deviceEl.ValueKind == JsonValueKind.String)
        {
            var device = (deviceEl.GetString() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(device))
            {
                _deviceIdByContext[context] = device;
            }
        }
    }

    private bool IsSharedConnected()
    {
        return _sharedConnection != null && _sharedConnection.IsAlive;
    }

    /// <summary>
    /// Holds _connLock for the whole connect-and-load sequence, so concurrent SendSharedLineAsync
    /// calls wait instead of writing to a half-set-up connection. An alive connection with the same
    /// endpoint and login is reused as is. Otherwise the old one is dropped, a new one is
    /// connected, and the Lua core is loaded. Stored contexts are then backfilled and the watchdog
    /// is started last.
    /// </summary>
    private async Task<bool> EnsureSharedConnected(Ma2Settings s)
    {
        await _connLock.WaitAsync();

        try
        {
            var desired = ConnectionSettings.FromMa2Settings(s);

            // Reuse connection if already connected and same endpoint
            if (_sharedConnection != null
                && _sharedConnection.IsAlive
                && _sharedConnectionSettings != null
                && _sharedConnectionSettings.SameEndpointAndLogin(desired))
            {
                return true;
            }

            // Otherwise disconnect and reconnect
            DisconnectShared_NoLock();

            var conn = new Ma2Connection(_log);
            var okConn = await conn.ConnectAsync(desired);
            if (!okConn)
            {
                conn.Dispose();
                return false;
            }

            // Fields are assigned before loading the core, and are cleared again if loading fails,
            // so a failed load leaves no half-ready shared connection.
            _sharedConnection = conn;
            _sharedConnectionSettings = desired;

            var okCore = await LoadLuaCore_NoLock(conn);
            if (!okCore)
            {
                conn.Dispose();
                _sharedConnection = null;
                _sharedConnectionSettings = null;
                return false;
            }

            // Backfill stored contexts with shared connection fields (helps device PI state)
            foreach (var kvp in _settingsByContext.ToList())
            {
                kvp.Value.ip = desired.ip;
                kvp.Value.port = desired.port;
                kvp.Value.user = desired.user;
                kvp.Value.password = desired.password;
                PersistSettings(kvp.Key, kvp.Value);
            }

            StartSharedWatchdog();

            return true;
        }
        finally
        {
            _connLock.Release();
        }
    }

    /// <summary>
    /// All console lines outside the connect and cleanup sequences go through here, so they are
    /// serialized with connect and disconnect; it returns false when no live connection exists.
    /// </summary>
    private async Task<bool> SendSharedLineAsync(string line)
    {
        await _connLock.WaitAsync();

        try
        {
            if (_sharedConnection == null || !_sharedConnection.IsAlive)
            {
                return false;
            }

            return await _sharedConnection.SendLineAsync(line);
        }
        finally
        {
            _connLock.Release();
        }
    }

    /// <summary>
    /// Runs only under _connLock from EnsureSharedConnected. It unlocks and deletes both plugin
    /// slots, then imports, assigns and locks the cleaner. It then imports, runs and locks the
    /// core. Every command goes through SendHiddenAsync, and the first failed send aborts with
    /// false.
    /// </summary>
    private async Task<bool> LoadLuaCore_NoLock(Ma2Connection c)
    {
        try
        {
            _currentPluginSlot = FixedPluginSlot;
            _log.Info("CORE", $"cleaner={CleanerPluginSlot} core={_currentPluginSlot}");

            // Unlock and remove previous cleaner/core slots (/nc = no confirmation).
            if (!await SendHiddenAsync(c,
                $"Unlock Plugin {CleanerPluginSlot}",
                "AlnoLia N3 Conectado!!!",
                40)) return false;

            if (!await SendHiddenAsync(c,
                $"Delete Plugin {CleanerPluginSlot} /nc",
                "AlnoLia N3 Conectado!!!",
                60)) return false;

            if (!await SendHiddenAsync(c,
                $"Unlock Plugin {_currentPluginSlot}",
                "AlnoLia N3 Conectado!!!",
                40)) return false;

            if (!await SendHiddenAsync(c,
                $"Delete Plugin {_currentPluginSlot} /nc",
                "AlnoLia N3 Conectado!!!",
                80)) return false;

            // Import fixed cleaner.
            if (!await SendHiddenAsync(c,
                $"Import \"{LuaCleanerName}\" at Plugin {CleanerPluginSlot} /path=\"{LuaImportPath}\"",
                "AlnoLia N3 Conectado!!!",
                180)) return false;

            if (!await SendHiddenAsync(c,
                $"Assign Plugin {CleanerPluginSlot} /executeonload=yes",
                "AlnoLia N3 Conectado!!!",
                90)) return false;

            if (!await SendHiddenAsync(c,
                $"Lock Plugin {CleanerPluginSlot}",
                "AlnoLia N3 Conectado!!!",
                70)) return false;

            // Import core fixed.
            if (!await SendHiddenAsync(c,
                $"Import \"{LuaCoreName}\" at Plugin {_currentPluginSlot} /path=\"{LuaImportPath}\"",
                "AlnoLia N3 Conectado!!!",
                200)) return false;

            // Play core and lock
            if (!await SendHiddenAsync(c,
                $"Plugin {_currentPluginSlot}",
                "AlnoLia N3 Conectado!!!",
                120)) return false;

            if (!await SendHiddenAsync(c,
                $"Lock Plugin {_currentPluginSlot}",
                "AlnoLia N3 Conectado!!!",
                80)) return false;

            // The final long flush does not check its send result; only the steps above can fail
            // the load.
            await c.SendLineAsync(BuildFeedbackLoopCommand("AlnoLia N3 Conectado!!!", FeedbackFlushLines));
            await Task.Delay(100);

            return true;
        }
        catch (Exception ex)
        {
            _log.Error("CORE", ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Clears the Lua state and deletes the core and cleaner slots, ignoring the result of each
    /// send, so it continues as far as it can. Callers must hold _connLock. The finally block marks
    /// the core slot as gone even if a step threw.
    /// </summary>
    private async Task CleanupLuaCore_NoLock()
    {
        if (_sharedConnection == null || !_sharedConnection.IsAlive)
        {
            return;
        }

        try
        {
            // Clear Lua state, unlock, delete (/nc), then flush.
            await SendHiddenAsync(_sharedConnection,
                "Lua \"DP=nil\"",
                "AlnoLia N3 Desconectado!!!",
                30);

            if (_currentPluginSlot > 0)
            {
                await SendHiddenAsync(_sharedConnection,
                    $"Unlock Plugin {_currentPluginSlot}",
                    "AlnoLia N3 Desconectado!!!",
                    40);

                await SendHiddenAsync(_sharedConnection,
                    $"Delete Plugin {_currentPluginSlot} /nc",
                    "AlnoLia N3 Desconectado!!!",
                    60);
            }

            await SendHiddenAsync(_sharedConnection,
                $"Unlock Plugin {CleanerPluginSlot}",
                "AlnoLia N3 Desconectado!!!",
                40);

            await SendHiddenAsync(_sharedConnection,
                $"Delete Plugin {CleanerPluginSlot} /nc",
                "AlnoLia N3 Desconectado!!!",
                60);

            await _sharedConnection.SendLineAsync(BuildFeedbackLoopCommand("AlnoLia N3 Desconectado!!!", FeedbackFlushLines));
            await Task.Delay(100);
        }
        catch (Exception ex)
        {
            _log.Error("CORE_CLEANUP", ex.Message);
        }
        finally
        {
            _currentPluginSlot = 0;
        }
    }

    /// <summary>
    /// Sends one command, follows it with a short feedback flood, then waits delayAfterMs. Only the
    /// command's own send result decides the return value; the flood's result is ignored.
    /// </summary>
    private async Task<bool> SendHiddenAsync(Ma2Connection c, string command, string feedbackText, int delayAfterMs)
    {
        if (!await c.SendLineAsync(command)) return false;
        await c.SendLineAsync(BuildFeedbackLoopCommand(feedbackText, FeedbackQuickFlushLines));
        if (delayAfterMs > 0)
        {
            await Task.Delay(delayAfterMs);
        }
        return true;
    }

    /// <summary>
    /// Backslashes are escaped before single quotes; reversing the order would double the backslash
    /// added for each quote. Example: text "it's" with 40 lines gives Lua "for i=1,40 do
    /// gma.feedback('it\'s') end".
    /// </summary>
    private static string BuildFeedbackLoopCommand(string text, int lines)
    {
        var safe = text.Replace("\\", "\\\\").Replace("'", "\\'");
        return $"Lua \"for i=1,{lines} do gma.feedback('{safe}') end\"";
    }

    /// <summary>
    /// Full disconnect: stops the watchdog, removes the Lua plugins over the still-open connection,
    /// then disposes it. The fields are cleared and the lock released in finally even when cleanup
    /// throws.
    /// </summary>
    private async Task DisconnectSharedAsync()
    {
        await _connLock.WaitAsync();

        try
        {
            StopSharedWatchdog();

            await CleanupLuaCore_NoLock();

            _sharedConnection?.Dispose();
        }
        catch { }
        finally
        {
            _sharedConnection = null;
            _sharedConnectionSettings = null;
            _connLock.Release();
        }
    }

    /// <summary>
    /// Every 400 ms, after a first 400 ms delay, a thread-pool task takes a snapshot of the
    /// connection under _connLock and runs the heartbeat outside the lock. A failed or throwing
    /// heartbeat disconnects and broadcasts Disconnected.
    /// </summary>
    private void StartSharedWatchdog()
    {
        // Stopping first keeps at most one timer alive when a reconnect starts a new watchdog.
        StopSharedWatchdog();

        _sharedWatchdog = new System.Threading.Timer(state =>
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    Ma2Connection? conn;

                    await _connLock.WaitAsync();
                    try
                    {
                        conn = _sharedConnection;
                    }
                    finally
                    {
                        _connLock.Release();
                    }

                    if (conn == null)
                    {
                        return;
                    }

                    var ok = await conn.HeartbeatAsync();
                    if (!ok)
                    {
                        DisconnectShared();
                        BroadcastState("Disconnected");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("WATCHDOG", ex.Message);
                    DisconnectShared();
                    BroadcastState("Disconnected");
                }
            });
        }, null, WatchdogPeriodMs, WatchdogPeriodMs);
    }

    /// <summary>
    /// Disposing stops further callbacks from being scheduled; any exception from Dispose is
    /// swallowed so the field is always cleared.
    /// </summary>
    private void StopSharedWatchdog()
    {
        try
        {
            _sharedWatchdog?.Dispose();
        }
        catch
        {
        }

        _sharedWatchdog = null;
    }

    /// <summary>
    /// Blocking disconnect used from failure paths and when RunAsync ends; it disposes the
    /// connection without the Lua cleanup that DisconnectSharedAsync sends.
    /// </summary>
    private void DisconnectShared()
    {
        _connLock.Wait();

        try
        {
            DisconnectShared_NoLock();
        }
        finally
        {
            _connLock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _connLock; it stops the watchdog, disposes the connection, swallowing any
    /// error, and clears both shared fields.
    /// </summary>
    private void DisconnectShared_NoLock()
    {
        StopSharedWatchdog();

        try
        {
            _sharedConnection?.Dispose();
        }
        catch { }

        _sharedConnection = null;
        _sharedConnectionSettings = null;
    }

    /// <summary>
    /// Writes the full settings set back to the host without awaiting it. encoderKey is stored
    /// normalized and accelerationMax clamped, e.g. 0 is stored as 1 and 40 as 16.
    /// </summary>
    private void PersistSettings(string context, Ma2Settings s)
    {
        // Guarda en el Stream Dock para que vuelvan al reiniciar
        _ = SendAsync(new
        {
            @event = "setSettings",
            context = context,
            payload = new
            {
                ip = s.ip,
                port = s.port,
                user = s.user,
                password = s.password,
                command = s.command,
                knobMode = s.knobMode,
                enableCW = s.enableCW,
                enableCCW = s.enableCCW,
                enablePress = s.enablePress,
                cmdCW = s.cmdCW,
                cmdCCW = s.cmdCCW,
                cmdPress = s.cmdPress,
                encoderKey = NormalizeEncoderKey(s.encoderKey),
                stepsPerTick = s.stepsPerTick,
                invertDirection = s.invertDirection,
                accelerationEnabled = s.accelerationEnabled,
                accelerationMax = Math.Clamp(s.accelerationMax, 1, 16)
            }
        });
    }

    /// <summary>
    /// Reports locked and connected flags plus a message to the property inspector, then updates
    /// the action icon. A locked context always reports connected false. Being async void, callers
    /// cannot await it, so its errors are caught and logged here.
    /// </summary>
    private async void SendState(string context, string msg = "")
    {
        try
        {
            var locked = IsLockedForContext(context);
            var connected = !locked && IsSharedConnected();

            await SendAsync(new
            {
                @event = "sendToPropertyInspector",
                context = context,
                payload = new
                {
                    locked = locked,
                    connected = connected,
                    msg = msg,
                    ok = true
                }
            });

            await UpdateActionIcon(context);
        }
        catch (Exception ex)
        {
            _log.Error("STATE", ex.Message);
        }
    }

    /// <summary>
    /// Sends state to a snapshot of the contexts that have settings; a context never given settings
    /// receives no broadcast.
    /// </summary>
    private void BroadcastState(string msg = "")
    {
        foreach (var ctx in _settingsByContext.Keys.ToList())
        {
            SendState(ctx, msg);
        }
    }

    private Task ShowAlert(string context)
    {
        return SendAsync(new
        {
            @event = "showAlert",
            context = context
        });
    }

    /// <summary>
    /// Shows at most one alert per context per 700 ms window. For example, attempts at 0 ms and 500
    /// ms show one alert, and a third at 800 ms shows another. Suppressed attempts do not reset the
    /// window.
    /// </summary>
    private void AlertOnce(string context)
    {
        var now = Environment.TickCount64;

        if (_lastAlertTickByContext.TryGetValue(context, out var last))
        {
            if (now - last < AlertDebounceMs)
            {
                return;
            }
        }

        _lastAlertTickByContext[context] = now;
        _ = ShowAlert(context);
    }

    /// <summary>
    /// Case-insensitive substring match, so any action id containing dial, encoder or knob uses the
    /// dial icons.
    /// </summary>
    private bool IsDialAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        return action.Contains("dial", StringComparison.OrdinalIgnoreCase)
            || action.Contains("encoder", StringComparison.OrdinalIgnoreCase)
            || action.Contains("knob", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Chooses the dial or key icon from the context's recorded action and its connected state,
    /// which is false while locked; a missing image sends no setImage at all.
    /// </summary>
    private async Task UpdateActionIcon(string context)
    {
        var connected = !IsLockedForContext(context) && IsSharedConnected();

        _actionByContext.TryGetValue(context, out var action);

        string? icon;

        if (IsDialAction(action ?? ""))
        {
            icon = connected ? _iconDialConnectedDataUrl : _iconDialDisconnectedDataUrl;
        }
        else
        {
            icon = connected ? _iconKeyConnectedDataUrl : _iconKeyDisconnectedDataUrl;
        }

        if (icon == null)
        {
            return;
        }

        await SendAsync(new
        {
            @event = "setImage",
            context = context,
            payload = new
            {
                image = icon,
                target = 0
            }
        });
    }

    /// <summary>
    /// Serializes before taking the lock so only the socket write is serialized; messages are
    /// dropped without error when the socket is absent or not open.
    /// </summary>
    private async Task SendAsync(object obj)
    {
        if (_ws == null)
        {
            return;
        }

        if (_ws.State != WebSocketState.Open)
        {
            return;
        }

        var json = JsonSerializer.Serialize(obj);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync();
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Appends fragments until EndOfMessage and returns the whole text, or null when a Close frame
    /// arrives.
    /// </summary>
    private static async Task<string?> ReceiveTextAsync(ClientWebSocket ws, byte[] buf)
    {
        var sb = new StringBuilder();

        while (true)
        {
            var res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);

            if (res.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));

            if (res.EndOfMessage)
            {
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Looks for the image first in an images folder one level above the executable's base
    /// directory, then in an images folder inside it.
    /// </summary>
    private string? TryLoadIconSmart(string fileName)
    {
        // 1) normal: images junto al exe
        var a = TryLoadPngAsDataUrl(Path.Combine("..", "images", fileName));
        if (a != null) return a;

        // 2) fallback: images junto al runtime
        var b = TryLoadPngAsDataUrl(Path.Combine("images", fileName));
        if (b != null) return b;

        return null;
    }

    /// <summary>
    /// Resolves the path against AppContext.BaseDirectory and returns the file as a base64 PNG data
    /// URL; a missing file gives null, and a read error is logged and gives null.
    /// </summary>
    private string? TryLoadPngAsDataUrl(string relativePath)
    {
        try
        {
            var full = Path.Combine(AppContext.BaseDirectory, relativePath);
            if (!File.Exists(full))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(full);
            var b64 = Convert.ToBase64String(bytes);
            return "data:image/png;base64," + b64;
        }
        catch (Exception ex)
        {
            _log.Error("ICON", ex.Message);
            return null;
        }
    }
}
