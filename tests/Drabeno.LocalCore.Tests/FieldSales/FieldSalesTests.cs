/*
 * Exercises the field-sales routes the way a device would use them. SendAsync tags every request
 * with one device id and fails the test on any non-success answer. SetUpAsync switches the feature
 * on and creates one customer and two products, and Order builds the body that the orders and sync
 * routes take. The tests follow an order from a price list to a credit sale, record visits,
 * collections, returns and an offline sync, check device revocation, and check that an invalid
 * draft edit leaves the stored order unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.FieldSales;

public sealed class FieldSalesTests
{
    private const string Device = "saha-tel-1";

    private static async Task<JsonElement> SendAsync(HttpClient client, HttpMethod method, string url, object? body = null)
    {
        // A null body sends no content at all, as the revoke and workflow step calls do.
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Field-Device-Id", Device);
        var response = await client.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        var text = await response.Content.ReadAsStringAsync();
        // An empty answer becomes a default JsonElement. Otherwise the root is cloned, so it stays
        // readable without the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Every product costs 5000 to buy, carries 10% VAT included (1000 basis points), starts with
    /// 10,000 in stock and has one barcode, so it can be read back by barcode.
    /// </summary>
    private static async Task<string> ProductAsync(HttpClient client, string name, string barcode, long salePrice) =>
        (await SendAsync(client, HttpMethod.Post, "/backoffice/products", new
        {
            name, unit = "adet", isWeighted = false, purchasePrice = 5000L, salePrice, vatRateBp = 1000, taxMode = "Inclusive",
            criticalStock = 0L, openingStock = 10_000L, barcodes = new[] { barcode },
        })).GetProperty("productId").GetString()!;

    /// <summary>Field sales switched on for the branch, one Cari customer and two products with stock.</summary>
    private static async Task<(HttpClient Client, string Customer, string Tea, string Sugar)> SetUpAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host);
        // These settings allow offline orders and discounts up to 10%, turn the credit limit check
        // off, make low stock only warn, and require store approval.
        await SendAsync(client, HttpMethod.Put, "/field-sales/settings", new
        {
            enabled = true, defaultWarehouseId = (string?)null, allowOfflineOrders = true, offlineCacheDays = 7L, allowDiscount = true,
            maxDiscountPercent = 10L, customerVisibility = "branch-all", creditLimitPolicy = "OFF", stockPolicy = "WARN", requireStoreApproval = true,
        });
        var customer = Ulid.NewUlid();
        // The customer is inserted straight into cari_hesap with a fresh ULID as its id, one row
        // for each row of tenants.
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            await conn.ExecuteAsync("""
                INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at)
                SELECT @customer, id, 'M1', 'Köşe Bakkal', 'musteri', @now, @now FROM tenants
                """, new { customer, now = DateTimeOffset.UtcNow });
        }
        // Tea is listed at 15,000 and sugar at 6,000, and the price-list test overrides both for
        // the customer.
        return (client, customer, await ProductAsync(client, "Çay 1 kg", "8690001112226", 15_000L),
            await ProductAsync(client, "Şeker 1 kg", "8690001112233", 6_000L));
    }

    /// <summary>
    /// Builds an order that is submitted at once from the online source, with no discount and no
    /// price override on any line. Line quantities are in thousandths, so 2_000 means two units.
    /// </summary>
    private static object Order(string id, string customer, params (string Product, long Quantity)[] lines) => new
    {
        orderId = id, customerId = customer, requestedDeliveryDate = (string?)null, orderDiscount = 0L, customerNote = (string?)null,
        internalNote = (string?)null, fieldDeviceId = Device, source = "online", submitImmediately = true,
        lines = lines.Select(l => new
        {
            productId = l.Product, variantId = (string?)null, barcode = (string?)null, quantity = l.Quantity, unitPriceOverride = (long?)null,
            manualDiscount = 0L, stockSnapshot = (long?)null, stockSnapshotAt = (string?)null, note = (string?)null,
        }).ToArray(),
    };

    [Fact]
    public async Task Settings_switched_on_show_in_the_bootstrap_and_a_revoked_device_is_refused()
    {
        using var host = new LocalCoreHost();
        var (client, _, _, _) = await SetUpAsync(host);

        var boot = await SendAsync(client, HttpMethod.Get, "/field-sales/bootstrap");
        var devices = await SendAsync(client, HttpMethod.Get, "/field-sales/devices");
        await SendAsync(client, HttpMethod.Post, $"/field-sales/devices/{Device}/revoke");
        // This request is built by hand because SendAsync would fail the test on the expected 403.
        using var again = new HttpRequestMessage(HttpMethod.Get, "/field-sales/bootstrap");
        again.Headers.Add("X-Field-Device-Id", Device);
        var refused = await client.SendAsync(again);

        Assert.Contains("\"enabled\":true", boot.GetRawText());
        // The device is listed without any separate registration call, after requests that carried
        // its header.
        Assert.Contains(Device, devices.GetRawText());
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task An_order_taken_on_the_device_is_priced_by_the_customers_list_and_becomes_a_credit_sale_with_its_stock_and_cari_movement()
    {
        using var host = new LocalCoreHost();
        var (client, customer, tea, sugar) = await SetUpAsync(host);
        // The price list sets tea to 12,000 and sugar to 5,000 and is tied to the customer, so
        // these prices replace the products' own 15,000 and 6,000.
        var list = (await SendAsync(client, HttpMethod.Post, "/field-sales/price-lists", new { name = "Bayi", isActive = true })).GetProperty("id").GetString();
        await SendAsync(client, HttpMethod.Put, $"/field-sales/price-lists/{list}/items",
            new { items = new[] { new { productId = tea, priceKurus = 12_000L }, new { productId = sugar, priceKurus = 5_000L } } });
        await SendAsync(client, HttpMethod.Put, $"/field-sales/price-lists/{list}/customers", new { ids = new[] { customer } });

        var orderId = Ulid.NewUlid();
        var created = await SendAsync(client, HttpMethod.Post, "/field-sales/orders", Order(orderId, customer, (tea, 2_000L), (sugar, 1_000L)));
        // The order moves through accept, prepare and ready, in that order, before finalize turns
        // it into a sale on credit.
        foreach (var step in new[] { "accept", "prepare", "ready" })
            await SendAsync(client, HttpMethod.Post, $"/field-sales/orders/{orderId}/{step}");
        var sale = await SendAsync(client, HttpMethod.Post, $"/field-sales/orders/{orderId}/finalize", new { method = "CREDIT" });
        var teaNow = await client.GetFromJsonAsync<JsonElement>("/products/by-barcode/8690001112226");
        long cari;
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            cari = await conn.ExecuteScalarAsync<long>("SELECT COALESCE(SUM(tutar_kurus), 0) FROM cari_hareket WHERE cari_id=@customer", new { customer });
        }

        var order = created.GetProperty("order");
        Assert.Equal(new[] { 12_000L, 5_000L }, order.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("appliedPrice").GetInt64()));
        // Two units of tea at 12,000 and one of sugar at 5,000 make 24,000 + 5,000 = 29,000.
        Assert.Equal(29_000L, order.GetProperty("grandTotal").GetInt64());
        Assert.Contains("saleId", sale.GetRawText());
        // The opening 10,000 of tea less the 2,000 sold leaves 8,000.
        Assert.Equal(8_000L, teaNow.GetProperty("stock_quantity").GetInt64());
        // The customer's cari movements add up to the whole order total, since the sale was
        // finalized on credit.
        Assert.Equal(29_000L, cari);
    }

    [Fact]
    public async Task A_route_visit_a_collection_a_return_request_and_an_offline_order_sync_are_recorded_for_the_customer()
    {
        using var host = new LocalCoreHost();
        var (client, customer, tea, _) = await SetUpAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        // The route is dated with today's UTC date, and the same date is passed to routes/today so
        // the lookup finds it.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        await SendAsync(client, HttpMethod.Post, "/field-sales/routes",
            new { salespersonUserId = me.GetProperty("userId").GetString(), routeDate = today, name = "Merkez turu", customerIds = new[] { customer } });
        var route = await SendAsync(client, HttpMethod.Get, $"/field-sales/routes/today?date={today}");
        await SendAsync(client, HttpMethod.Post, "/field-sales/visits",
            new { customerId = customer, outcome = "VISITED", noOrderReason = "Yetkili yok", orderId = (string?)null, deviceId = Device, note = (string?)null });
        var visits = await SendAsync(client, HttpMethod.Get, $"/field-sales/visits");

        var collectionId = Ulid.NewUlid();
        await SendAsync(client, HttpMethod.Post, "/field-sales/collections",
            new { id = collectionId, customerId = customer, amountKurus = 7_500L, method = "NAKIT", note = (string?)null, deviceId = Device, collectedAt = (string?)null });
        var returnId = Ulid.NewUlid();
        await SendAsync(client, HttpMethod.Post, "/field-sales/returns", new
        {
            id = returnId, customerId = customer, orderRef = (string?)null, reason = "Hasarlı", note = (string?)null, deviceId = Device,
            lines = new[] { new { productId = tea, quantity = 1_000L, reason = "Paket yırtık" } },
        });
        var offline = Ulid.NewUlid();
        // The offline order reuses Order, so its body says online and submit at once, but it
        // arrives through the sync batch under its own id.
        var sync = await SendAsync(client, HttpMethod.Post, "/field-sales/sync", new { orders = new[] { Order(offline, customer, (tea, 1_000L)) } });

        Assert.Contains(customer, route.GetRawText());
        Assert.Contains("Yetkili yok", visits.GetRawText());
        Assert.Contains(collectionId, (await SendAsync(client, HttpMethod.Get, "/field-sales/collections")).GetRawText());
        Assert.Contains(returnId, (await SendAsync(client, HttpMethod.Get, "/field-sales/returns")).GetRawText());
        Assert.Contains(offline, sync.GetRawText());
        Assert.Contains(offline, (await SendAsync(client, HttpMethod.Get, "/field-sales/orders")).GetRawText());
    }

    [Fact]
    public async Task A_draft_edited_to_a_negative_quantity_is_refused_and_keeps_its_total()
    {
        using var host = new LocalCoreHost();
        var (client, customer, tea, _) = await SetUpAsync(host);
        var orderId = Ulid.NewUlid();
        var draft = await SendAsync(client, HttpMethod.Post, "/field-sales/orders",
            new { orderId, customerId = customer, fieldDeviceId = Device, source = "online", submitImmediately = false, lines = new[] { new { productId = tea, quantity = 1_000L } } });

        // The edit carries the draft's revision as expectedRevision and replaces the single line
        // with a negative quantity.
        using var edit = new HttpRequestMessage(HttpMethod.Patch, $"/field-sales/orders/{orderId}") { Content = JsonContent.Create(new
        {
            expectedRevision = draft.GetProperty("order").GetProperty("revision").GetInt64(), customerId = customer, orderDiscount = 0L,
            lines = new[] { new { productId = tea, quantity = -1_000L } },
        }) };
        edit.Headers.Add("X-Field-Device-Id", Device);
        var refused = await client.SendAsync(edit);
        var stored = await SendAsync(client, HttpMethod.Get, $"/field-sales/orders/{orderId}");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The refused edit left the draft as created: one unit of tea at its own price of 15,000,
        // since this test sets up no price list.
        Assert.Equal(15_000L, stored.GetProperty("grandTotal").GetInt64());
    }
}
