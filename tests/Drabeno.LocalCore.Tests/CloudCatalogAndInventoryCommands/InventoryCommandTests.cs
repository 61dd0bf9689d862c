/*
 * Holds the helpers shared by the cloud command tests and checks stock counts, transfers and
 * purchase orders run from cloud commands. Commands.Host builds a program with cloud sync aimed at
 * the stub server. RunAsync queues a command or takes one already queued, wakes the pull worker
 * and turns its ack into STATUS or STATUS:CODE. ProductAsync creates a product through the back
 * office. Inventory commands carry an expectedVersion, so the test reads row_version between steps
 * or relies on a new record starting at version 1.
 */
extern alias commandcloud;

using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;
using CloudCommand = commandcloud::Drabeno.Stubs.CommandCloud.CloudCommand;

namespace Drabeno.LocalCore.Tests.CloudCatalogAndInventoryCommands;

/// <summary>Queues a command on the stand-in, wakes the pull worker and answers its ACK as STATUS[:CODE].</summary>
internal static class Commands
{
    /// <summary>
    /// Cloud sync is on with a 5 s command poll. RunAsync wakes the worker, so tests don't wait for
    /// the poll.
    /// </summary>
    public static LocalCoreHost Host(CommandCloudServer cloud) => new(settings: new Dictionary<string, string>
    {
        ["CloudSync:Enabled"] = "true",
        ["CloudSync:BaseUrl"] = cloud.BaseUrl,
        ["CloudSync:CommandPollSeconds"] = "5",
    });

    public static async Task<string> RunAsync(LocalCoreHost host, CloudCommand queued)
    {
        // Waking the worker makes it pull now instead of at the next poll.
        host.Services.GetRequiredService<CommandWakeSignal>().Wake();
        // Waits up to 20 s (200 × 100 ms). The assert message names the command type if no ack
        // came.
        for (var i = 0; i < 200 && !queued.Done; i++) await Task.Delay(100);
        Assert.True(queued.Done, queued.CommandType + " not acked");
        var ack = queued.Ack!.Value;
        // The code part is added only when errorCode is a JSON string. A missing or null errorCode
        // gives the bare status, so the results look like "APPLIED" or
        // "FAILED:MODULE_NOT_LICENSED".
        return ack.GetProperty("status").GetString() + (ack.TryGetProperty("errorCode", out var code) && code.ValueKind == JsonValueKind.String ? ":" + code.GetString() : "");
    }

    public static Task<string> RunAsync(LocalCoreHost host, CommandCloudServer cloud, string type, string payload) =>
        RunAsync(host, cloud.Enqueue(type, payload));

    public static async Task<string> ProductAsync(HttpClient client, string name, long openingStock)
    {
        // Fixed purchase price 5000, sale price 8000 and VAT of 1000 basis points. The other tests
        // take these as the product's starting values.
        var response = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name, unit = "adet", isWeighted = false, purchasePrice = 5000L, salePrice = 8000L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock,
        });
        // On failure the response body becomes the assert message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
    }
}

public sealed class InventoryCommandTests
{
    [Fact]
    public async Task A_stock_count_a_stock_transfer_and_a_purchase_order_run_from_cloud_commands()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Commands.Host(cloud);
        var client = await FirstSetup.SignedInAsync(host);
        var product = await Commands.ProductAsync(client, "Un 1 kg", 10_000);
        // The first listed warehouse, the only one after setup, is taken as the main one.
        var main = (await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouses")).GetProperty("items")[0].GetProperty("id").GetString()!;
        var back = await client.PostAsJsonAsync("/backoffice/warehouses", new { code = "ARKA", name = "Arka depo" });
        Assert.True(back.IsSuccessStatusCode, await back.Content.ReadAsStringAsync());
        // The new back warehouse's id comes from the create response.
        var second = (await back.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        Task<string> Run(string type, string payload) => Commands.RunAsync(host, cloud, type, payload);
        using var db = host.OpenDb();
        // The table name goes into the SQL text, so only literal names are passed.
        long Version(string table, string id) => db.ExecuteScalar<long>($"SELECT row_version FROM {table} WHERE id=@Id", new { Id = id });
        // Sums snapshot quantities for the product in one warehouse, giving 0 when there are none.
        long Stock(string warehouse) => db.ExecuteScalar<long>(
            "SELECT COALESCE(SUM(quantity),0) FROM stock_snapshots WHERE product_id=@P AND warehouse_id=@W", new { P = product, W = warehouse });

        // Count: created and frozen by the cloud, counted at the till, approved and applied by the cloud.
        var count = Ulid.NewUlid().ToString();
        // PRODUCT_LIST scope limits the count to the listed product.
        Assert.Equal("APPLIED", await Run("CreateStockCount", $$"""{"countId":"{{count}}","warehouseId":"{{main}}","scopeKind":"PRODUCT_LIST","productIds":["{{product}}"]}"""));
        // A newly created count is at version 1.
        Assert.Equal("APPLIED", await Run("FreezeStockCount", $$"""{"countId":"{{count}}","expectedVersion":1}"""));
        // The count line made for the product, which the back-office entry below refers to.
        var line = db.ExecuteScalar<string>("SELECT id FROM stock_count_lines WHERE count_id=@C", new { C = count });
        // The till records 8000 counted against the opening 10_000.
        var entries = await client.PostAsJsonAsync($"/backoffice/count-sessions/{count}/entries", new { entries = new[] { new { lineId = line, countedQuantity = 8_000L } } });
        Assert.True(entries.IsSuccessStatusCode, await entries.Content.ReadAsStringAsync());
        // Versions are read again because freezing and counting changed the count row.
        Assert.Equal("APPLIED", await Run("ApproveStockCount", $$"""{"countId":"{{count}}","expectedVersion":{{Version("stock_counts", count)}}}"""));
        Assert.Equal("APPLIED", await Run("ApplyStockCount", $$"""{"countId":"{{count}}","expectedVersion":{{Version("stock_counts", count)}}}"""));
        Assert.Equal("APPLIED", db.ExecuteScalar<string>("SELECT status FROM stock_counts WHERE id=@C", new { C = count }));
        // Applying the count sets stock to the counted 8000.
        Assert.Equal(8_000L, Stock(main));

        // Transfer: 3 from the main warehouse to the back one, shipped and received in full.
        var transfer = Ulid.NewUlid().ToString();
        Assert.Equal("APPLIED", await Run("CreateStockTransfer", $$"""{"transferId":"{{transfer}}","fromWarehouseId":"{{main}}","toWarehouseId":"{{second}}","lines":[{"productId":"{{product}}","quantity":3000}]}"""));
        // Create leaves the transfer at version 1. Shipping moves it to 2, which receiving then
        // expects.
        Assert.Equal("APPLIED", await Run("ShipStockTransfer", $$"""{"transferId":"{{transfer}}","expectedVersion":1}"""));
        Assert.Equal("APPLIED", await Run("ReceiveStockTransfer", $$"""{"transferId":"{{transfer}}","expectedVersion":2}"""));
        // 8000 − 3000 leaves 5000 in the main warehouse, and the back one gets 3000.
        Assert.Equal(5_000L, Stock(main));
        Assert.Equal(3_000L, Stock(second));

        // Purchase order: created and sent.
        var order = Ulid.NewUlid().ToString();
        Assert.Equal("APPLIED", await Run("CreatePurchaseOrder", $$"""{"orderId":"{{order}}","warehouseId":"{{main}}","lines":[{"productId":"{{product}}","quantity":12000,"unitCost":4800}]}"""));
        // The newly created order is at version 1.
        Assert.Equal("APPLIED", await Run("SendPurchaseOrder", $$"""{"orderId":"{{order}}","expectedVersion":1}"""));
        Assert.Equal("SENT", db.ExecuteScalar<string>("SELECT status FROM purchase_orders WHERE id=@O", new { O = order }));
        // The line keeps its ordered quantity of 12000.
        Assert.Equal(12_000L, db.ExecuteScalar<long>("SELECT quantity FROM purchase_order_lines WHERE order_id=@O", new { O = order }));
    }
}
