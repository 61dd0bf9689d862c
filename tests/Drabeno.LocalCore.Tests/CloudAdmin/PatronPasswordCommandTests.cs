/*
 * Applies a PatronUserPasswordChanged command from a stub cloud to a seeded patron user. It then
 * checks that the stored hash is replaced, must_change_password is cleared and the command is
 * acknowledged APPLIED. Exactly one PatronUserUpserted event for that user must land in the
 * outbox.
 */
extern alias commandcloud;

using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Tests.CloudBootstrapRun;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudAdmin;

public sealed class PatronPasswordCommandTests
{
    [Fact]
    public async Task A_cloud_password_change_replaces_the_patron_users_hash_and_is_acked_applied()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        // Commands are polled every five seconds, but the test does not wait for that: Wake below
        // triggers a fetch at once.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = cloud.BaseUrl,
            ["CloudSync:CommandPollSeconds"] = "5",
        });
        await FirstSetup.ActivateAsync(host);
        // The bootstrap that starts once the till is set up runs before the patron user exists,
        // so the only PatronUserUpserted event is the command's.
        Assert.True(await BootstrapRunTests.BootstrapDoneAsync(host));
        // The email is stored lower-case while the command sends it in mixed case, so matching on
        // the normalised email is part of the check.
        using (var db = host.OpenDb())
        {
            db.Execute("""
                INSERT INTO patron_users (id, tenant_id, installation_id, email_normalized, password_hash, must_change_password, created_at, updated_at, password_changed_at)
                VALUES ('pu1', (SELECT id FROM tenants LIMIT 1), 'i1', 'deniz@example.com', '$argon2id$old', 1, '2026-01-01T00:00:00Z', '2026-01-01T00:00:00Z', '2026-01-01T00:00:00Z')
                """);
        }

        var queued = cloud.Enqueue("PatronUserPasswordChanged",
            """{"email":"Deniz@Example.com","passwordHash":"$argon2id$new","changedAtUtc":"2026-06-01T00:00:00Z"}""");
        host.Services.GetRequiredService<CommandWakeSignal>().Wake();
        // Allows about 15 seconds for the stub to receive the acknowledgement.
        for (var i = 0; i < 150 && !queued.Done; i++) await Task.Delay(100);

        Assert.True(queued.Done);
        Assert.Equal("APPLIED", queued.Ack!.Value.GetProperty("status").GetString());
        using var check = host.OpenDb();
        // The new hash replaces the old one and must_change_password goes from 1 to 0.
        Assert.Equal(("$argon2id$new", 0L), check.QuerySingle<(string, long)>("SELECT password_hash, must_change_password FROM patron_users WHERE id='pu1'"));
        Assert.Equal(1L, check.ExecuteScalar<long>("SELECT COUNT(*) FROM outbox_events WHERE event_type='PatronUserUpserted' AND aggregate_id='pu1'"));
    }
}
