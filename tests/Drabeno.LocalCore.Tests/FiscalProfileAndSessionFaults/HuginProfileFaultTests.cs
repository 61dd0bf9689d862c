/*
 * Builds a profile for a hugin-s1-pclink device served by HuginDeviceServer on a free port. It
 * pairs the profile through its route and then makes a card sale. PosTests.ReadyAsync supplies the
 * signed-in client, open shift and product that the sale uses.
 */
extern alias hugin;

using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Mapped;
using hugin::HuginS1Device;

namespace Drabeno.LocalCore.Tests.FiscalProfileAndSessionFaults;

/// <summary>A Hugin S1 profile through LocalCore's routes, against stubs/HuginS1Device, which does not know the till yet.</summary>
public sealed class HuginProfileFaultTests
{
    [Fact]
    public async Task A_profile_on_a_device_that_does_not_know_the_till_pairs_through_its_route_and_a_card_sale_completes()
    {
        // Port 0 picks a free port. The serial given here matches the serialNumber in the profile
        // below.
        await using var device = await HuginDeviceServer.StartAsync(0, "HGN00000033");
        using var host = new LocalCoreHost();
        var (client, shiftId, productId) = await PosTests.ReadyAsync(host);
        var created = await (await client.PostAsJsonAsync("/fiscal-devices", new { name = "Hugin kasa", provider = "hugin-s1-pclink", connectionType = "WiredLan", host = "127.0.0.1", port = device.Port, serialNumber = "HGN00000033", softwareId = "1234567890", hardwareId = "KASA1-HW", enabled = true, isDefault = true, timeoutSeconds = 10 })).Content.ReadFromJsonAsync<JsonElement>();

        // Pairing runs through the route on a device that has not seen this till yet. The sale
        // afterward must end with fiscalStatus FiscalCompleted.
        var paired = await (await client.PostAsync($"/fiscal-devices/{created.GetProperty("id").GetString()}/pair", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The card payment of 1250 uses the request type from Drabeno.LocalCore.Sales and is sent
        // through PosTests.SellAsync.
        var sale = await (await PosTests.SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CARD", 1250, 0, ""))).Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(paired.GetProperty("ok").GetBoolean(), paired.ToString());
        Assert.Equal("FiscalCompleted", sale.GetProperty("fiscalStatus").GetString());
    }
}
