/*
 * Integration tests that start a LocalCoreHost, activate a restaurant with two tables, seed one
 * product straight into the database, and then call the HTTP endpoints through a signed-in staff
 * client and an anonymous guest client. ReadyAsync builds the shared state. TableTokenAsync and
 * then ScanAsync must run in that order, because reading the menu with a table token is what
 * returns the session id that self-order and service-call requests send in the X-Qr-Session
 * header. Most tests check the HTTP responses and then read rows back with Dapper to confirm what
 * was written.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.RestaurantQr;

/// <summary>QR codes of the tables, the guest's phone (menu, self-order, service call) and the table history of a closed check.</summary>
public sealed class RestaurantQrTests
{
    /// <summary>
    /// The first-setup payload. restaurantTableCount = 2 is why bulk QR creation reports two codes
    /// created. The admin full name given here is the name later expected as the opener, closer and
    /// voider in table history.
    /// </summary>
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    /// <summary>
    /// Staff is the signed-in client. Guest is a fresh client from the same host that never signs
    /// in. TableId is the first table by name, and ProductId is the seeded product.
    /// </summary>
    private sealed record Ready(HttpClient Staff, HttpClient Guest, string TableId, string ProductId);

    /// <summary>A restaurant first setup (two tables), one product at 12,50 TL and, when asked, QR codes for the tables.</summary>
    private static async Task<Ready> ReadyAsync(LocalCoreHost host)
    {
        var staff = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        using var conn = host.OpenDb();
        // First setup leaves exactly one tenant row, so the scalar query picks that tenant.
        var tenantId = await conn.ExecuteScalarAsync<string>("SELECT id FROM tenants");
        var productId = Ulid.NewUlid();
        // sale_price 1250 is 12,50 in minor units. Throughout the tests, quantity 2000 stands for
        // two pieces, so one such line totals 2 × 1250 = 2500, the amount asserted in the inbox,
        // the check and the history.
        await conn.ExecuteAsync("""
            INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
            VALUES (@Id, @TenantId, 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, @Now, @Now)
            """, new { Id = productId, TenantId = tenantId, Now = DateTimeOffset.UtcNow });
        // Ordering by name makes the chosen table the same on every run. TableTokenAsync later
        // looks up this table's token by its id.
        var tableId = await conn.ExecuteScalarAsync<string>("SELECT id FROM restaurant_tables ORDER BY name LIMIT 1");
        return new Ready(staff, host.CreateClient(), tableId!, productId);
    }

    /// <summary>
    /// Sends one request and returns the status and the parsed JSON body. The session header is
    /// added only when a session is given.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpClient client, HttpMethod method, string path, object? body = null, string? session = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (session is not null) request.Headers.Add("X-Qr-Session", session);
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, as in the 204 reply to a delete, yields a default JsonElement, so callers
        // must not read properties from it. Clone detaches the element from the parsed document so
        // the returned value stands on its own.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>QR codes for every table (auto-accept off) and the token of the given table.</summary>
    private static async Task<string> TableTokenAsync(Ready r, bool autoAccept = false)
    {
        // Null serviceUserId and menuId are sent explicitly. With autoAccept left false,
        // self-orders made with the token wait in the pending inbox.
        var (status, body) = await SendAsync(r.Staff, HttpMethod.Post, "/restaurant/qr-configs/bulk-tables",
            new { serviceUserId = (string?)null, menuId = (string?)null, autoAccept });
        Assert.Equal(HttpStatusCode.OK, status);
        // Single throws if the chosen table has no item or appears twice in the response.
        return body.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("tableId").GetString() == r.TableId)
            .GetProperty("token").GetString()!;
    }

    /// <summary>The guest scans the table's QR: the menu and the session it hands out.</summary>
    private static async Task<string> ScanAsync(Ready r, string token)
    {
        // Besides products, the menu response carries a new session, whose id later requests must
        // echo in the X-Qr-Session header.
        var (status, menu) = await SendAsync(r.Guest, HttpMethod.Get, $"/public/restaurant/menu?token={token}");
        Assert.Equal(HttpStatusCode.OK, status);
        return menu.GetProperty("session").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// One line of the seeded product at quantity 2000, which gives the 2500 total asserted later.
    /// clientRequestId is optional and passed only by the inbox test.
    /// </summary>
    private static object Order(string productId, string? clientRequestId = null) =>
        new { customerName = (string?)null, note = (string?)null, clientRequestId, lines = new[] { new { productId, quantity = 2000, note = (string?)null } } };

    [Fact]
    public async Task Qr_codes_are_made_for_every_table_once_and_a_tables_token_reads_the_menu_and_its_version()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);

        // The bulk call is made twice. The first creates a code for each of the two tables and the
        // second creates none, as asserted below.
        var (_, first) = await SendAsync(r.Staff, HttpMethod.Post, "/restaurant/qr-configs/bulk-tables", new { autoAccept = true });
        var (_, second) = await SendAsync(r.Staff, HttpMethod.Post, "/restaurant/qr-configs/bulk-tables", new { autoAccept = true });
        var token = first.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("tableId").GetString() == r.TableId).GetProperty("token").GetString();
        var (menuStatus, menu) = await SendAsync(r.Guest, HttpMethod.Get, $"/public/restaurant/menu?token={token}");
        var (_, version) = await SendAsync(r.Guest, HttpMethod.Get, $"/public/restaurant/menu/version?token={token}");
        // A well-formed 32-character hex token that was never issued must give 404 with the
        // QR_INVALID code.
        var (wrongStatus, wrong) = await SendAsync(r.Guest, HttpMethod.Get, "/public/restaurant/menu?token=0123456789abcdef0123456789abcdef");

        Assert.Equal((2, 0), (first.GetProperty("created").GetInt32(), second.GetProperty("created").GetInt32()));
        Assert.Equal(HttpStatusCode.OK, menuStatus);
        Assert.Equal("Ayran", menu.GetProperty("products")[0].GetProperty("displayName").GetString());
        // The version endpoint must return the same value as the menu's digest for the same token.
        Assert.Equal(menu.GetProperty("digest").GetString(), version.GetProperty("version").GetString());
        Assert.Equal((HttpStatusCode.NotFound, "QR_INVALID"), (wrongStatus, wrong.GetProperty("code").GetString()));
        using var conn = host.OpenDb();
        // Two live config rows after two bulk calls confirm that the repeat call added no
        // duplicates.
        Assert.Equal(2L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM restaurant_qr_configs WHERE deleted_at IS NULL"));
    }

    [Fact]
    public async Task A_self_order_from_a_tables_qr_waits_in_the_inbox_and_once_accepted_is_on_the_tables_check()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        var token = await TableTokenAsync(r);
        var session = await ScanAsync(r, token);

        // The session id from the scan is sent in the header. Without it the order is refused, as
        // the session test shows.
        var (ordered, order) = await SendAsync(r.Guest, HttpMethod.Post, $"/public/restaurant/self-order?token={token}", Order(r.ProductId, "istek-1"), session);
        var checkId = order.GetProperty("checkId").GetString();
        var (_, pending) = await SendAsync(r.Staff, HttpMethod.Get, "/restaurant/qr-orders/pending");
        // The accept endpoint takes an empty JSON body and is keyed by the check id that the
        // self-order returned.
        var (accepted, accept) = await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/qr-orders/{checkId}/accept", new { });

        Assert.Equal((HttpStatusCode.OK, "Received"), (ordered, order.GetProperty("status").GetString()));
        var inbox = pending.GetProperty("checks").EnumerateArray().Single();
        // The inbox row uses snake_case field names, unlike the camelCase of the other responses.
        Assert.Equal((checkId, r.TableId, 2500L), (inbox.GetProperty("check_id").GetString(), inbox.GetProperty("table_id").GetString(), inbox.GetProperty("total").GetInt64()));
        Assert.Equal((HttpStatusCode.OK, true), (accepted, accept.GetProperty("accepted").GetBoolean()));
        using var conn = host.OpenDb();
        var line = await conn.QuerySingleAsync<(string TableId, string Source, string Kitchen, long Total)>("""
            SELECT c.table_id, l.line_source, l.kitchen_status, c.grand_total
              FROM restaurant_check_lines l JOIN restaurant_checks c ON c.id = l.check_id WHERE c.id=@Id
            """, new { Id = checkId });
        // After acceptance the line is marked as coming from QR and its kitchen status is Sent.
        // The check total stays 2500.
        Assert.Equal((r.TableId, "QR", "Sent", 2500L), line);
    }

    [Fact]
    public async Task A_guest_calls_the_waiter_from_the_tables_qr()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        var token = await TableTokenAsync(r);
        var session = await ScanAsync(r, token);

        // The first call sends a lower-case kind. The response reports the kind upper-cased and
        // not already pending.
        var (status, body) = await SendAsync(r.Guest, HttpMethod.Post, $"/public/restaurant/service-call?token={token}", new { kind = "waiter", note = "Su" }, session);
        // Repeating the call with the upper-case kind reports alreadyPending, so the two spellings
        // are treated as the same pending call.
        var (_, again) = await SendAsync(r.Guest, HttpMethod.Post, $"/public/restaurant/service-call?token={token}", new { kind = "WAITER", note = "Su" }, session);

        Assert.Equal((HttpStatusCode.OK, "WAITER", false, true),
            (status, body.GetProperty("kind").GetString(), body.GetProperty("alreadyPending").GetBoolean(), again.GetProperty("alreadyPending").GetBoolean()));
        using var conn = host.OpenDb();
        Assert.Equal("WAITER", await conn.ExecuteScalarAsync<string>("SELECT service_call_kind FROM restaurant_tables WHERE id=@Id", new { Id = r.TableId }));
        // Only one SERVICE_CALLED event is stored, so the repeated call added no event.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM restaurant_table_events WHERE table_id=@Id AND event_type='SERVICE_CALLED'", new { Id = r.TableId }));
    }

    [Fact]
    public async Task A_self_order_without_the_session_the_menu_hands_out_is_refused_and_writes_nothing()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        var token = await TableTokenAsync(r);
        // The scan runs so the token has been read, but the session it hands out is thrown away on
        // purpose.
        await ScanAsync(r, token);

        var (missing, body) = await SendAsync(r.Guest, HttpMethod.Post, $"/public/restaurant/self-order?token={token}", Order(r.ProductId));
        // Thirty-two 'a' characters make a session id that was never issued. This gives a
        // different reason, SESSION_EXPIRED, from the SESSION_REQUIRED returned when the header is
        // missing.
        var (forged, forgedBody) = await SendAsync(r.Guest, HttpMethod.Post, $"/public/restaurant/self-order?token={token}", Order(r.ProductId), new string('a', 32));

        Assert.Equal((HttpStatusCode.Unauthorized, "SESSION_REQUIRED"), (missing, body.GetProperty("reason").GetString()));
        Assert.Equal((HttpStatusCode.Unauthorized, "SESSION_EXPIRED"), (forged, forgedBody.GetProperty("reason").GetString()));
        using var conn = host.OpenDb();
        // No check row exists, so neither refused request wrote anything.
        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM restaurant_checks"));
    }

    [Fact]
    public async Task The_qr_settings_and_a_hall_menu_with_its_category_name_are_what_the_tables_menu_shows()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        string hallId, categoryId = Ulid.NewUlid();
        // The block disposes this connection before the HTTP calls begin.
        using (var conn = host.OpenDb())
        {
            hallId = (await conn.ExecuteScalarAsync<string>("SELECT hall_id FROM restaurant_tables WHERE id=@Id", new { Id = r.TableId }))!;
            // INSERT ... SELECT takes the tenant id from the single tenants row.
            await conn.ExecuteAsync("INSERT INTO categories (id, tenant_id, name) SELECT @Id, id, 'İçecek' FROM tenants", new { Id = categoryId });
            // The statement has no WHERE clause, so it moves every product, here only the seeded
            // one, into the new category.
            await conn.ExecuteAsync("UPDATE products SET category_id=@Id", new { Id = categoryId });
        }
        var token = await TableTokenAsync(r);

        // The base URL is sent with a trailing slash, and the assertion below expects it stored
        // without one.
        var (put, _) = await SendAsync(r.Staff, HttpMethod.Put, "/restaurant/qr-settings", new { baseUrl = "https://qr.lokanta.test/", sessionHours = 4, pendingSlaMinutes = 10 });
        var (_, settings) = await SendAsync(r.Staff, HttpMethod.Get, "/restaurant/qr-settings");
        // This menu is not the default and is tied only to the table's hall. The guest menu
        // showing its name therefore shows that the hall link selects it. The category display
        // name replaces the stored category name.
        var (saved, menu) = await SendAsync(r.Staff, HttpMethod.Put, "/restaurant/qr-menus", new
        {
            name = "Bahçe Menüsü", isDefault = false, isActive = true, hallIds = new[] { hallId },
            items = new[] { new { productId = r.ProductId, sortOrder = 1, isVisible = true } },
            categories = new[] { new { categoryId, sortOrder = 0, displayName = "Soğuk İçecekler" } },
        });
        var (_, read) = await SendAsync(r.Staff, HttpMethod.Get, $"/restaurant/qr-menus/{menu.GetProperty("id").GetString()}");
        var (_, guest) = await SendAsync(r.Guest, HttpMethod.Get, $"/public/restaurant/menu?token={token}");

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (put, saved));
        Assert.Equal(("https://qr.lokanta.test", 4, 10), (settings.GetProperty("baseUrl").GetString(),
            settings.GetProperty("sessionHours").GetInt32(), settings.GetProperty("pendingSlaMinutes").GetInt32()));
        Assert.Equal(hallId, read.GetProperty("hallIds")[0].GetString());
        Assert.Equal(("Bahçe Menüsü", "Soğuk İçecekler"),
            (guest.GetProperty("menuName").GetString(), guest.GetProperty("categories")[0].GetProperty("name").GetString()));
        // The guest menu read happens after the settings change, so the session it hands out must
        // use the new four-hour lifetime. The bounds allow for the time the test itself takes.
        var expires = DateTimeOffset.Parse(guest.GetProperty("session").GetProperty("expiresAt").GetString()!);
        Assert.InRange(expires - DateTimeOffset.UtcNow, TimeSpan.FromHours(3.9), TimeSpan.FromHours(4));
    }

    [Fact]
    public async Task A_closed_checks_lines_payments_voids_and_who_did_them_show_in_table_history_and_its_timeline_is_queued_for_the_cloud()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        // This opens a table check through the staff API, not through QR. Its id is taken from the
        // nested check object.
        var (_, opened) = await SendAsync(r.Staff, HttpMethod.Post, "/restaurant/checks", new { clientRequestId = Ulid.NewUlid(), checkType = "Table", tableId = r.TableId, guestCount = 2 });
        var id = opened.GetProperty("check").GetProperty("id").GetString()!;
        await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/lines", new { clientRequestId = Ulid.NewUlid(), productId = r.ProductId, quantity = 2000 });
        // A second one-piece line is added, and its note marks it so its id can be found in the
        // database for the void.
        var (_, voidable) = await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/lines", new { clientRequestId = Ulid.NewUlid(), productId = r.ProductId, quantity = 1000, note = "iptal" });
        string lineId;
        using (var conn = host.OpenDb())
            lineId = (await conn.ExecuteScalarAsync<string>("SELECT id FROM restaurant_check_lines WHERE check_id=@Id AND note='iptal'", new { Id = id }))!;
        // The line is voided with a reason and rowVersion 1, leaving the two-piece line's 2500 as
        // what the payment below covers.
        var (voided, _) = await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/lines/{lineId}/void", new { clientRequestId = Ulid.NewUlid(), reason = "Yanlış sipariş", rowVersion = 1 });
        await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/send-to-kitchen", new { clientRequestId = Ulid.NewUlid() });
        // Tendered and applied amounts of 2500 with no change settle the check exactly, so close
        // can succeed.
        await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/payments", new { clientRequestId = Ulid.NewUlid(), method = "CASH", tenderedAmount = 2500, appliedAmount = 2500, changeAmount = 0 });
        var (closed, _) = await SendAsync(r.Staff, HttpMethod.Post, $"/restaurant/checks/{id}/close", new { clientRequestId = Ulid.NewUlid() });
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (voided, closed));

        const string history = "/restaurant/reports/table-history";
        var (tablesStatus, tables) = await SendAsync(r.Staff, HttpMethod.Get, $"{history}/tables");
        var (_, checks) = await SendAsync(r.Staff, HttpMethod.Get, $"{history}/tables/{r.TableId}/checks");
        var (_, detail) = await SendAsync(r.Staff, HttpMethod.Get, $"{history}/checks/{id}");
        var (_, movements) = await SendAsync(r.Staff, HttpMethod.Get, $"{history}/movements?tableId={r.TableId}");

        Assert.Equal(HttpStatusCode.OK, tablesStatus);
        // One closed check totalling 2500 confirms that the voided line is left out of the table's
        // amount.
        Assert.Equal((1L, 2500L), (tables.GetProperty("summary").GetProperty("totalChecks").GetInt64(), tables.GetProperty("summary").GetProperty("totalAmount").GetInt64()));
        Assert.Equal(id, checks.GetProperty("lastClosedId").GetString());
        var summary = detail.GetProperty("check");
        Assert.Equal(("Closed", 1L, "Deniz Yılmaz", "Deniz Yılmaz"), (summary.GetProperty("status").GetString(), summary.GetProperty("voidCount").GetInt64(),
            summary.GetProperty("openedByName").GetString(), summary.GetProperty("closedByName").GetString()));
        Assert.Equal(2500L, summary.GetProperty("payments")[0].GetProperty("amount").GetInt64());
        // The lines keep their order of entry: the kept line is first and the voided line second.
        Assert.Equal(new[] { false, true }, detail.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("voided").GetBoolean()).ToArray());
        var voidEvent = movements.GetProperty("items").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "LINE_VOIDED");
        Assert.Equal(("Deniz Yılmaz", "Yanlış sipariş"), (voidEvent.GetProperty("userName").GetString(), voidEvent.GetProperty("reason").GetString()));

        using var db = host.OpenDb();
        // The check's tenant, branch, terminal, opener and row version are read so the publisher
        // can be called in that scope and the outbox id can be derived.
        var c = await db.QuerySingleAsync<(string TenantId, string BranchId, string TerminalId, long RowVersion, string UserId)>(
            "SELECT tenant_id, branch_id, terminal_id, row_version, opened_by_user_id FROM restaurant_checks WHERE id=@Id", new { Id = id });
        var publisher = host.Services.GetRequiredService<TableHistoryCloudPublisher>();
        // The publisher is called twice at the same moment. The first call writes one outbox event
        // and the second writes none, so a closed check is published once for a given row version.
        var written = await publisher.PublishDueAsync(new AuthenticatedScope(c.TenantId, c.BranchId, c.TerminalId, "", c.UserId), DateTimeOffset.UtcNow, CancellationToken.None);
        var again = await publisher.PublishDueAsync(new AuthenticatedScope(c.TenantId, c.BranchId, c.TerminalId, "", c.UserId), DateTimeOffset.UtcNow, CancellationToken.None);
        Assert.Equal((1, 0), (written, again));
        // EventId derives the outbox row id from the check id and its row version, so the queued
        // event can be fetched directly.
        var queued = await db.QuerySingleAsync<(string EventType, string Payload)>("SELECT event_type, payload_json FROM outbox_events WHERE id=@Id",
            new { Id = TableHistoryCloudPublisher.EventId(id, c.RowVersion) });
        Assert.Equal("RestaurantCheckTimelinePublished", queued.EventType);
        Assert.Contains("LINE_VOIDED", queued.Payload);
    }

    [Fact]
    public async Task A_suggestion_saved_as_disabled_can_be_enabled_again_and_deleted()
    {
        using var host = new LocalCoreHost();
        var r = await ReadyAsync(host);
        // The rule builder sends a null id to create a new suggestion and an existing id to update
        // that same suggestion.
        object Rule(string? id, bool isActive) =>
            new { id, triggerType = "ALWAYS", suggestedProductIds = new[] { r.ProductId }, title = "Yanında", isActive };

        // The rule is created as disabled. Its id is reused for the enable, disable and delete
        // steps that follow.
        var (_, saved) = await SendAsync(r.Staff, HttpMethod.Put, "/restaurant/qr-suggestions", Rule(null, false));
        var id = saved.GetProperty("id").GetString();
        var (enabled, body) = await SendAsync(r.Staff, HttpMethod.Put, "/restaurant/qr-suggestions", Rule(id, true));
        var (disabled, _) = await SendAsync(r.Staff, HttpMethod.Put, "/restaurant/qr-suggestions", Rule(id, false));
        var (deleted, _) = await SendAsync(r.Staff, HttpMethod.Delete, $"/restaurant/qr-suggestions/{id}");

        Assert.Equal(HttpStatusCode.OK, enabled);
        Assert.True(body.GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, disabled);
        // Delete answers 204 with an empty body, which SendAsync returns as a default element.
        Assert.Equal(HttpStatusCode.NoContent, deleted);
    }
}
