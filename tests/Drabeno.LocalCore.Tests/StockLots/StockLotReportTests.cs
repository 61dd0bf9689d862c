/*
 * Moves stock through lot receipts, sales, waste write-offs and warehouse operations, then checks
 * the lot, valuation and warehouse report endpoints against numbers worked out by hand. Quantities
 * are in thousandths of a unit, so 1_000 is one unit, and prices are in hundredths, so 9000 is
 * 90,00. SendAsync, ProductAsync and SellAsync are also used by other test classes. SendAsync
 * sends a request and asserts success, ProductAsync creates a product and returns its id, and
 * SellAsync sells through the signed-in user's shift.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.StockLots;

public sealed class StockLotReportTests
{
    /// <summary>
    /// Works with any HTTP method and an optional Idempotency-Key; a non-success status fails the
    /// test with the URL, status and body in the message.
    /// </summary>
    internal static async Task<JsonElement> SendAsync(HttpClient client, HttpMethod method, string url, object body, string? key = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) };
        if (key is not null) request.Headers.Add("Idempotency-Key", key);
        var response = await client.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Weighted products get the unit kg and others adet. Every product sells at 12000 with
    /// vatRateBp 100 in Inclusive tax mode, and openingStock is given in thousandths.
    /// </summary>
    internal static async Task<string> ProductAsync(HttpClient client, string name, long openingStock, long purchasePrice = 9000L,
        bool isWeighted = false) =>
        (await SendAsync(client, HttpMethod.Post, "/backoffice/products", new
        {
            name, unit = isWeighted ? "kg" : "adet", isWeighted, purchasePrice, salePrice = 12000L,
            vatRateBp = 100, taxMode = "Inclusive", criticalStock = 0L, openingStock,
        })).GetProperty("productId").GetString()!;

    /// <summary>
    /// The first warehouse listed is the one every test in this class stocks and reports on.
    /// </summary>
    private static async Task<string> WarehouseAsync(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouses")).GetProperty("items")[0].GetProperty("id").GetString()!;

    private static async Task SellAsync(HttpClient client, string productId, long quantity)
    {
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        // The cash payment is 12 * quantity: at a sale price of 12000 per unit, 2_000 thousandths
        // come to 24_000, the price of two units, so the payment equals the line price.
        await SendAsync(client, HttpMethod.Post, "/sales", new CreateSaleRequest(me.GetProperty("shiftId").GetString()!, null, 0, null,
            [new CreateSaleLineRequest(productId, quantity, null, 0, null)], [new CreateSalePaymentRequest("CASH", 12 * quantity, 0, "")]),
            Ulid.NewUlid());
    }

    [Fact]
    public async Task A_lot_received_with_its_expiry_keeps_its_balance_apart_from_unassigned_stock_and_is_traced_after_a_sale()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The 3_000 of opening stock exists before lot tracking is switched on, so it belongs to
        // no lot.
        var product = await ProductAsync(client, "Süt 1 L", 3_000L);
        var warehouse = await WarehouseAsync(client);
        await SendAsync(client, HttpMethod.Put, $"/backoffice/lots/product-settings/{product}",
            new { trackLot = true, trackExpiry = true, trackSerial = false, defaultShelfLifeDays = 30 });

        // With trackExpiry on, a receipt without expiryDate is refused with 400 even though
        // defaultShelfLifeDays is set.
        var missingExpiry = await client.PostAsJsonAsync("/backoffice/lots/receive", new { warehouseId = warehouse, productId = product, variantId = "", lotNo = "L-1", quantity = 1_000L });
        await SendAsync(client, HttpMethod.Post, "/backoffice/lots/receive", new
        {
            warehouseId = warehouse, productId = product, variantId = "", lotNo = "L-1", serialNo = (string?)null,
            expiryDate = "2027-01-10", supplierId = (string?)null, quantity = 10_000L, note = (string?)null,
        }, Ulid.NewUlid());
        // The sale names no lot, so the test expects it to come out of unassigned stock rather
        // than L-1.
        await SellAsync(client, product, 2_000L);
        await SendAsync(client, HttpMethod.Post, "/backoffice/lots/consume",
            new { warehouseId = warehouse, productId = product, variantId = "", lotNo = "L-1", quantity = 1_000L, movementType = "WASTE" }, Ulid.NewUlid());

        var lots = await client.GetFromJsonAsync<JsonElement>($"/backoffice/lots?warehouseId={warehouse}");
        var expiring = await client.GetFromJsonAsync<JsonElement>($"/backoffice/lots/expiring?days=3650&warehouseId={warehouse}");
        var trace = await client.GetFromJsonAsync<JsonElement>("/backoffice/lots/trace?lotNo=L-1");

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, missingExpiry.StatusCode);
        var lot = Assert.Single(lots.GetProperty("lots").EnumerateArray());
        // expiryDate is cut to its first 10 characters so that only the date part is compared; L-1
        // holds 10_000 received minus 1_000 wasted, which is 9_000.
        Assert.Equal(("L-1", "2027-01-10", 9_000L), (lot.GetProperty("lotNo").GetString(), lot.GetProperty("expiryDate").GetString()![..10], lot.GetProperty("quantity").GetInt64()));
        // 3 opening − 2 sold (neither on a lot) leave 1 unit outside every lot.
        Assert.Equal(1_000L, Assert.Single(lots.GetProperty("unassigned").EnumerateArray()).GetProperty("unassignedQuantity").GetInt64());
        // Exactly one lot, L-1, must fall inside the 3650-day expiring window.
        Assert.Single(expiring.GetProperty("lots").EnumerateArray());
        // The trace holds only L-1 movements: the receipt as PURCHASE +10_000 and the write-off as
        // WASTE −1_000. The sale names no lot, so it does not appear.
        Assert.Equal([("PURCHASE", 10_000L), ("WASTE", -1_000L)], trace.GetProperty("movements").EnumerateArray()
            .Select(m => (m.GetProperty("movementType").GetString(), m.GetProperty("quantity").GetInt64())).ToArray());
    }

    [Fact]
    public async Task A_lot_received_in_part_of_a_unit_costs_that_part_of_the_unit_cost()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await ProductAsync(client, "Peynir", 0L);
        var warehouse = await WarehouseAsync(client);
        // With lot tracking on and expiry tracking off, the receipt below goes through with
        // neither an expiryDate nor a default shelf life.
        await SendAsync(client, HttpMethod.Put, $"/backoffice/lots/product-settings/{product}",
            new { trackLot = true, trackExpiry = false, trackSerial = false, defaultShelfLifeDays = (int?)null });

        await SendAsync(client, HttpMethod.Post, "/backoffice/lots/receive",
            new { warehouseId = warehouse, productId = product, variantId = "", lotNo = "L-1", quantity = 1_500L }, Ulid.NewUlid());

        // 1.5 units at 90,00 cost 135,00.
        using var conn = host.OpenDb();
        // The cost is read from the movement the lot receipt wrote, found by its lot_no: 9000 ×
        // 1_500 / 1_000 = 13_500.
        Assert.Equal(13_500L, conn.ExecuteScalar<long>("SELECT total_cost FROM stock_movements WHERE lot_no='L-1'"));
    }

    [Fact]
    public async Task Warehouse_reports_value_turn_over_age_and_reconcile_the_stock_made_through_the_routes()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var warehouse = await WarehouseAsync(client);
        // sold starts empty and is stocked only by the two invoices; idle starts with 4_000 at
        // purchase price 5000 and is never sold.
        var sold = await ProductAsync(client, "Un 5 kg", 0L);
        var idle = await ProductAsync(client, "Pirinç 1 kg", 4_000L, purchasePrice: 5000L);
        var supplier = Ulid.NewUlid();
        // The supplier account is written with SQL, one row per tenant row, which after a single
        // activation is one account.
        using (var conn = host.OpenDb())
            conn.Execute("""
                INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at)
                SELECT @supplier, id, 'T1', 'Değirmen AŞ', 'tedarikci', @now, @now FROM tenants
                """, new { supplier, now = DateTimeOffset.UtcNow });
        // 10 bought at 90,00 and 10 more at 120,00: the recalculated average is 105,00.
        foreach (var (cost, no) in new[] { (9000L, "A-1"), (12000L, "A-2") })
            await SendAsync(client, HttpMethod.Post, "/backoffice/alis-faturasi", new
            {
                tedarikciCariId = supplier, tarih = "2026-12-01", odemeYontemi = "nakit", belgeNo = no,
                lines = new[] { new { productId = sold, miktar = 10_000L, birimMaliyetKurus = cost, kdvOraniBp = 1000 } },
            }, Ulid.NewUlid());
        // Selling 5_000 of the 20_000 bought leaves 15_000.
        await SellAsync(client, sold, 5_000L);
        var recalculated = await SendAsync(client, HttpMethod.Post, $"/backoffice/valuation/recalculate?warehouseId={warehouse}", new { });

        var other = (await SendAsync(client, HttpMethod.Post, "/backoffice/warehouses", new { code = "D2", name = "Arka depo" })).GetProperty("id").GetString();
        var transfer = (await SendAsync(client, HttpMethod.Post, "/backoffice/stock-transfers", new
        {
            fromWarehouseId = warehouse, toWarehouseId = other, toBranchId = (string?)null, note = "",
            lines = new[] { new { productId = idle, variantId = "", quantity = 1_000L } },
        }, Ulid.NewUlid())).GetProperty("id").GetString();
        // The transfer is shipped but never received, so its 1_000 stays in transit and appears in
        // the reconciliation as shipped 1_000 and received 0.
        await SendAsync(client, HttpMethod.Post, $"/backoffice/stock-transfers/{transfer}/ship", new { });
        // The count session covers only idle, which holds 4_000 minus the 1_000 shipped, or 3_000,
        // when it is frozen.
        var count = (await SendAsync(client, HttpMethod.Post, "/backoffice/count-sessions",
            new { warehouseId = warehouse, scopeKind = "PRODUCT_LIST", scopeRef = (string?)null, productIds = new[] { idle }, note = "" }, Ulid.NewUlid())).GetProperty("id").GetString();
        // The session is driven through freeze, entries, approve and apply in that order; the line
        // id to count against is read from the session's detail after freezing.
        await SendAsync(client, HttpMethod.Post, $"/backoffice/count-sessions/{count}/freeze", new { });
        var line = (await client.GetFromJsonAsync<JsonElement>($"/backoffice/count-sessions/{count}")).GetProperty("lines")[0].GetProperty("id").GetString();
        // Counting 2_500 against the expected 3_000 gives the −500 variance asserted below, and
        // applying the count brings idle down to 2_500.
        await SendAsync(client, HttpMethod.Post, $"/backoffice/count-sessions/{count}/entries", new { entries = new[] { new { lineId = line, countedQuantity = 2_500L } } });
        await SendAsync(client, HttpMethod.Post, $"/backoffice/count-sessions/{count}/approve", new { });
        await SendAsync(client, HttpMethod.Post, $"/backoffice/count-sessions/{count}/apply", new { });

        var valuation = await client.GetFromJsonAsync<JsonElement>($"/backoffice/valuation?warehouseId={warehouse}");
        var turnover = await client.GetFromJsonAsync<JsonElement>($"/backoffice/warehouse-reports/turnover?warehouseId={warehouse}");
        var aging = await client.GetFromJsonAsync<JsonElement>($"/backoffice/warehouse-reports/aging?warehouseId={warehouse}");
        var dead = await client.GetFromJsonAsync<JsonElement>($"/backoffice/warehouse-reports/dead-stock?warehouseId={warehouse}");
        var variance = await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouse-reports/count-variance");
        var transfers = await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouse-reports/transfer-reconciliation");

        // Row returns the single row for a product; Single throws when a report lists that product
        // zero times or more than once.
        JsonElement Row(JsonElement report, string productId) =>
            report.GetProperty("data").EnumerateArray().Single(r => r.GetProperty("productId").GetString() == productId);
        Assert.True(recalculated.GetProperty("recalculated").GetInt32() >= 2);
        // The average cost is (9000 + 12000) / 2 = 10_500, and 15_000 left at that cost is 10_500
        // × 15_000 / 1_000 = 157_500, computed from purchase costs rather than a fallback cost.
        Assert.Equal((10_500L, 157_500L, false), (Row(valuation, sold).GetProperty("unitCost").GetInt64(),
            Row(valuation, sold).GetProperty("value").GetInt64(), Row(valuation, sold).GetProperty("usesFallbackCost").GetBoolean()));
        Assert.Equal((5_000L, 15_000L), (Row(turnover, sold).GetProperty("soldQuantity").GetInt64(), Row(turnover, sold).GetProperty("currentQuantity").GetInt64()));
        // sold was bought and sold within this test, so its stock falls in the youngest age
        // bucket.
        Assert.Equal("0-30", Row(aging, sold).GetProperty("bucket").GetString());
        // idle, never sold, is listed as dead stock with its counted 2_500, while sold, which has
        // moved, is not listed.
        Assert.Equal(2_500L, Assert.Single(dead.GetProperty("data").EnumerateArray(), r => r.GetProperty("productId").GetString() == idle).GetProperty("quantity").GetInt64());
        Assert.DoesNotContain(dead.GetProperty("data").EnumerateArray(), r => r.GetProperty("productId").GetString() == sold);
        Assert.Equal(-500L, Assert.Single(variance.GetProperty("data").EnumerateArray()).GetProperty("varianceQuantity").GetInt64());
        var inTransit = Assert.Single(transfers.GetProperty("inTransit").EnumerateArray());
        Assert.Equal((1_000L, 0L), (inTransit.GetProperty("shippedQuantity").GetInt64(), inTransit.GetProperty("receivedQuantity").GetInt64()));
    }
}
