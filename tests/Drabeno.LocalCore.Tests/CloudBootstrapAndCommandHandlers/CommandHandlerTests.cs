/*
 * Drives the running program against the stub command cloud server. Each test queues commands on
 * the server and lets the program's pull worker take them. RunAsync reads each ack back as STATUS
 * or STATUS:CODE. The test then checks the rows the handlers left in the local database.
 * CommandHandlerTests covers category, customer, notice, stock baseline and snapshot commands.
 * PriceCommandTests covers product pricing, including a timed price that the schedule worker
 * applies later. Every test activates the register before queuing anything.
 */
extern alias commandcloud;

using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;
using CloudCommand = commandcloud::Drabeno.Stubs.CommandCloud.CloudCommand;
using static Drabeno.LocalCore.Tests.CloudCatalogAndInventoryCommands.Commands;

namespace Drabeno.LocalCore.Tests.CloudBootstrapAndCommandHandlers;

public sealed class CommandHandlerTests
{
    [Fact]
    public async Task Category_customer_and_notice_commands_are_applied_and_a_bad_tax_number_is_refused()
    {
        // Using declarations are disposed in reverse order, so the server is disposed
        // asynchronously after the host at the end of the test.
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud);
        // Activation sets up the tenant and branch; without them the command scope resolves to
        // null and commands have no scope.
        await FirstSetup.ActivateAsync(host);

        // RunAsync wakes the pull worker and waits up to 20 s (200 × 100 ms) for the ack, so each
        // command is finished before the next is queued.
        Assert.Equal("APPLIED", await RunAsync(host, cloud.Enqueue("UpsertCategory", """{"name":"İçecek"}""")));
        // The queued customer command is kept so that the same CommandId can be redelivered
        // further down.
        var customer = cloud.Enqueue("UpsertCustomer", """{"unvan":"Deniz Ltd","tip":"musteri"}""");
        Assert.Equal("APPLIED", await RunAsync(host, customer));
        // With vergiNo "12345" the handler refuses the customer. The ack carries errorCode
        // INVALID_VERGI_NO, so RunAsync returns "FAILED:INVALID_VERGI_NO".
        Assert.Equal("FAILED:INVALID_VERGI_NO", await RunAsync(host, cloud.Enqueue("UpsertCustomer", """{"unvan":"Yanlış","vergiNo":"12345"}""")));
        Assert.Equal("APPLIED", await RunAsync(host, cloud.Enqueue("Notify", """{"message":"Kasada yeni fiyatlar"}""")));

        // Delivered a second time, the customer command is not applied again.
        cloud.Redeliver(customer.CommandId);
        Assert.Equal("APPLIED", await RunAsync(host, customer));

        using var db = host.OpenDb();
        Assert.Equal("İçecek", db.ExecuteScalar<string>("SELECT name FROM categories WHERE name='İçecek'"));
        // One row despite the redelivery: the second delivery wrote nothing new.
        Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM cari_hesap WHERE unvan='Deniz Ltd'"));
        // The refused customer left no row behind.
        Assert.Equal(0L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM cari_hesap WHERE unvan='Yanlış'"));
        // The Notify message ends up as a per-terminal notification state row with the message as
        // its body.
        Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM pos_notification_terminal_state WHERE body='Kasada yeni fiyatlar'"));
    }

    [Fact]
    public async Task Stock_baseline_is_captured_once_and_a_snapshot_request_resets_its_sections_and_requeues_only_their_events()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud);
        await FirstSetup.ActivateAsync(host);
        var enqueuer = host.Services.GetRequiredService<BootstrapEnqueuer>();
        // Waits up to 30 s (300 × 100 ms) for the bootstrap to finish. On timeout the loop just
        // ends, and the later assertions are left to fail.
        for (var i = 0; i < 300 && !await enqueuer.IsAllDoneAsync(default); i++) await Task.Delay(100);

        var first = cloud.Enqueue("CaptureStockBaseline");
        Assert.Equal("APPLIED", await RunAsync(host, first));
        var second = cloud.Enqueue("CaptureStockBaseline");
        Assert.Equal("APPLIED", await RunAsync(host, second));
        // The ack's result reports whether a baseline already existed: false for the first
        // capture, true for the second. stock_baselines still holds one row below.
        Assert.False(first.Ack!.Value.GetProperty("result").GetProperty("alreadyCaptured").GetBoolean());
        Assert.True(second.Ack!.Value.GetProperty("result").GetProperty("alreadyCaptured").GetBoolean());

        // A section name the handler doesn't know fails the whole request with UNKNOWN_SECTION.
        Assert.Equal("FAILED:UNKNOWN_SECTION", await RunAsync(host, cloud.Enqueue("RequestSnapshot", """{"sections":["nope"]}""")));
        using var db = host.OpenDb();
        // Catalog has no history event types, so resending it requeues none of the pushed events.
        for (var i = 0; i < 300 && db.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE status<>'Sent'") > 0; i++)
            await Task.Delay(100);
        // By now every outbox event has been sent, so a requeued count of 0 means the catalog
        // resend put none of them back.
        var snapshot = cloud.Enqueue("RequestSnapshot", """{"sections":["catalog"]}""");
        Assert.Equal("APPLIED", await RunAsync(host, snapshot));
        Assert.Equal(0, snapshot.Ack!.Value.GetProperty("result").GetProperty("requeued").GetInt64());
        Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM stock_baselines"));
        // The section's state reaches SENT asynchronously, so it is polled for up to 10 s before
        // the final check.
        for (var i = 0; i < 100 && db.ExecuteScalar<string>("SELECT state FROM snapshot_sections WHERE section='catalog'") != "SENT"; i++)
            await Task.Delay(100);
        Assert.Equal("SENT", db.ExecuteScalar<string>("SELECT state FROM snapshot_sections WHERE section='catalog'"));
    }
}

public sealed class PriceCommandTests
{
    [Fact]
    public async Task A_product_price_change_is_applied_a_timed_one_by_the_schedule_worker_and_the_product_deactivated_and_activated_again()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        // Same settings as Commands.Host plus a 10 s price schedule period, so a timed price can
        // be applied within the 30 s wait below.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = cloud.BaseUrl,
            ["CloudSync:CommandPollSeconds"] = "5",
            ["CloudSync:PriceScheduleSeconds"] = "10",
        });
        await FirstSetup.ActivateAsync(host);
        // Queues the command and wakes the worker so the 5 s poll isn't waited for. It then polls
        // up to 20 s and formats the ack as STATUS[:CODE].
        async Task<string> Run(string type, string payload)
        {
            var queued = cloud.Enqueue(type, payload);
            host.Services.GetRequiredService<CommandWakeSignal>().Wake();
            for (var i = 0; i < 200 && !queued.Done; i++) await Task.Delay(100);
            var ack = queued.Ack!.Value;
            return ack.GetProperty("status").GetString() + (ack.TryGetProperty("errorCode", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String ? ":" + c.GetString() : "");
        }
        // A fixed product id, so the later commands and queries can name the product that
        // CreateProduct makes.
        const string id = "01JF8Z3Y6QK2V9T5W7X4M0N1PB";
        // Reads row_version fresh on each call, so every command's expectedVersion matches the row
        // as the previous command left it.
        long Version() { using var db = host.OpenDb(); return db.ExecuteScalar<long>("SELECT row_version FROM products WHERE id=@Id", new { Id = id }); }
        long Price() { using var db = host.OpenDb(); return db.ExecuteScalar<long>("SELECT sale_price FROM products WHERE id=@Id", new { Id = id }); }

        Assert.Equal("APPLIED", await Run("CreateProduct", $$"""{"id":"{{id}}","name":"Ayran","salePrice":1000,"vatRateBp":1000}"""));
        // An immediate change: the price is 1500 as soon as the ack arrives.
        Assert.Equal("APPLIED", await Run("ChangeProductPrice", $$"""{"productId":"{{id}}","newPrice":1500,"expectedVersion":{{Version()}}}"""));
        Assert.Equal(1500L, Price());

        // Five seconds ahead, written in round-trip ISO 8601 format.
        var at = DateTimeOffset.UtcNow.AddSeconds(5).ToString("O");
        Assert.Equal("APPLIED", await Run("ChangeProductPrice", $$"""{"productId":"{{id}}","newPrice":1750,"expectedVersion":{{Version()}},"effectiveAt":"{{at}}"}"""));
        // The timed change is acked but not yet in effect, so the price is still 1500.
        Assert.Equal(1500L, Price());
        // Polls up to 30 s for the schedule worker, which runs every 10 s here, to apply 1750.
        for (var i = 0; i < 300 && Price() != 1750L; i++) await Task.Delay(100);
        Assert.Equal(1750L, Price());

        // Version is read again because the price changes before it moved the product's
        // row_version.
        Assert.Equal("APPLIED", await Run("DeactivateProduct", $$"""{"productId":"{{id}}","expectedVersion":{{Version()}}}"""));
        Assert.Equal("APPLIED", await Run("ActivateProduct", $$"""{"productId":"{{id}}","expectedVersion":{{Version()}}}"""));
        using var check = host.OpenDb();
        // After deactivating and then activating, is_active is back to 1.
        Assert.Equal(1L, check.ExecuteScalar<long>("SELECT is_active FROM products WHERE id=@Id", new { Id = id }));
    }
}
