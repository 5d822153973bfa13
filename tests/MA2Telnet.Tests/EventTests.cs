/*
 * Drives the plugin end to end from the Stream Dock side: each test starts a StreamDockHost
 * against a fresh FakeStreamDock, sends events as JSON text, then drains whatever the host answers
 * and filters it by event name and context. InitializeAsync consumes the registration message, so
 * only replies to the test's own events are drained. DisposeAsync closes the socket and expects
 * the host loop to finish on its own. All events carry the device id DEV1, which HardwareAuth's
 * empty set never authorizes, so every licence-gated job is refused.
 */
using System.Text.Json;
using MiriLor;
using Xunit;

namespace MA2Telnet.Tests;

// Each test runs the plugin's StreamDockHost as Program starts it, and plays Stream Dock over its own socket.
public class EventTests : IAsyncLifetime
{
    private const string KeyAction = "com.alnolia.ma2telnet.key";
    private const string DialAction = "com.alnolia.ma2telnet.dial";
    private readonly FakeStreamDock _dock = new();
    private Task? _run;

    public async Task InitializeAsync()
    {
        // RunAsync is not awaited here because it runs for the life of the socket; the task is
        // kept so DisposeAsync can wait for it to end. The dock's listener is already started in
        // its constructor, so the host's connection is queued before AcceptAsync runs.
        _run = new StreamDockHost(_dock.Port, "u1", "registerPlugin", new Logger("MA2Telnet.Tests.log"), false).RunAsync();
        await _dock.AcceptAsync();
        Assert.Equal("registerPlugin", (await _dock.NextAsync()).GetProperty("event").GetString());
    }

    public async Task DisposeAsync()
    {
        await _dock.CloseAsync();
        // If the host does not stop after the close, WaitAsync throws a TimeoutException after ten
        // seconds and the test fails at teardown.
        await _run!.WaitAsync(TimeSpan.FromSeconds(10));
        _dock.Dispose();
    }

    /// <summary>
    /// Values are spliced into the JSON unescaped, so event names, contexts and actions must not
    /// contain quotes or backslashes, and payload must already be valid JSON.
    /// </summary>
    private Task SendAsync(string evt, string context, string action, string payload = "{}") =>
        _dock.SendAsync($"{{\"event\":\"{evt}\",\"action\":\"{action}\",\"context\":\"{context}\",\"device\":\"DEV1\",\"payload\":{payload}}}");

    /// <summary>
    /// GetProperty throws KeyNotFoundException when a property is absent, so every drained message
    /// must carry both event and context.
    /// </summary>
    private static IEnumerable<JsonElement> Of(List<JsonElement> all, string evt, string context) =>
        all.Where(m => m.GetProperty("event").GetString() == evt && m.GetProperty("context").GetString() == context);

    private static string Msg(JsonElement state) => state.GetProperty("payload").GetProperty("msg").GetString()!;

    [Fact]
    public async Task WillAppear_asks_for_settings_sends_state_and_sets_the_disconnected_icon()
    {
        await SendAsync("willAppear", "k1", KeyAction);
        await SendAsync("willAppear", "d1", DialAction);
        var all = await _dock.DrainAsync();

        // Keys and dials are expected to get different disconnected icons.
        foreach (var (context, icon) in new[] { ("k1", "key_disconnected.png"), ("d1", "dial_disconnected.png") })
        {
            Assert.Single(Of(all, "getSettings", context));
            var state = Assert.Single(Of(all, "sendToPropertyInspector", context)).GetProperty("payload");
            Assert.True(state.GetProperty("locked").GetBoolean());
            Assert.False(state.GetProperty("connected").GetBoolean());
            var image = Assert.Single(Of(all, "setImage", context)).GetProperty("payload").GetProperty("image").GetString();
            var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", icon));
            // The image must equal the PNG from the test output's images folder, base64-encoded as
            // a data URI.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), image);
        }
    }

    [Fact]
    public async Task Settings_from_the_property_inspector_are_persisted_normalized()
    {
        await SendAsync("sendToPlugin", "k1", KeyAction, "{\"settings\":{\"command\":\"Go+\",\"encoderKey\":\"3\",\"accelerationMax\":40}}");

        var saved = Assert.Single(Of(await _dock.DrainAsync(), "setSettings", "k1")).GetProperty("payload");
        Assert.Equal("Go+", saved.GetProperty("command").GetString());
        // The digit "3" is expected to be saved as "C", and accelerationMax 40 is expected to be
        // saved as 16.
        Assert.Equal("C", saved.GetProperty("encoderKey").GetString());
        Assert.Equal(16, saved.GetProperty("accelerationMax").GetInt32());
    }

    [Fact]
    public async Task Settings_and_status_send_the_state_and_disconnect_reaches_every_context()
    {
        await SendAsync("didReceiveSettings", "k1", KeyAction, "{\"settings\":{}}");
        await SendAsync("didReceiveSettings", "d1", DialAction, "{\"settings\":{}}");
        await SendAsync("sendToPlugin", "k1", KeyAction, "{\"op\":\"status\"}");
        var all = await _dock.DrainAsync();
        // k1 gets two states, one for its settings and one for the status request, while d1 gets
        // only the one for its settings.
        Assert.Equal(2, Of(all, "sendToPropertyInspector", "k1").Count());
        Assert.Single(Of(all, "sendToPropertyInspector", "d1"));

        await SendAsync("sendToPlugin", "k1", KeyAction, "{\"op\":\"disconnect\"}");
        var after = await _dock.DrainAsync();
        // The disconnect is sent only for k1, yet both contexts seen so far must be told.
        Assert.Equal("Disconnected", Msg(Assert.Single(Of(after, "sendToPropertyInspector", "k1"))));
        Assert.Equal("Disconnected", Msg(Assert.Single(Of(after, "sendToPropertyInspector", "d1"))));
    }

    [Theory]
    [InlineData("keyUp", KeyAction, "{}")]
    [InlineData("dialRotate", DialAction, "{\"ticks\":2}")]
    [InlineData("dialDown", DialAction, "{}")]
    [InlineData("dialUp", DialAction, "{}")]
    [InlineData("sendToPlugin", DialAction, "{\"op\":\"connect\"}")]
    public async Task Jobs_behind_the_licence_alert_once_and_report_device_not_authorized(string evt, string action, string payload)
    {
        await SendAsync(evt, "c1", action, payload);
        await SendAsync(evt, "c1", action, payload);
        var all = await _dock.DrainAsync();

        // Both events hit the licence check; the alert is expected only once, but the
        // not-authorized message is expected for each event.
        Assert.Single(Of(all, "showAlert", "c1"));
        Assert.Equal(2, Of(all, "sendToPropertyInspector", "c1").Count(m => Msg(m) == "DEVICE NOT AUTHORIZED"));
    }
}
