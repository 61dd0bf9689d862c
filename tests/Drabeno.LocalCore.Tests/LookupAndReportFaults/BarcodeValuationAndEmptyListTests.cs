/*
 * Three unrelated HTTP checks on a freshly set-up till. A barcode lookup on the field-sales route
 * returns the product created with that barcode. The valuation routes fall back to the signed-in
 * user's warehouse when none is given. Several list routes answer 200 with empty lists. Products
 * are created through StockLotReportTests.SendAsync, which returns the parsed JSON response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.LocalCore.Tests.StockLots;

namespace Drabeno.LocalCore.Tests.LookupAndReportFaults;

/// <summary>A field device's barcode lookup, the valuation of the caller's warehouse and lists read on a fresh till.</summary>
public sealed class BarcodeValuationAndEmptyListTests
{
    [Fact]
    public async Task A_field_device_resolves_a_barcode_the_catalog_finds()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = (await StockLotReportTests.SendAsync(client, HttpMethod.Post, "/backoffice/products", new
        {
            name = "Çay 1 kg", unit = "adet", isWeighted = false, purchasePrice = 5000L, salePrice = 15_000L, vatRateBp = 1000,
            taxMode = "Inclusive", criticalStock = 0L, openingStock = 10_000L, barcodes = new[] { "8690001112226" },
        })).GetProperty("productId").GetString();

        using var request = new HttpRequestMessage(HttpMethod.Get, "/field-sales/products/resolve-barcode?barcode=8690001112226");
        // The field-sales route is called with a device id header, as a field device would send
        // it.
        request.Headers.Add("X-Field-Device-Id", "saha-tel-1");
        var resolved = await client.SendAsync(request);

        Assert.True(resolved.StatusCode == HttpStatusCode.OK, await resolved.Content.ReadAsStringAsync());
        // The resolved product's id must match the id returned when the product was created.
        Assert.Equal(product, (await resolved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task Valuation_without_a_warehouse_id_reads_and_recalculates_the_callers_warehouse()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The warehouse id expected below is the one /auth/me reports for the signed-in user.
        var warehouse = (await client.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("warehouseId").GetString();

        // Neither the read nor the recalculation names a warehouse, and both must answer with the
        // caller's warehouse.
        foreach (var response in new[] { await client.GetAsync("/backoffice/valuation"), await client.PostAsync("/backoffice/valuation/recalculate", null) })
        {
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            Assert.Equal(warehouse, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("warehouseId").GetString());
        }
    }

    [Fact]
    public async Task On_a_fresh_till_the_report_history_outstanding_couriers_and_handheld_devices_are_empty_lists()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var history = await client.GetAsync("/api/reports/unified/history");
        var couriers = await client.GetAsync("/courier-reports/outstanding");
        var handhelds = await client.GetAsync("/handheld/devices");

        foreach (var response in new[] { history, couriers, handhelds })
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{response.RequestMessage!.RequestUri}: {await response.Content.ReadAsStringAsync()}");
        Assert.Empty((await history.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("snapshots").EnumerateArray());
        Assert.Empty((await couriers.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items").EnumerateArray());
        // The handheld device list is a bare JSON array, while the other two wrap their lists in a
        // property.
        Assert.Empty((await handhelds.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
    }
}
