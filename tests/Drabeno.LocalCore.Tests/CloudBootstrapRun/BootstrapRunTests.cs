/*
 * Checks that a till with cloud sync on pushes its setup to the stub cloud server in a bootstrap
 * run. It covers both a fresh till and one whose database already holds a shift.
 * BootstrapDoneAsync polls the bootstrap enqueuer, and AllSentAsync waits for the outbox to drain.
 * A stock snapshot request then checks that the product's opening movement is requeued.
 */
extern alias commandcloud;

using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;
using static Drabeno.LocalCore.Tests.CloudCatalogAndInventoryCommands.Commands;

namespace Drabeno.LocalCore.Tests.CloudBootstrapRun;

public sealed class BootstrapRunTests
{
    internal static async Task<bool> BootstrapDoneAsync(LocalCoreHost host)
    {
        var enqueuer = host.Services.GetRequiredService<BootstrapEnqueuer>();
        // Polls up to 15 s (150 × 100 ms) and returns the final check, so the caller asserts on
        // the result rather than on a timeout.
        for (var i = 0; i < 150 && !await enqueuer.IsAllDoneAsync(default); i++) await Task.Delay(100);
        return await enqueuer.IsAllDoneAsync(default);
    }

    private static async Task AllSentAsync(LocalCoreHost host)
    {
        using var db = host.OpenDb();
        // Waits up to 30 s for every outbox event to reach status Sent, then asserts none are
        // left.
        for (var i = 0; i < 300 && db.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE status<>'Sent'") > 0; i++)
            await Task.Delay(100);
        Assert.Equal(0L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE status<>'Sent'"));
    }

    [Fact]
    public async Task A_fresh_till_with_cloud_sync_on_sends_its_setup_in_the_bootstrap_and_a_stock_snapshot_resends_its_movement()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud);
        await host.StartedAsync();
        // The till stays at the setup screen a while (longer than the runner's 2 s pause).
        await Task.Delay(3000);
        var client = await FirstSetup.SignedInAsync(host);
        Assert.True(await BootstrapDoneAsync(host));
        // Opening stock of 10_000 gives the product a stock movement event for the snapshot below
        // to requeue.
        await ProductAsync(client, "Un 1 kg", 10_000);
        await AllSentAsync(host);
        using var db = host.OpenDb();
        // The till has one warehouse from setup. Its id must appear as the aggregateId of a pushed
        // WarehouseUpserted event.
        var warehouse = db.ExecuteScalar<string>("SELECT id FROM warehouses");
        Assert.Contains(cloud.Pushed, e => e.GetProperty("eventType").GetString() == "WarehouseUpserted"
            && e.GetProperty("aggregateId").GetString() == warehouse);

        // The product's opening stock movement is sent again, and the stock section runs again over it.
        var snapshot = cloud.Enqueue("RequestSnapshot", """{"sections":["stock"]}""");
        Assert.Equal("APPLIED", await RunAsync(host, snapshot));
        // Exactly one event, the opening movement, is requeued.
        Assert.Equal(1L, snapshot.Ack!.Value.GetProperty("result").GetProperty("requeued").GetInt64());
        Assert.True(await BootstrapDoneAsync(host));
    }

    [Fact]
    public async Task A_till_with_a_shift_started_with_cloud_sync_on_completes_its_bootstrap()
    {
        // A fresh temp folder is shared by both hosts, so the second host starts on the first
        // host's database.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        // Sign-in opens a shift; cloud sync is off.
        using (var first = new LocalCoreHost(dataDir))
            await FirstSetup.SignedInAsync(first);

        // The first host is already disposed here, before this one opens the same folder.
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = new LocalCoreHost(dataDir, new Dictionary<string, string>
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = cloud.BaseUrl,
        });
        await host.StartedAsync();
        Assert.True(await BootstrapDoneAsync(host));
        await AllSentAsync(host);
        // The shift from the earlier run is among the pushed events.
        Assert.Contains(cloud.Pushed, e => e.GetProperty("eventType").GetString() == "ShiftUpserted");
    }
}
