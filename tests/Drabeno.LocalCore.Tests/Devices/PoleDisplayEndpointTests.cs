/*
 * Tests the pole display routes against the mock driver. A preview request turns sale content into
 * padded text rows and reports the hex of the init and row bytes, and a raw send reports what
 * reached the display. Settings builds the display-settings body (20 columns, 2 rows, 9600 baud),
 * which the scale and serial tests also use.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.LocalCore.Tests.Devices;

public sealed class PoleDisplayEndpointTests
{
    internal static object Settings(string driverKey, string? portName) => new
    {
        enabled = true, driverKey, protocol = "EscPos", portName, baudRate = 9600, columns = 20, rows = 2,
        charset = "Ascii",
    };

    [Fact]
    public async Task Preview_formats_a_sale_and_gives_its_bytes()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage");

        var response = await client.PostAsJsonAsync("/pole-display/preview", new
        {
            settings = Settings("mock-pole-display", null),
            content = new { kind = "Sale", lastItemName = "Şeker", lastItemTotalMinor = 1250, grandTotalMinor = 3750 },
        });
        response.EnsureSuccessStatusCode();
        var preview = await response.Content.ReadFromJsonAsync<JsonElement>();

        // Each row is exactly 20 columns. The name drops its accent under the Ascii charset, and
        // 1250 shows as 12,50 right-aligned, so 5 letters, 10 spaces and 5 characters fill the
        // row. The grand total 3750 gets the TOPLAM label.
        Assert.Equal(new[] { "Seker          12,50", "TOPLAM         37,50" },
            preview.GetProperty("rows").EnumerateArray().Select(r => r.GetString()).ToArray());
        Assert.Equal("1B 40 1F 01 1F 43 00", preview.GetProperty("initHex").GetString());
        Assert.StartsWith("1F 24 01 01 53 65 6B 65 72", preview.GetProperty("rowsHex").GetString());
    }

    [Fact]
    public async Task Raw_bytes_are_sent_to_the_mock_display()
    {
        using var host = new DeviceHost();
        var client = await host.ClientAsync("product.manage");

        var response = await client.PostAsJsonAsync("/pole-display/send-raw", new
        {
            data = "\\x0CMERHABA",
            settings = Settings("mock-pole-display", null),
        });
        response.EnsureSuccessStatusCode();
        var sent = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(sent.GetProperty("success").GetBoolean());
        // The \x0C escape counts as one byte, so it and the seven letters after it make 8.
        Assert.Equal(8, sent.GetProperty("bytes").GetInt32());
        Assert.Equal("0C 4D 45 52 48 41 42 41", sent.GetProperty("hex").GetString());
    }
}
