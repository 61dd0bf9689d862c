/*
 * After activation with cloud sync on, waits for every bootstrap section to be marked done, then
 * for the outbox to drain to the stub cloud. The stub's pushed list must match the outbox row
 * count. A PaymentMethodUpserted payload must deserialize as PaymentMethodV1, with its Id equal to
 * the envelope's aggregateId.
 */
extern alias commandcloud;

using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.Sync.Contracts.Payloads;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudBootstrapAndCommandHandlers;

public sealed class BootstrapTests
{
    [Fact]
    public async Task After_cloud_activation_every_bootstrap_section_is_enqueued_and_pushed_to_the_cloud()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = cloud.BaseUrl,
        });
        await FirstSetup.ActivateAsync(host);

        // Built with null dependencies only to read Sections, so the expected count follows the
        // enqueuer's own section list.
        var sections = new BootstrapEnqueuer(null!, null!, TimeProvider.System).Sections;
        long done = 0;
        // Polls up to 300 times 100 ms apart, about 30 seconds, opening a fresh connection each
        // round.
        for (var i = 0; i < 300 && done < sections.Count; i++)
        {
            await Task.Delay(100);
            using var db = host.OpenDb();
            done = db.ExecuteScalar<long>("SELECT COUNT(*) FROM cloud_bootstrap_state WHERE done=1");
        }

        Assert.Equal(sections.Count, done);
        using var check = host.OpenDb();
        Assert.True(check.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE event_type='BranchUpserted'") > 0);
        Assert.True(check.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE event_type='TerminalUpserted'") > 0);

        // The drainer pushes them to the cloud intake in 028's wire shapes and marks them sent.
        long unsent = -1;
        // unsent starts at -1 so this loop runs at least once; it stops when no row is left
        // unsent.
        for (var i = 0; i < 300 && unsent != 0; i++)
        {
            await Task.Delay(100);
            unsent = check.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE status<>'Sent'");
        }
        Assert.Equal(0, unsent);
        // Every outbox row, bootstrap or not, must have reached the stub, one push per row.
        Assert.Equal(check.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events"), cloud.Pushed.Count);
        var method = cloud.Pushed.First(e => e.GetProperty("eventType").GetString() == "PaymentMethodUpserted");
        // The payload travels as a JSON string and is read with web defaults, which match
        // camel-case property names.
        var payload = JsonSerializer.Deserialize<PaymentMethodV1>(method.GetProperty("payload").GetString()!,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(method.GetProperty("aggregateId").GetString(), payload.Id);
        Assert.False(string.IsNullOrEmpty(payload.Kod));
    }
}
