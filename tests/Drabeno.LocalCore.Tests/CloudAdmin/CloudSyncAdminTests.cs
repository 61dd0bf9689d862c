/*
 * Seeds a Dead outbox event directly, then checks that the cloud-sync status counts it and that a
 * requeue moves it from dead to pending.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.CloudAdmin;

public sealed class CloudSyncAdminTests
{
    [Fact]
    public async Task A_dead_outbox_event_shows_in_the_status_and_requeues_to_pending()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // Dead status, nine attempts and a last error mark the row as a dead letter from the
        // start.
        using (var db = host.OpenDb())
            db.Execute("""
                INSERT INTO outbox_events (id, aggregate_type, aggregate_id, event_type, schema_version, payload_json, status,
                  attempt_count, occurred_at, created_at, last_error)
                VALUES ('ev1', 'Sale', 's1', 'SaleCompleted', 1, '{}', 'Dead', 9, '2026-01-01T00:00:00Z', '2026-01-01T00:00:00Z', 'HTTP 400')
                """);

        var before = await client.GetFromJsonAsync<JsonElement>("/technical/cloud-sync/status");
        var requeue = await client.PostAsync("/technical/cloud-sync/dead-letters/ev1/requeue", null);
        var after = await client.GetFromJsonAsync<JsonElement>("/technical/cloud-sync/status");

        // Pending is read rather than assumed zero, since setup may leave other events pending;
        // with 3 before, the status afterwards must read (0, 4).
        var pending = before.GetProperty("pendingCount").GetInt32();
        Assert.Equal(1, before.GetProperty("deadCount").GetInt32());
        Assert.True(requeue.IsSuccessStatusCode, await requeue.Content.ReadAsStringAsync());
        Assert.Equal((0, pending + 1), (after.GetProperty("deadCount").GetInt32(), after.GetProperty("pendingCount").GetInt32()));
    }
}
