/*
 * Checks the scale routes over HTTP. Settings written with PUT come back from GET and are kept as
 * a JSON file in the host's data folder. The status route reads a weight through the default mock
 * driver, both device areas list the machine's serial ports, and a port held by the pole display
 * is refused for the scale. Each test starts its own DeviceHost and signs in with the permission
 * its route needs.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.LocalCore.Tests.Devices;

public sealed class ScaleEndpointTests
{
    [Fact]
    public async Task Scale_settings_saved_are_read_back()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage");

        var saved = await client.PutAsJsonAsync("/scale/settings", new
        {
            driverKey = "seles-wtp", protocol = "SelesEnqAckDc1", portName = "/dev/ttyUSB7", baudRate = 19200,
            parity = "Even", dataBits = 7, stopBits = 1, readTimeoutMs = 1500, pollIntervalMs = 300,
            allowManualWeighEntry = true,
        });
        saved.EnsureSuccessStatusCode();
        var settings = (await client.GetFromJsonAsync<JsonElement>("/scale/settings")).GetProperty("settings");

        Assert.Equal("seles-wtp", settings.GetProperty("driverKey").GetString());
        Assert.Equal("SelesEnqAckDc1", settings.GetProperty("protocol").GetString());
        Assert.Equal("/dev/ttyUSB7", settings.GetProperty("portName").GetString());
        Assert.Equal(19200, settings.GetProperty("baudRate").GetInt32());
        Assert.Equal("Even", settings.GetProperty("parity").GetString());
        Assert.Equal(7, settings.GetProperty("dataBits").GetInt32());
        // The settings are written as scale.settings.json in the host's data folder, so they live
        // on disk and not only in the running program.
        Assert.True(File.Exists(Path.Combine(host.DataDir, "scale.settings.json")));
    }

    [Fact]
    public async Task The_mock_scale_weight_is_read_through_scale_status()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("sale.create");

        // No settings are saved in this test, so the status comes from the mock-scale driver,
        // which reports a stable weight between 0.1 and 2.0 kg.
        var status = await client.GetFromJsonAsync<JsonElement>("/scale/status");

        Assert.True(status.GetProperty("available").GetBoolean());
        Assert.Equal("mock-scale", status.GetProperty("driver").GetString());
        Assert.True(status.GetProperty("stable").GetBoolean());
        Assert.InRange(status.GetProperty("weightKg").GetDecimal(), 0.1m, 2.0m);
    }

    [Fact]
    public async Task The_serial_port_list_is_the_machines()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage");

        var scalePorts = await client.GetFromJsonAsync<JsonElement>("/scale/ports");
        var polePorts = await client.GetFromJsonAsync<JsonElement>("/pole-display/ports");

        // The expected list is the machine's own port names with duplicates dropped and sorted
        // ordinally, the form both routes must return. On a machine with no ports, both lists are
        // empty.
        var expected = SerialPort.GetPortNames().Distinct().Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(expected, scalePorts.GetProperty("ports").EnumerateArray().Select(p => p.GetString()).ToArray());
        Assert.Equal(expected, polePorts.GetProperty("ports").EnumerateArray().Select(p => p.GetString()).ToArray());
    }

    [Fact]
    public async Task A_port_the_pole_display_uses_is_reserved_and_refused_for_the_scale()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage");
        (await client.PutAsJsonAsync("/pole-display/settings", PoleDisplayEndpointTests.Settings("generic-serial", "/dev/ttyS5")))
            .EnsureSuccessStatusCode();

        // The options are read after the display took its port, so the scale settings list that
        // port as reserved.
        var options = (await client.GetFromJsonAsync<JsonElement>("/scale/settings")).GetProperty("options");
        // This port differs from the reserved one only in letter case, yet the answer is still
        // E_PORT_IN_USE, so the check ignores case.
        var refused = await client.PutAsJsonAsync("/scale/settings", new
        {
            driverKey = "cas-erjr", protocol = "CasPolled", portName = "/dev/ttys5", baudRate = 9600,
            dataBits = 8, stopBits = 1, readTimeoutMs = 1000, pollIntervalMs = 200, allowManualWeighEntry = false,
        });

        var reserved = Assert.Single(options.GetProperty("reservedPorts").EnumerateArray());
        Assert.Equal("/dev/ttyS5", reserved.GetProperty("portName").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("E_PORT_IN_USE", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }
}
