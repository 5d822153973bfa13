/*
 * Unit tests for the rules in Ma2Settings and ConnectionSettings, and for the bytes Ma2Connection
 * writes. For the connection tests, a plain TCP listener on a loopback port stands in for the
 * console and records exactly what is sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MiriLor;
using Xunit;

namespace MA2Telnet.Tests;

public class SettingsRulesTests
{
    [Fact]
    public void FromJson_keeps_values_in_range_and_ignores_non_booleans()
    {
        using var doc = JsonDocument.Parse("{\"knobMode\":\"jog\",\"stepsPerTick\":0,\"accelerationMax\":0,\"enableCW\":\"no\"}");
        var s = Ma2Settings.FromJson(doc.RootElement);
        // An unknown knobMode is expected to fall back to "cmd", zero step and acceleration values
        // to become 1, and the string "no" to leave enableCW at its default of true.
        Assert.Equal("cmd", s.knobMode);
        Assert.Equal(1, s.stepsPerTick);
        Assert.Equal(1, s.accelerationMax);
        Assert.True(s.enableCW);
    }

    [Fact]
    public void Connection_looks_empty_only_for_the_default_endpoint_without_login()
    {
        Assert.True(new Ma2Settings().ConnectionLooksEmpty());
        Assert.False(new Ma2Settings { port = 30001 }.ConnectionLooksEmpty());
        Assert.False(new Ma2Settings { user = "Stage Op" }.ConnectionLooksEmpty());
    }

    [Fact]
    public void Connection_settings_fill_blank_fields_with_defaults()
    {
        // A whitespace-only ip is treated as blank.
        var c = ConnectionSettings.FromMa2Settings(new Ma2Settings { ip = " ", port = 0, user = null!, password = null! });
        Assert.Equal("127.0.0.1", c.ip);
        Assert.Equal(30000, c.port);
        Assert.Equal("", c.user);
        Assert.Equal("", c.password);
    }
}

public class Ma2ConnectionTests
{
    private static readonly Logger Log = new("MA2Telnet.Tests.log");

    [Fact]
    public async Task Logs_in_sends_CRLF_lines_and_telnet_NOP_heartbeats()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            // Accepting starts before the connection attempt, so the console side is ready when
            // ConnectAsync logs in.
            var accept = server.AcceptTcpClientAsync();
            using var conn = new Ma2Connection(Log);
            Assert.True(await conn.ConnectAsync(new ConnectionSettings { port = ((IPEndPoint)server.LocalEndpoint).Port, user = "Stage Op", password = "" }));
            using var console = await accept;
            Assert.True(await conn.SendLineAsync("Go+"));
            Assert.True(await conn.HeartbeatAsync());

            // The user name is quoted and the empty password is sent as two quotes. The heartbeat
            // is the two-byte telnet command IAC NOP (255, 241), without a line ending.
            var expected = Encoding.ASCII.GetBytes("login \"Stage Op\" \"\"\r\nGo+\r\n").Concat(new byte[] { 255, 241 }).ToArray();
            var got = new byte[expected.Length];
            // ReadExactlyAsync waits for exactly the expected number of bytes, so missing output
            // fails after ten seconds and extra output is never read.
            await console.GetStream().ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(expected, got);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public async Task A_refused_connection_fails_and_sends_nothing()
    {
        using var conn = new Ma2Connection(Log);
        // Nothing listens on the port FreePort releases, so the connection is refused; the send
        // that follows must also fail.
        Assert.False(await conn.ConnectAsync(new ConnectionSettings { port = FakeStreamDock.FreePort() }));
        Assert.False(await conn.SendLineAsync("Go+"));
    }
}
