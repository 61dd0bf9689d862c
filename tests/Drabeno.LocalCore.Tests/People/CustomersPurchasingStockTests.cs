/*
 * Drives the local core's HTTP routes end to end for customers, purchase invoices, stock counts
 * and stock transfers, each test on its own host and signed-in client. PostAsync is the shared
 * sender: it fails the test with the URL, status and body when a call is not successful, and
 * attaches an Idempotency-Key only when one is given. ProductAsync and DefaultWarehouseAsync
 * supply the product and warehouse ids the other calls need. FrozenCountAsync also serves as a
 * stock probe: a fresh frozen count's expectedQuantity shows what a warehouse holds at that
 * moment, which is how the count and transfer tests read stock after their changes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.People;

public sealed class CustomersPurchasingStockTests
{
    /// <summary>
    /// Returns the parsed body only after a 2xx status, so a test that expects a refusal sends that
    /// request without this helper, as the second cancel below does.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient client, string url, object body, string? key = null)
    {
        using var post = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (key is not null) post.Headers.Add("Idempotency-Key", key);
        var response = await client.SendAsync(post);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The openingStock argument is what a later frozen count reports as expectedQuantity for this
    /// product in the default warehouse.
    /// </summary>
    private static async Task<string> ProductAsync(HttpClient client, long openingStock) =>
        (await PostAsync(client, "/backoffice/products", new
        {
            name = "Un 5 kg", unit = "adet", isWeighted = false, purchasePrice = 9000L, salePrice = 12000L,
            vatRateBp = 100, taxMode = "Inclusive", criticalStock = 0L, openingStock,
        })).GetProperty("productId").GetString()!;

    /// <summary>
    /// Takes the first entry of the warehouse list as the default warehouse; an empty list would
    /// make the indexer throw.
    /// </summary>
    private static async Task<string> DefaultWarehouseAsync(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouses")).GetProperty("items")[0].GetProperty("id").GetString()!;

    /// <summary>Opens and freezes a count of one product in the warehouse and returns its line.</summary>
    private static async Task<(string CountId, JsonElement Line)> FrozenCountAsync(HttpClient client, string warehouseId, string productId)
    {
        // The session covers only this one product, so the detail's first line is that product's
        // line; a fresh idempotency key on each call makes every call open a new session.
        var count = await PostAsync(client, "/backoffice/count-sessions",
            new { warehouseId, scopeKind = "PRODUCT_LIST", scopeRef = (string?)null, productIds = new[] { productId }, note = "" }, Ulid.NewUlid());
        var id = count.GetProperty("id").GetString()!;
        // Freezing comes before the detail is read, because the tests use the frozen line's
        // expectedQuantity.
        await PostAsync(client, $"/backoffice/count-sessions/{id}/freeze", new { });
        var detail = await client.GetFromJsonAsync<JsonElement>($"/backoffice/count-sessions/{id}");
        return (id, detail.GetProperty("lines")[0]);
    }

    [Fact]
    public async Task A_package_order_customer_is_found_by_phone_with_the_delivery_address()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        var product = await ProductAsync(client, 10_000L);
        // The customer is never created through a customer route: name, phone and address arrive
        // with the package order, and the lookups below must find what the order left.
        await PostAsync(client, "/retail-package-orders", new
        {
            shiftId = me.GetProperty("shiftId").GetString(), declaredMethod = "CASH", totalDiscount = 0L, note = "",
            customerName = "Ayşe Kaya", customerPhone = "0532 111 22 33", customerAddress = "Alsancak Mah. 5",
            lines = new[] { new { productId = product, quantity = 1000L, discountAmount = 0L } },
        });

        // The phone here has no spaces and no leading zero, unlike the number on the order, so the
        // lookup must match despite that formatting; the lowercase query in the next call must
        // still find the capitalized name.
        var found = await client.GetFromJsonAsync<JsonElement>("/customers/lookup?phone=5321112233");
        var list = await client.GetFromJsonAsync<JsonElement>("/customers?q=ayşe");

        Assert.True(found.GetProperty("found").GetBoolean());
        Assert.Equal("Ayşe Kaya", found.GetProperty("customerName").GetString());
        Assert.Equal("Alsancak Mah. 5", Assert.Single(found.GetProperty("addresses").EnumerateArray()).GetProperty("address").GetString());
        // Both routes must point at the same single customer, so the order created exactly one.
        Assert.Equal(found.GetProperty("customerId").GetString(), Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task A_purchase_invoice_is_booked_once_with_its_vat_and_cancelled_only_once()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await ProductAsync(client, 0L);
        var supplier = Ulid.NewUlid();
        // The supplier row goes straight into cari_hesap with tip 'tedarikci'; selecting from
        // tenants ties it to the tenant first setup made, one row per tenants row.
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            await conn.ExecuteAsync("""
                INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at)
                SELECT @supplier, id, 'T1', 'Değirmen AŞ', 'tedarikci', @now, @now FROM tenants
                """, new { supplier, now = DateTimeOffset.UtcNow });
        }
        // Worked total: miktar 10_000 in thousandths of a unit times birimMaliyetKurus 9000 gives
        // 90_000 for matrahKurus; kdvOraniBp 1000 taken over 10,000 adds 9_000 in kdvKurus;
        // together 99_000 in toplamKurus.
        var body = new
        {
            tedarikciCariId = supplier, tarih = "2026-12-01", odemeYontemi = "nakit", belgeNo = "A-1",
            lines = new[] { new { productId = product, miktar = 10_000L, birimMaliyetKurus = 9000L, kdvOraniBp = 1000 } },
        };
        var key = Ulid.NewUlid();

        var created = await PostAsync(client, "/backoffice/alis-faturasi", body, key);
        // The same body under the same key is answered as a duplicate rather than booked again,
        // which the single entry in the list confirms.
        var replay = await PostAsync(client, "/backoffice/alis-faturasi", body, key);
        var list = await client.GetFromJsonAsync<JsonElement>("/backoffice/alis-faturasi");
        // The cancel route is addressed by the idempotency key, so that key doubles as the
        // invoice's id.
        await PostAsync(client, $"/backoffice/alis-faturasi/{key}/iptal", new { });
        // Sent without the helper so that the 409 of a second cancel can be asserted instead of
        // failing the test.
        var again = await client.PostAsJsonAsync($"/backoffice/alis-faturasi/{key}/iptal", new { });

        Assert.Equal((90_000L, 9_000L, 99_000L), (created.GetProperty("matrahKurus").GetInt64(),
            created.GetProperty("kdvKurus").GetInt64(), created.GetProperty("toplamKurus").GetInt64()));
        Assert.True(replay.GetProperty("duplicate").GetBoolean());
        Assert.Equal(99_000L, Assert.Single(list.GetProperty("items").EnumerateArray()).GetProperty("toplamKurus").GetInt64());
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task An_applied_stock_count_sets_the_stock_to_the_counted_quantity()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await ProductAsync(client, 5_000L);
        var warehouse = await DefaultWarehouseAsync(client);

        // The line captured here keeps the expectedQuantity from before the count is applied.
        var (countId, line) = await FrozenCountAsync(client, warehouse, product);
        await PostAsync(client, $"/backoffice/count-sessions/{countId}/entries",
            new { entries = new[] { new { lineId = line.GetProperty("id").GetString(), countedQuantity = 3_000L } } });
        // Entries, approve and apply must come in this order; apply then reports its one line as
        // adjusted.
        await PostAsync(client, $"/backoffice/count-sessions/{countId}/approve", new { });
        var applied = await PostAsync(client, $"/backoffice/count-sessions/{countId}/apply", new { });
        // A second frozen count reads the stock after the apply: the opening 5_000 replaced by the
        // counted 3_000.
        var (_, next) = await FrozenCountAsync(client, warehouse, product);

        Assert.Equal(5_000L, line.GetProperty("expectedQuantity").GetInt64());
        Assert.Equal(("APPLIED", 1), (applied.GetProperty("status").GetString(), applied.GetProperty("adjustedLines").GetInt32()));
        Assert.Equal(3_000L, next.GetProperty("expectedQuantity").GetInt64());
    }

    [Fact]
    public async Task A_received_stock_transfer_moves_the_quantity_into_the_target_warehouse()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await ProductAsync(client, 5_000L);
        var from = await DefaultWarehouseAsync(client);
        // A second warehouse is created as the transfer target and starts with none of the
        // product.
        var to = (await PostAsync(client, "/backoffice/warehouses", new { code = "D2", name = "Arka depo" })).GetProperty("id").GetString()!;

        var transfer = await PostAsync(client, "/backoffice/stock-transfers", new
        {
            fromWarehouseId = from, toWarehouseId = to, toBranchId = (string?)null, note = "",
            lines = new[] { new { productId = product, variantId = "", quantity = 2_000L } },
        }, Ulid.NewUlid());
        var id = transfer.GetProperty("id").GetString();
        // The transfer is shipped before it is received; receive with lines null takes the whole
        // shipped quantity, as the 2_000 in the target shows.
        await PostAsync(client, $"/backoffice/stock-transfers/{id}/ship", new { });
        var received = await PostAsync(client, $"/backoffice/stock-transfers/{id}/receive", new { lines = (object?)null, note = "" });
        // Each frozen count reads one warehouse: target 0 + 2_000 = 2_000, source 5_000 − 2_000 =
        // 3_000.
        var (_, target) = await FrozenCountAsync(client, to, product);
        var (_, source) = await FrozenCountAsync(client, from, product);

        Assert.Equal("RECEIVED", received.GetProperty("status").GetString());
        Assert.Equal(2_000L, target.GetProperty("expectedQuantity").GetInt64());
        Assert.Equal(3_000L, source.GetProperty("expectedQuantity").GetInt64());
    }
}
