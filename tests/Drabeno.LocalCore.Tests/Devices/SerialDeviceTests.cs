/*
 * Runs the program's background serial reader and writer against stub devices that each open a
 * port of their own. Each test saves settings pointing at the stub's PortName, then uses PollAsync
 * to wait until the asynchronous loop has updated the status route. The stub is declared before
 * the host, so the host is disposed first.
 */
extern alias serial;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using serial::Drabeno.Stubs.SerialDevices;

namespace Drabeno.LocalCore.Tests.Devices;

/// <summary>The program's background loops against the serial stand-ins (stubs/SerialDevices).</summary>
public sealed class SerialDeviceTests
{
    [Fact]
    public async Task A_continuous_cas_weight_arrives_through_the_background_reader()
    {
        using var scale = new CasErJrDevice { WeightKg = 1.234m };
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage", "sale.create");

        (await client.PutAsJsonAsync("/scale/settings", new
        {
            driverKey = "cas-erjr", protocol = "CasContinuous", portName = scale.PortName, baudRate = 9600,
            dataBits = 8, stopBits = 1, readTimeoutMs = 1000, pollIntervalMs = 200, allowManualWeighEntry = false,
        })).EnsureSuccessStatusCode();
        // The weight appears in the status only once the reader has parsed a frame. The wait is
        // therefore for weightKg to be present, not just for any successful answer.
        var status = await PollAsync(client, "/scale/status", s => s.TryGetProperty("weightKg", out _));

        Assert.Equal(1.234m, status.GetProperty("weightKg").GetDecimal());
        Assert.True(status.GetProperty("stable").GetBoolean());
        Assert.Equal("cas-erjr", status.GetProperty("driver").GetString());
    }

    [Fact]
    public async Task Shown_content_reaches_a_serial_display_through_the_writer()
    {
        using var display = new PoleDisplayDevice();
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage", "sale.create");
        (await client.PutAsJsonAsync("/pole-display/settings", PoleDisplayEndpointTests.Settings("generic-serial", display.PortName)))
            .EnsureSuccessStatusCode();

        var shown = await client.PostAsJsonAsync("/pole-display/show", new { kind = "Message", line1 = "MERHABA", line2 = "KASA 3" });
        var status = await PollAsync(client, "/pole-display/status",
            s => s.GetProperty("lastRows").ValueKind == JsonValueKind.Array && s.GetProperty("lastRows")[0].GetString()!.Contains("MERHABA"));

        // The show route answers 202 Accepted rather than waiting for the write, which is why
        // lastRows is polled before the bytes received by the display are checked.
        Assert.Equal(HttpStatusCode.Accepted, shown.StatusCode);
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Contains("MERHABA", Encoding.ASCII.GetString(display.Received));
        Assert.Contains("KASA 3", Encoding.ASCII.GetString(display.Received));
    }

    private static async Task<JsonElement> PollAsync(HttpClient client, string path, Func<JsonElement, bool> done)
    {
        JsonElement last = default;
        // There are at most 50 tries 100 ms apart, about five seconds. A non-success answer counts
        // as not done, and on timeout the failure message carries the last body read.
        for (var i = 0; i < 50; i++)
        {
            var response = await client.GetAsync(path);
            last = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (response.IsSuccessStatusCode && done(last)) return last;
            await Task.Delay(100);
        }

        Assert.Fail($"{path} never got there: {last}");
        return last;
    }
}
