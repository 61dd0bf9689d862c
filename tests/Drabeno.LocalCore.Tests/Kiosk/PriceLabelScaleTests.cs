/*
 * Drives the scale-device routes end to end over HTTP. It reads a branch id straight from the
 * database, registers a scale in that branch, creates a weighted product and assigns the product
 * to the scale under a PLU. It then checks the product's assignment list and the scale list. The
 * assignment call must queue exactly one sync job, and the scale list's pendingJobs and
 * assignedProducts counters must both read 1 afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Kiosk;

public sealed class PriceLabelScaleTests
{
    [Fact]
    public async Task A_registered_scale_takes_a_product_assignment_and_queues_its_plu_for_sync()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        string branchId;
        // The device body needs a branch id, so the first branch row is read directly. The ??
        // keeps the local a non-null string if the query returns null.
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            branchId = await conn.ExecuteScalarAsync<string>("SELECT id FROM branches LIMIT 1") ?? "";
        }
        // Auto-sync is off for this device, and the pendingJobs count read at the end expects the
        // queued job still to be pending.
        var created = await client.PostAsJsonAsync("/scale-devices", new
        {
            name = "Şarküteri terazisi", branchId, deviceCode = "01", scaleGroup = "A", ipAddress = "127.0.0.1",
            port = 5001, enabled = true, autoSyncEnabled = false, agentBaseUrl = "http://127.0.0.1:5080",
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var scaleId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        var product = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Beyaz peynir", unit = "kg", isWeighted = true, purchasePrice = 500L, salePrice = 25000L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
        });
        var productId = (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        // One assignment for one scale in the request gives queued = 1 in the response.
        var set = await client.PutAsJsonAsync($"/scale-devices/products/{productId}/assignments", new
        {
            scaleEnabled = true, tareGrams = 0, assignments = new[] { new { scaleId, plu = "42", enabled = true } },
        });
        Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());
        Assert.Equal(1, (await set.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("queued").GetInt32());

        var assigned = await client.GetFromJsonAsync<JsonElement>($"/scale-devices/products/{productId}/assignments");
        var item = Assert.Single(assigned.GetProperty("items").EnumerateArray());
        Assert.Equal("Şarküteri terazisi", item.GetProperty("scaleName").GetString());
        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/scale-devices")).GetProperty("items").EnumerateArray());
        Assert.Equal(1, listed.GetProperty("pendingJobs").GetInt64());
        Assert.Equal(1, listed.GetProperty("assignedProducts").GetInt64());
    }
}
