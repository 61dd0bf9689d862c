/*
 * Runs hub orders through the online report routes, with a from bound at today's UTC midnight. Two
 * orders are queued on the hub server started here. Only one is accepted, which opens a check that
 * is then closed. Both orders must still count in the summary and sales totals, while the
 * accepted, unmapped line appears once in the unmapped-sales report.
 */
extern alias onlinehub;

using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Online;
using Drabeno.LocalCore.Tests.StockLots;
using OnlineHubServer = onlinehub::Drabeno.Stubs.OnlineHub.OnlineHubServer;

namespace Drabeno.LocalCore.Tests.LookupAndReportFaults;

/// <summary>The online reports' date ranges on SQLite, for orders that came through the hub stand-in.</summary>
public sealed class OnlineReportRangeTests
{
    [Fact]
    public async Task Todays_hub_orders_and_their_unmapped_sale_count_in_the_online_reports_from_midnight()
    {
        await using var hub = await OnlineHubServer.StartAsync();
        var (host, client) = await OnlineHubOrderTests.StartAsync(hub);
        // Disposes the host returned by OnlineHubOrderTests.StartAsync at the end of the test.
        using var _ = host;
        hub.QueueEvent(OnlineHubOrderTests.StoreKey, OnlineHubOrderTests.Provider, OnlineHubOrderTests.Envelope("ev-1", "YS3001", "RECEIVED"));
        hub.QueueEvent(OnlineHubOrderTests.StoreKey, OnlineHubOrderTests.Provider, OnlineHubOrderTests.Envelope("ev-2", "YS3002", "RECEIVED"));
        await OnlineHubOrderTests.OrderAsync(client, "YS3002", "RECEIVED");
        // Accepted without a product mapping, the order's line is sold as the online placeholder product.
        var id = (await OnlineHubOrderTests.OrderAsync(client, "YS3001", "RECEIVED")).GetProperty("id").GetString();
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/online/orders/{id}/accept", new { prepMinutes = 15 });
        var check = (await client.GetFromJsonAsync<JsonElement>($"/online/orders/{id}")).GetProperty("order").GetProperty("checkId").GetString();
        // Closing the check with a fresh ULID request id completes the sale that the
        // unmapped-sales report reads.
        await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/restaurant/checks/{check}/close", new { clientRequestId = Ulid.NewUlid() });

        // The from bound is today's date in UTC at 00:00:00Z, so both orders queued above fall
        // inside the range.
        var from = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd") + "T00:00:00Z";
        var summary = await client.GetFromJsonAsync<JsonElement>($"/online/reports/summary?from={from}");
        var sales = await client.GetFromJsonAsync<JsonElement>($"/online/reports/sales?from={from}");
        var unmapped = await client.GetFromJsonAsync<JsonElement>($"/online/reports/unmapped-sales?from={from}");

        Assert.Equal(2, summary.GetProperty("totals").GetProperty("orders").GetInt32());
        Assert.Equal(2, sales.GetProperty("totals").GetProperty("orders").GetInt32());
        // Summed over the payment-ownership groups, the order counts must add up to the same 2
        // orders.
        Assert.Equal(2, sales.GetProperty("paymentOwnership").EnumerateArray().Sum(p => p.GetProperty("orderCount").GetInt32()));
        Assert.Equal("Lahmacun", Assert.Single(unmapped.GetProperty("lines").EnumerateArray()).GetProperty("name").GetString());
    }
}
