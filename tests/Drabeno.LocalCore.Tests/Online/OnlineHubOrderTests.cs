/*
 * Runs the till end to end against a local order hub server. StartAsync builds a configured,
 * signed-in host with a hub-mode provider connection. Envelope produces order events that the hub
 * queues for the till to poll. OrderAsync and WaitForAsync poll the till's HTTP API until the
 * expected state appears. The first test follows one order from receipt through mapping,
 * acceptance, readiness and check closing to delivery, then follows a platform-side cancel and a
 * settlement reconciliation, and finally checks what the till sent to the hub and what it stored.
 * The second test checks that sold-out changes for a mapped product reach the hub as availability
 * calls.
 */
extern alias onlinehub;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.LocalCore.Tests.StockLots;
using OnlineHubServer = onlinehub::Drabeno.Stubs.OnlineHub.OnlineHubServer;

namespace Drabeno.LocalCore.Tests.Online;

public sealed class OnlineHubOrderTests
{
    /// <summary>
    /// The hub store is registered under this key in StartAsync, and the till receives it as its
    /// gateway store key. QueueEvent calls must use the same key so that the till's polling finds
    /// the events.
    /// </summary>
    internal const string StoreKey = "mhp_magaza_anahtari_0001";
    /// <summary>
    /// This provider code is used for the hub store, the till's hub provider list, the connection
    /// route and every envelope. All of them must agree for an event to be picked up.
    /// </summary>
    internal const string Provider = "yemeksepeti";

    /// <summary>
    /// First setup, then the program started again with the hub configured for the branch it made
    /// (the gateway settings are read at start); signed in as the admin.
    /// </summary>
    internal static async Task<(LocalCoreHost Host, HttpClient Client)> StartAsync(OnlineHubServer hub)
    {
        // Registers the store before any host starts, so the first poll already finds it.
        hub.AddStore(StoreKey, [Provider]);
        // A fresh data folder per call keeps tests from sharing a database. Both hosts below open
        // this same folder.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        JsonElement setup;
        // The first host only runs first setup and is disposed before the second opens the folder,
        // so the branch it created is already on disk when the gateway settings are read.
        using (var first = new LocalCoreHost(dataDir))
            setup = await FirstSetup.ActivateAsync(first);
        // tenantId and branchId come from the setup response, so the gateway polls for the branch
        // that setup actually made. A PollSeconds value of 3 lets several hub polls fit inside one
        // WaitForAsync wait.
        var host = new LocalCoreHost(dataDir, new Dictionary<string, string>
        {
            ["OnlineMarketplace:Gateway:Enabled"] = "true",
            ["OnlineMarketplace:Gateway:BaseUrl"] = hub.BaseUrl,
            ["OnlineMarketplace:Gateway:StoreKey"] = StoreKey,
            ["OnlineMarketplace:Gateway:TenantId"] = setup.GetProperty("tenantId").GetString()!,
            ["OnlineMarketplace:Gateway:BranchId"] = setup.GetProperty("branchId").GetString()!,
            ["OnlineMarketplace:Gateway:PollSeconds"] = "3",
            ["OnlineMarketplace:Hub:ProviderCodes"] = Provider,
        });
        // Awaits startup so that the gateway is running before the client is used.
        await host.StartedAsync();
        var client = host.CreateClient();
        var login = await FirstSetup.LoginAsync(client);
        // Every later call from this client carries the admin's bearer token.
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        // Enables the connection in HUB mode with autoAccept off, so a received order stays
        // RECEIVED until the test accepts it.
        await StockLotReportTests.SendAsync(client, HttpMethod.Put, $"/online/connections/{Provider}", new
        {
            displayName = "Yemeksepeti", isEnabled = true, providerStoreId = "YS-1", autoAccept = false, defaultPrepMinutes = 20,
            integrationMode = "HUB", notifySound = false, notifyWindows = false, bringToFront = false,
        });
        return (host, client);
    }

    /// <summary>
    /// Builds one hub order event as JSON. eventId is the event's identity for duplicate checks,
    /// and orderId becomes the till's providerOrderId. The single line has quantityMilli 2000 with
    /// a line total of 24000 = 2 × 12000 minor, so it reads as two units of ys-lahmacun. The same
    /// 24000 is the subtotal and the grand total. reasonCode stays null unless a cancel passes one.
    /// </summary>
    internal static string Envelope(string eventId, string orderId, string status, string eventType = "order.created", string? reasonCode = null) =>
        JsonSerializer.Serialize(new
        {
            schema = "drabeno.hub.order.v1", providerCode = Provider, eventId, eventType, reasonCode,
            occurredAt = DateTimeOffset.UtcNow,
            order = new
            {
                id = orderId, status, displayId = "YS-" + orderId, fulfillmentType = "DELIVERY",
                customer = new { name = "Ayşe K.", phone = "05321234567" },
                deliveryAddress = new { line1 = "Atatürk Cad. 5", district = "Kadıköy", city = "İstanbul" },
                items = new[]
                {
                    new { lineId = "L1", canonicalProductId = "ys-lahmacun", name = "Lahmacun", quantityMilli = 2000L,
                          unitPrice = new { amountMinor = 12000L }, totalPrice = new { amountMinor = 24000L } },
                },
                payments = new[] { new { collection = "PLATFORM_PREPAID", methodRaw = "ONLINE_CARD" } },
                totals = new { subtotal = new { amountMinor = 24000L }, grandTotal = new { amountMinor = 24000L, currency = "TRY" } },
            },
        });

    /// <summary>
    /// Calls probe every 100 ms, up to 150 times, which is about 15 seconds plus the probes' own
    /// time. It returns the first non-null result, and a null result means not yet. On timeout it
    /// throws an xUnit failure that names what was awaited.
    /// </summary>
    internal static async Task<JsonElement> WaitForAsync(Func<Task<JsonElement?>> probe, string what)
    {
        for (var i = 0; i < 150; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
    }

    /// <summary>
    /// Waits until the order history lists an order with both this providerOrderId and this
    /// normalized status. An order that exists in another status keeps the wait going, so this also
    /// waits for status changes.
    /// </summary>
    internal static Task<JsonElement> OrderAsync(HttpClient client, string providerOrderId, string status) => WaitForAsync(async () =>
    {
        var list = await client.GetFromJsonAsync<JsonElement>("/online/orders/history");
        foreach (var o in list.GetProperty("orders").EnumerateArray())
            if (o.GetProperty("providerOrderId").GetString() == providerOrderId && o.GetProperty("normalizedStatus").GetString() == status)
                return o;
        return null;
    }, $"{providerOrderId} {status}");

    [Fact]
    public async Task A_hub_order_is_mapped_accepted_made_ready_and_delivered_with_each_status_sent_a_platform_cancel_applied_and_settled()
    {
        // Starts a new hub server for each test; it is stopped when the method ends.
        await using var hub = await OnlineHubServer.StartAsync();
        var (host, client) = await StartAsync(hub);
        // This using is declared after the hub's, so the host is disposed before the hub is
        // stopped.
        using var _ = host;
        // Creates the till's own product, which the hub item ys-lahmacun is mapped to below.
        var product = await StockLotReportTests.ProductAsync(client, "Lahmacun", 10_000L);

        // The same event ev-1 is queued twice. The database checks at the end expect one order row
        // and one inbox row, so the second delivery must be dropped.
        hub.QueueEvent(StoreKey, Provider, Envelope("ev-1", "YS1001", "RECEIVED"));
        hub.QueueEvent(StoreKey, Provider, Envelope("ev-1", "YS1001", "RECEIVED"));
        var order = await OrderAsync(client, "YS1001", "RECEIVED");
        var id = order.GetProperty("id").GetString()!;

        // The mapping wizard should offer exactly one item, the order's line, keyed by its
        // canonicalProductId.
        var wizard = await client.GetFromJsonAsync<JsonElement>($"/online/mapping/wizard?providerCode={Provider}");
        var item = Assert.Single(wizard.GetProperty("items").EnumerateArray());
        Assert.Equal("ys-lahmacun", item.GetProperty("itemKey").GetString());
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, "/online/mapping/apply",
            new { providerCode = Provider, items = new[] { new { providerItemId = "ys-lahmacun", productId = product } } });

        // Accept and READY should each produce a call to the hub; hub.Received checks this at the
        // end.
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/online/orders/{id}/accept", new { prepMinutes = 15 });
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/online/orders/{id}/status", new { status = "READY" });
        // The accepted order is a restaurant check paid by the platform; closing it makes the sale and delivers the order.
        var check = (await client.GetFromJsonAsync<JsonElement>($"/online/orders/{id}")).GetProperty("order").GetProperty("checkId").GetString();
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/restaurant/checks/{check}/close", new { clientRequestId = Ulid.NewUlid() });
        // Closing the check should turn the order DELIVERED in the till first, and then at the
        // hub.
        await OrderAsync(client, "YS1001", "DELIVERED");
        // The probe returns a default JsonElement only to signal a match, because WaitForAsync
        // treats any non-null result as found.
        await WaitForAsync(async () => hub.Order("YS1001")!.Status == "DELIVERED" ? default(JsonElement) : null, "DELIVERED at the hub");

        // A second order is received and then cancelled by the platform with a reason code. The
        // till should apply the cancel without any till-side action.
        hub.QueueEvent(StoreKey, Provider, Envelope("ev-2", "YS1002", "RECEIVED"));
        await OrderAsync(client, "YS1002", "RECEIVED");
        hub.QueueEvent(StoreKey, Provider, Envelope("ev-3", "YS1002", "CANCELLED", "order.cancelled", "CUSTOMER_CANCELLED"));
        await OrderAsync(client, "YS1002", "CANCELLED");

        // The platform's statement: the delivered order at its sale total, and an order the till never had.
        var day = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        // The period covers the whole current UTC day. YS1001 is listed at 24000 gross, which
        // matches the delivered order's total, with 3000 commission leaving 21000 net. YS0999 was
        // never received, so reconciliation should count one matched line and one line missing on
        // the till side.
        var settlement = (await StockLotReportTests.SendAsync(client, HttpMethod.Post, "/online/settlements", new
        {
            providerCode = Provider, periodStart = day + "T00:00:00Z", periodEnd = day + "T23:59:59Z", source = "MANUAL",
            lines = new[]
            {
                new { providerOrderId = "YS1001", grossMinor = 24000L, commissionMinor = 3000L, netMinor = 21000L, note = "" },
                new { providerOrderId = "YS0999", grossMinor = 5000L, commissionMinor = 500L, netMinor = 4500L, note = "" },
            },
        })).GetProperty("id").GetString();
        var listed = await client.GetFromJsonAsync<JsonElement>("/online/settlements");
        var recon = await client.GetFromJsonAsync<JsonElement>($"/online/settlements/{settlement}/reconciliation");
        Assert.Equal(settlement, Assert.Single(listed.GetProperty("settlements").EnumerateArray()).GetProperty("id").GetString());
        Assert.Equal((1, 1), (recon.GetProperty("matched").GetInt32(), recon.GetProperty("missingInDrabeno").GetInt32()));

        // Picks out the hub calls for YS1001 by their eventId field, which carries the provider
        // order id in these calls. Each call is rendered as action:status, with an empty status
        // where none was sent.
        var sent = hub.Received.Where(c => c.Body.GetProperty("eventId").GetString() == "YS1001")
            .Select(c => c.Body.GetProperty("action").GetString() + ":" + (c.Body.TryGetProperty("status", out var s) ? s.GetString() : "")).ToList();
        // Expects exactly three calls, in this order. There is no call for RECEIVED, and DELIVERED
        // comes from closing the check rather than from a status call made by the test.
        Assert.Equal(["accept:", "status:READY", "status:DELIVERED"], sent);
        using var conn = host.OpenDb();
        // Accepted, the order became a restaurant check (the bridge), and it is kept once though the hub sent it twice.
        Assert.NotNull(conn.ExecuteScalar<string?>("SELECT check_id FROM online_marketplace_orders WHERE provider_order_id='YS1001'"));
        Assert.Equal(1L, conn.ExecuteScalar<long>("SELECT COUNT(*) FROM online_marketplace_orders WHERE provider_order_id='YS1001'"));
        // The inbox keeps one row for ev-1 even though that event arrived twice.
        Assert.Equal(1L, conn.ExecuteScalar<long>("SELECT COUNT(*) FROM online_marketplace_inbox WHERE provider_event_id='ev-1'"));
    }

    [Fact]
    public async Task A_product_marked_sold_out_and_back_is_sent_to_the_hub_for_its_mapped_item()
    {
        await using var hub = await OnlineHubServer.StartAsync();
        var (host, client) = await StartAsync(hub);
        using var _ = host;
        var product = await StockLotReportTests.ProductAsync(client, "Lahmacun", 10_000L);
        // The hub knows the item from an order it sent; the till maps it to its product.
        hub.QueueEvent(StoreKey, Provider, Envelope("ev-1", "YS2001", "RECEIVED"));
        // Waiting for the order ensures the hub item has been seen before it is mapped.
        await OrderAsync(client, "YS2001", "RECEIVED");
        // Maps the item directly through the product map instead of the wizard. This mapping is
        // what lets sold-out changes name the hub item.
        await StockLotReportTests.SendAsync(client, HttpMethod.Put, "/online/product-map",
            new { providerCode = Provider, providerItemId = "ys-lahmacun", productId = product });

        // "today" marks the product sold out and "clear" undoes it. Each response carries one
        // platform result, since only one provider is connected.
        var soldOut = await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/catalog/products/{product}/sold-out", new { mode = "today", minutes = (int?)null });
        var back = await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/catalog/products/{product}/sold-out", new { mode = "clear", minutes = (int?)null });

        Assert.Equal("SENT", Assert.Single(soldOut.GetProperty("platformResults").EnumerateArray()).GetProperty("status").GetString());
        Assert.Equal("SENT", Assert.Single(back.GetProperty("platformResults").EnumerateArray()).GetProperty("status").GetString());
        // The availability calls should be false and then true, in the order they were sent. Each
        // should name the hub item and carry the till product id as posProductId.
        var sent = hub.Received.Where(c => c.Body.GetProperty("action").GetString() == "availability").Select(c => c.Body).ToList();
        Assert.Equal([false, true], sent.Select(c => c.GetProperty("available").GetBoolean()));
        Assert.All(sent, c => Assert.Equal(["ys-lahmacun"], c.GetProperty("productIds").EnumerateArray().Select(i => i.GetString())));
        Assert.All(sent, c => Assert.Equal(product, c.GetProperty("posProductId").GetString()));
    }
}
