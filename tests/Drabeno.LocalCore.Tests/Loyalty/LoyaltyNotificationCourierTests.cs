/*
 * Integration tests that drive a LocalCoreHost through its HTTP routes and, where a route is not
 * enough, through services resolved from the host or SQL run straight on its database. Each test
 * starts its own host and gets a client from FirstSetup.SignedInAsync, or from
 * SalesTests.ReadyAsync, which also yields a shift, a product and the tenant scope. The tests
 * cover per-tenant loyalty platform settings and one sync cycle, the acknowledge flow of server
 * notifications, couriers with dispatch settings and advances, and card collections that an
 * external courier company reports at successive revisions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Notifications;
using Drabeno.LocalCore.Tests.Sales;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Loyalty;

public sealed class LoyaltyNotificationCourierTests
{
    [Fact]
    public async Task Loyalty_settings_are_saved_per_tenant_and_a_cycle_against_an_unreachable_platform_fails_the_queued_catalog_sync()
    {
        // The background worker's own poll stays out of the way of the cycle run here.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Loyalty:PollSeconds"] = "3600" });
        // The returned client makes every route call below, so all of them run under the
        // first-setup sign-in.
        var client = await FirstSetup.SignedInAsync(host);

        // The base URL points at a loopback port that the test name calls unreachable, and the
        // cycle further down is expected to fail against it.
        var save = await client.PutAsJsonAsync("/loyalty/platform/settings",
            new { enabledOverride = true, baseUrlOverride = "http://127.0.0.1:9", agentTokenOverride = "agent-1" });
        // The response body is the failure message, so a rejected save shows the server's own
        // reason.
        Assert.True(save.IsSuccessStatusCode, await save.Content.ReadAsStringAsync());
        var settings = await client.GetFromJsonAsync<JsonElement>("/loyalty/platform/settings");
        // The read-back exposes only hasToken and not the token, so the test compares that flag
        // with the enabled state and the URL in one tuple.
        Assert.Equal((true, "http://127.0.0.1:9", true),
            (settings.GetProperty("enabled").GetBoolean(), settings.GetProperty("baseUrl").GetString(), settings.GetProperty("hasToken").GetBoolean()));

        // Requesting a catalog sync only queues work: the status read right after counts exactly
        // one pending item.
        var sync = await client.PostAsync("/loyalty/platform/sync-catalog", null);
        Assert.True((await sync.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("enqueued").GetBoolean());
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>("/loyalty/platform/status")).GetProperty("pending").GetInt32());

        // The cycle runs on request through this route, and the route still answers with success
        // although the delivery inside it cannot reach the platform.
        var cycle = await client.PostAsync("/loyalty/platform/run-cycle", null);
        Assert.True(cycle.IsSuccessStatusCode, await cycle.Content.ReadAsStringAsync());
        var status = await client.GetFromJsonAsync<JsonElement>("/loyalty/platform/status");
        // (0, 1) means the one queued item has left pending and is counted as failed after this
        // single cycle.
        Assert.Equal((0, 1), (status.GetProperty("pending").GetInt32(), status.GetProperty("failed").GetInt32()));
    }

    [Fact]
    public async Task A_server_notification_is_listed_and_once_acknowledged_leaves_the_list_and_waits_to_be_reported()
    {
        // A plain host with default settings, since this test never calls the loyalty platform.
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The repository is fed directly with one server item, so no server connection is needed
        // to get a notification listed.
        var repo = host.Services.GetRequiredService<IPosNotificationRepository>();
        await repo.UpsertFromServerAsync(
            [new ServerNotificationItem("n-1", "INFO", "BANNER", "info", "Bakım", "Gece 02:00 bakım var.", null, null, false, true, null, null)],
            DateTimeOffset.UtcNow, CancellationToken.None);

        var list = await client.GetFromJsonAsync<JsonElement>("/pos/notifications");
        // Assert.Single both checks that exactly one notification is listed and returns it for the
        // id check.
        Assert.Equal("n-1", Assert.Single(list.EnumerateArray()).GetProperty("notificationId").GetString());

        // Acknowledging goes through the POS route; the repository is only read again afterwards.
        Assert.True((await client.PostAsync("/pos/notifications/n-1/acknowledge", null)).IsSuccessStatusCode);
        // An acknowledged notification no longer appears in the POS list, although it is still
        // stored.
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/pos/notifications")).EnumerateArray());
        // The acknowledgement is still held as pending sync work for the server.
        var pending = Assert.Single(await repo.GetPendingSyncAsync(CancellationToken.None));
        // All three flags are set, so delivered, seen and acknowledged are all still to be
        // reported for n-1.
        Assert.Equal(("n-1", true, true, true), (pending.NotificationId, pending.NeedsDelivered, pending.NeedsSeen, pending.NeedsAck));
    }

    [Fact]
    public async Task A_courier_created_in_the_back_office_is_listed_dispatch_is_switched_on_and_an_advance_reaches_its_account()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The create response is only checked for success; the new id is looked up in the list
        // instead.
        var created = await client.PostAsJsonAsync("/couriers", new { name = "Ali Kurye", phone = "05321234567" });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());

        var list = await client.GetFromJsonAsync<JsonElement>("/couriers");
        // Single throws if no courier, or more than one, carries that name, so the lookup also
        // shows the create added exactly one.
        var courierId = list.GetProperty("items").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Ali Kurye").GetProperty("id").GetString();

        // Dispatch is switched on through the settings route and read back on the next line.
        Assert.True((await client.PutAsJsonAsync("/courier-settings", new { dispatchEnabled = true })).IsSuccessStatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/courier-settings")).GetProperty("dispatchEnabled").GetBoolean());

        // Each advance carries a fresh ULID as its clientRequestId, and the courier id from the
        // list lookup.
        var advance = await client.PostAsJsonAsync("/courier-account/advances",
            new { clientRequestId = Drabeno.LocalCore.Domain.Ulid.NewUlid(), courierId, amount = 5000L, reason = "Bozuk para" });
        Assert.True(advance.IsSuccessStatusCode, await advance.Content.ReadAsStringAsync());
        var account = await client.GetStringAsync($"/courier-account/{courierId}");
        // The account check only searches the response text for the amount's digits, not a
        // particular field.
        Assert.Contains("5000", account);
    }

    [Fact]
    public async Task A_card_collection_a_courier_company_reports_after_part_was_collected_and_again_at_a_later_revision_fills_only_what_is_due()
    {
        using var host = new LocalCoreHost();
        // Besides a client, a shift and a product, ReadyAsync returns the tenant scope that the
        // inbound handler is called with further down.
        var (client, scope, shiftId, productId) = await SalesTests.ReadyAsync(host);
        Assert.True((await client.PutAsJsonAsync("/courier-settings", new { dispatchEnabled = true })).IsSuccessStatusCode);
        // An EXTERNAL_COMPANY courier with a company code; the dispatch below is then expected to
        // leave a row in courier_external_jobs.
        var courier = await (await client.PostAsJsonAsync("/couriers", new { name = "Hızlı Kurye", kind = "EXTERNAL_COMPANY", companyCode = "HIZLI" })).Content.ReadFromJsonAsync<JsonElement>();
        // A card-declared package order for 3000 quantity units of the product, with a customer
        // name, phone and address on it.
        var order = await (await client.PostAsJsonAsync("/retail-package-orders", new
        {
            shiftId, declaredMethod = "CARD", totalDiscount = 0L, note = "",
            customerName = "Ayşe Kaya", customerPhone = "0532 111 22 33", customerAddress = "Alsancak Mah. 5",
            lines = new[] { new { productId, quantity = 3000L, discountAmount = 0L } },
        })).Content.ReadFromJsonAsync<JsonElement>();
        var created = await client.PostAsJsonAsync("/courier-dispatches", new
        {
            clientRequestId = Domain.Ulid.NewUlid(), sourceType = "RetailPackage",
            sourceId = order.GetProperty("packageOrderId").GetString(), courierId = courier.GetProperty("id").GetString(),
        });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        using var db = host.OpenDb();
        // This database holds only the one dispatch, so the unfiltered query finds its job.
        var dispatchId = db.ExecuteScalar<string>("SELECT dispatch_id FROM courier_external_jobs");
        // The company took the job, and the courier carries the money, as the outgoing worker records it.
        db.Execute("UPDATE courier_external_jobs SET hub_job_id='HUB-1'");
        // Setting these columns by SQL puts the dispatch in the state the collect-payment route is
        // called in here, without running the worker or calling the company.
        db.Execute("UPDATE courier_dispatches SET collection_owner='COURIER', financial_tracking=1, delivery_status='Out' WHERE id=@Id", new { Id = dispatchId });
        // 1000 is collected in cash at the door before the company reports anything; this is the
        // part already collected in the test name.
        var cash = await client.PostAsJsonAsync($"/courier-dispatches/{dispatchId}/collect-payment", new { clientRequestId = Domain.Ulid.NewUlid(), collectedCash = 1000L });
        Assert.True(cash.IsSuccessStatusCode, await cash.Content.ReadAsStringAsync());

        // The inbound handler is taken from the container and called directly instead of through a
        // route.
        var inbound = host.Services.GetRequiredService<CourierExternalInbound>();
        // Both events name the same hub job and dispatch as DELIVERED with a CARD amount of 3750;
        // only the revision differs, and each gets its own event id.
        ExternalStatusEvent Delivered(long revision) => new(Domain.Ulid.NewUlid(), "HUB-1", dispatchId, "DELIVERED", revision,
            null, null, null, null, null, null, null, "CARD", 3750);
        var first = await inbound.ApplyAsync(scope.TenantId, scope.BranchId, Delivered(1), CancellationToken.None);
        // The same delivery is reported again at revision 2 and is applied as well, yet it must
        // not add card money a second time.
        var again = await inbound.ApplyAsync(scope.TenantId, scope.BranchId, Delivered(2), CancellationToken.None);

        Assert.Equal((ExternalApplyOutcome.Applied, ExternalApplyOutcome.Applied), (first, again));
        // 3750 reported by card minus the 1000 already taken in cash leaves 2750, and that is the
        // card total after both revisions.
        Assert.Equal(2750L, await CourierDoorCollection.SumCardAsync(db, dispatchId, CancellationToken.None));
        // The dispatch ends as Delivered and the job's last_revision follows the later event, 2.
        Assert.Equal(("Delivered", 2L), (db.ExecuteScalar<string>("SELECT delivery_status FROM courier_dispatches WHERE id=@Id", new { Id = dispatchId }),
            db.ExecuteScalar<long>("SELECT last_revision FROM courier_external_jobs")));
    }
}
