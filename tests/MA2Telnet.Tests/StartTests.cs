/*
 * Starts the built plugin as a separate dotnet process with the command-line arguments Stream Dock
 * passes, and checks that its first message is the registration and that it exits with code 0 once
 * the socket closes. A second test checks that HardwareAuth rejects unknown and empty device ids.
 */
using System.Diagnostics;
using MiriLor;
using Xunit;

namespace MA2Telnet.Tests;

public class StartTests
{
    [Fact]
    public async Task Started_as_Stream_Dock_does_it_registers_and_exits_when_the_socket_closes()
    {
        using var dock = new FakeStreamDock();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { typeof(StreamDockHost).Assembly.Location, "-port", dock.Port.ToString(), "-pluginUUID", "u1",
                     "-registerEvent", "registerPlugin", "-info", "{\"devices\":[{\"id\":\"X1\",\"name\":\"Dock\",\"type\":0}]}" })
            psi.ArgumentList.Add(a);
        using var plugin = Process.Start(psi)!;
        try
        {
            await dock.AcceptAsync();
            var first = await dock.NextAsync();
            // GetRawText compares the exact text, so property order and any extra fields matter.
            Assert.Equal("{\"event\":\"registerPlugin\",\"uuid\":\"u1\"}", first.GetRawText());

            await dock.CloseAsync();
            await plugin.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, plugin.ExitCode);
        }
        finally
        {
            // Kills the process if an assertion or timeout left it running.
            if (!plugin.HasExited) plugin.Kill();
        }
    }

    [Fact]
    public void Unknown_and_empty_device_ids_are_not_authorized()
    {
        // X1 is the device listed in the -info argument above, and it is still not authorized.
        Assert.False(HardwareAuth.IsAuthorizedDeviceId("X1"));
        Assert.False(HardwareAuth.IsAuthorizedDeviceId(""));
    }
}
