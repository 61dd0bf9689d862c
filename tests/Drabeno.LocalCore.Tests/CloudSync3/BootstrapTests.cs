extern alias commandcloud;

using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Tests.Start;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudSync3;

public sealed class BootstrapTests
{
    [Fact]
    public async Task After_cloud_activation_every_bootstrap_section_is_enqueued_into_the_outbox()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = cloud.BaseUrl,
        });
        await FirstSetup.ActivateAsync(host);

        var sections = new BootstrapEnqueuer(null!, null!, TimeProvider.System).Sections;
        long done = 0;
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
    }
}
