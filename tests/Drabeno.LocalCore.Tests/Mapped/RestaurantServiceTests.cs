/*
 * Integration tests for restaurant routes, run against a LocalCoreHost activated as a restaurant
 * with two tables. Each test builds its own host, gets a signed-in client and a product through
 * PosTests.ReadyAsync with RestaurantActivation, then drives recipes and production, the waitlist,
 * check merges, courier dispatches or online orders over HTTP. PostOkAsync and OpenCheckAsync wrap
 * the repeated steps: the first fails the test with the path and body on any non-success answer,
 * the second opens a check and adds one line to it. Some results are checked in the database
 * through OpenDb, and the last test narrows role permissions by SQL before signing in again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Mapped;

/// <summary>Restaurant jobs that Program now maps or that the new tables let run: recipes and production, the
/// waitlist, check merges, courier dispatches and online orders with their product mapping.</summary>
public sealed class RestaurantServiceTests
{
    /// <summary>
    /// Activation payload passed to PosTests.ReadyAsync; industryType restaurant and
    /// restaurantTableCount 2 give the merge test its two tables, and the admin credentials come
    /// from FirstSetup so its login helper still matches.
    /// </summary>
    internal static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    /// <summary>
    /// Drops the middle value that PosTests.ReadyAsync returns and keeps the client and the product
    /// id these tests use.
    /// </summary>
    private static async Task<(HttpClient Client, string ProductId)> ReadyAsync(LocalCoreHost host)
    {
        var (client, _, productId) = await PosTests.ReadyAsync(host, RestaurantActivation);
        return (client, productId);
    }

    /// <summary>
    /// Posts JSON and returns the parsed answer, failing the test on any non-success status.
    /// </summary>
    private static async Task<JsonElement> PostOkAsync(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        // The body is read as text once so it can serve both as the failure message and as the
        // parsed result.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, path + " " + text);
        // The text already read is parsed here; a success answer without a JSON body would throw
        // at this point.
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Opens a check with fixed guest count, customer and address data, then adds one line of
    /// quantity 1000 of the given product; tableId is null for a delivery check.
    /// </summary>
    private static async Task<string> OpenCheckAsync(HttpClient client, string checkType, string? tableId, string productId)
    {
        var opened = await PostOkAsync(client, "/restaurant/checks", new
        {
            clientRequestId = Ulid.NewUlid(), checkType, tableId, guestCount = 2,
            customerName = "Ayşe Kaya", customerPhone = "05321234567", deliveryAddress = "Cumhuriyet Cad. 5",
        });
        // The new check's id is nested under check in the response.
        var id = opened.GetProperty("check").GetProperty("id").GetString()!;
        await PostOkAsync(client, $"/restaurant/checks/{id}/lines", new { clientRequestId = Ulid.NewUlid(), productId, quantity = 1000 });
        return id;
    }

    [Fact]
    public async Task A_recipe_is_saved_as_a_version_and_a_production_consumes_its_component()
    {
        using var host = new LocalCoreHost();
        // The product ReadyAsync created becomes the recipe's output.
        var (client, ayran) = await ReadyAsync(host);
        // A second product with an opening stock of 10000 is created to serve as the recipe's
        // component.
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Yoğurt", unit = "adet", isWeighted = false, purchasePrice = 300L, salePrice = 0L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        // Its id comes from productId in the create response.
        var yogurt = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        // The recipe lists a single component, so the production below is expected to consume
        // exactly one item.
        await PostOkAsync(client, $"/restaurant/products/{ayran}/recipe", new
        {
            name = "Ayran", yieldQty = 1000L, yieldUnit = "adet", portionCount = 1,
            items = new[] { new { componentProductId = yogurt, quantity = 500L, unit = "adet" } },
        });
        var versions = await client.GetFromJsonAsync<JsonElement>($"/restaurant/products/{ayran}/recipe/versions");
        // Production of 2000 units of the output, with its own clientRequestId.
        var produced = await PostOkAsync(client, "/restaurant/production",
            new { clientRequestId = Ulid.NewUlid(), outputProductId = ayran, outputQty = 2000L, unit = "adet" });

        // At least one saved version is all that is required after the recipe save.
        Assert.NotEmpty(versions.GetProperty("items").EnumerateArray());
        var consumed = Assert.Single(produced.GetProperty("consumed").EnumerateArray());
        // The one consumed item must be the component product, not the output.
        Assert.Equal(yogurt, consumed.GetProperty("componentProductId").GetString());
    }

    [Fact]
    public async Task A_guest_on_the_waitlist_is_listed_until_seated()
    {
        using var host = new LocalCoreHost();
        var (client, _) = await ReadyAsync(host);

        // A party of 4 with a quoted wait of 15 minutes; the new entry's id is read from the
        // answer.
        var id = (await PostOkAsync(client, "/restaurant/waitlist", new { customerName = "Ali Demir", partySize = 4, quotedWaitMinutes = 15 }))
            .GetProperty("id").GetString();
        // This list is taken while the guest still waits; it is asserted only after the status
        // change, but the JsonElement keeps this earlier read.
        var waiting = await client.GetFromJsonAsync<JsonElement>("/restaurant/waitlist");
        // Seating the guest is the only change between the two list reads.
        await PostOkAsync(client, $"/restaurant/waitlist/{id}/status", new { status = "Seated" });

        Assert.Equal("Ali Demir", Assert.Single(waiting.GetProperty("items").EnumerateArray()).GetProperty("customerName").GetString());
        // Once Seated, the guest no longer appears in the waitlist.
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/restaurant/waitlist")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Two_table_checks_are_merged_into_one_with_both_lines()
    {
        using var host = new LocalCoreHost();
        var (client, productId) = await ReadyAsync(host);
        using var conn = host.OpenDb();
        // Ordering by name fixes the order of the two tables, so target and source sit on
        // different tables.
        var tables = (await conn.QueryAsync<string>("SELECT id FROM restaurant_tables ORDER BY name")).ToList();
        var target = await OpenCheckAsync(client, "Table", tables[0], productId);
        var source = await OpenCheckAsync(client, "Table", tables[1], productId);

        // Merges the source check into the target check under a new clientRequestId.
        await PostOkAsync(client, $"/restaurant/checks/{target}/merge", new { clientRequestId = Ulid.NewUlid(), sourceCheckId = source });

        // Each check was opened with one line, so two lines on the target show that the source
        // line moved across.
        Assert.Equal(2L, await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id", new { Id = target }));
        // Exactly one row in the merge log records the merge.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM restaurant_check_merge_log"));
    }

    [Fact]
    public async Task A_courier_dispatch_of_a_delivery_check_is_created_departs_and_is_delivered()
    {
        using var host = new LocalCoreHost();
        var (client, productId) = await ReadyAsync(host);
        (await client.PutAsJsonAsync("/courier-settings", new { dispatchEnabled = true })).EnsureSuccessStatusCode();
        // A Delivery check is opened with no table, using the address OpenCheckAsync fills in.
        var checkId = await OpenCheckAsync(client, "Delivery", null, productId);
        var courier = await PostOkAsync(client, "/couriers", new { name = "Veli Kurye", phone = "05320000000" });
        // The id is taken from a top-level id or, failing that, from a nested courier object, so
        // either response shape works.
        var courierId = courier.TryGetProperty("id", out var cid) ? cid.GetString() : courier.GetProperty("courier").GetProperty("id").GetString();

        var dispatch = await PostOkAsync(client, "/courier-dispatches",
            new { clientRequestId = Ulid.NewUlid(), sourceType = "RestaurantCheck", sourceId = checkId, courierId });
        // The same two-shape lookup is applied to the dispatch id.
        var dispatchId = dispatch.TryGetProperty("id", out var did) ? did.GetString() : dispatch.GetProperty("dispatch").GetProperty("id").GetString();
        // The dispatch departs before it is delivered, each step with its own clientRequestId.
        await PostOkAsync(client, $"/courier-dispatches/{dispatchId}/depart", new { clientRequestId = Ulid.NewUlid() });
        // Delivery records 1250 collected in cash.
        await PostOkAsync(client, $"/courier-dispatches/{dispatchId}/deliver", new { clientRequestId = Ulid.NewUlid(), collectedCash = 1250L });

        var read = await client.GetFromJsonAsync<JsonElement>($"/courier-dispatches/{dispatchId}");
        // A plain text search for the quoted status anywhere in the dispatch JSON.
        Assert.Contains("\"Delivered\"", read.ToString());
    }

    [Fact]
    public async Task An_online_order_is_listed_and_its_item_is_mapped_to_a_product()
    {
        using var host = new LocalCoreHost();
        var (client, productId) = await ReadyAsync(host);

        // Configures the mock provider's connection with manual acceptance and every notification
        // off.
        var connection = await client.PutAsJsonAsync("/online/connections/mock", new
        {
            displayName = "Örnek pazar", isEnabled = true, providerStoreId = "S-1", autoAccept = false, defaultPrepMinutes = 20, integrationMode = "API",
            notifySound = false, notifyWindows = false, bringToFront = false,
        });
        // The response body is the failure message if the connection save is refused.
        Assert.True(connection.IsSuccessStatusCode, await connection.Content.ReadAsStringAsync());
        // The platform's commission (15 %) is snapshotted on each order.
        await PostOkAsync(client, "/online/connections/mock/commission", new { rateBp = 1500L, fixedMinor = 0L });
        // A test order is injected through the dev route with one item whose provider code P-77 is
        // mapped to no product yet.
        var order = await PostOkAsync(client, "/online/dev/test-order", new
        {
            orderId = "YS-1001", customerName = "Ayşe Kaya", deliveryAddress = "Cumhuriyet Cad. 5",
            items = new[] { new { productCode = "P-77", name = "Ayran", quantity = 1000L, unitPriceMinor = 1250L } },
        });
        // The orders list is read before the mapping, so the listing does not depend on it.
        var listed = await client.GetFromJsonAsync<JsonElement>("/online/orders");
        // Maps the provider's item code to the local product for the mock provider.
        var mapped = await client.PutAsJsonAsync("/online/product-map", new { providerCode = "mock", providerItemId = "P-77", productId });
        Assert.True(mapped.IsSuccessStatusCode, await mapped.Content.ReadAsStringAsync());

        Assert.Contains("YS-1001", listed.ToString());
        // The mapping read filtered to the mock provider must contain the product id.
        Assert.Contains(productId, (await client.GetFromJsonAsync<JsonElement>("/online/product-map?providerCode=mock")).ToString());
        // The order answer must carry a non-empty orderId.
        Assert.False(string.IsNullOrEmpty(order.GetProperty("orderId").GetString()));
    }

    [Fact]
    public async Task A_user_who_may_only_accept_online_orders_cannot_cancel_one_through_the_status_route()
    {
        using var host = new LocalCoreHost();
        var (client, _) = await ReadyAsync(host);
        var connection = await client.PutAsJsonAsync("/online/connections/mock", new
        {
            displayName = "Örnek pazar", isEnabled = true, providerStoreId = "S-1", autoAccept = false, defaultPrepMinutes = 20, integrationMode = "API",
            notifySound = false, notifyWindows = false, bringToFront = false,
        });
        Assert.True(connection.IsSuccessStatusCode, await connection.Content.ReadAsStringAsync());
        // An order injected the same way as in the previous test; only its orderId is kept.
        var orderId = (await PostOkAsync(client, "/online/dev/test-order", new
        {
            orderId = "YS-1002", customerName = "Ayşe Kaya", deliveryAddress = "Cumhuriyet Cad. 5",
            items = new[] { new { productCode = "P-77", name = "Ayran", quantity = 1000L, unitPriceMinor = 1250L } },
        })).GetProperty("orderId").GetString();
        // The stored status is read before and after the refused requests.
        const string StatusSql = "SELECT normalized_status FROM online_marketplace_orders WHERE id=@orderId";
        string? before;
        // The admin's role keeps only the view and accept permissions; a fresh sign-in carries just those.
        using (var conn = host.OpenDb())
        {
            // The status is read while the admin still holds full permissions.
            before = await conn.ExecuteScalarAsync<string>(StatusSql, new { orderId });
            // Removing the wildcard entry takes full access away from every role that had it.
            await conn.ExecuteAsync("DELETE FROM role_permissions WHERE permission='*'");
            // Pairs every role held by any user with the two permission names, so each such role
            // ends up with exactly view and accept.
            await conn.ExecuteAsync("""
                INSERT INTO role_permissions (role_id, permission)
                SELECT DISTINCT ur.role_id, p.permission FROM user_roles ur, (SELECT 'online.order.view' AS permission UNION SELECT 'online.order.accept') p
                """);
        }
        // A new client that carries no authorization header until the login below.
        var acceptOnly = host.CreateClient();
        var login = await FirstSetup.LoginAsync(acceptOnly);
        // The access token from the new login becomes this client's Bearer header.
        acceptOnly.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());

        // Cancelling and rejecting are both tried through the same status route.
        var cancelled = await acceptOnly.PostAsJsonAsync($"/online/orders/{orderId}/status", new { status = "CANCELLED" });
        var rejected = await acceptOnly.PostAsJsonAsync($"/online/orders/{orderId}/status", new { status = "REJECTED" });

        // Both requests are refused with 403 rather than a validation error.
        Assert.Equal(HttpStatusCode.Forbidden, cancelled.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, rejected.StatusCode);
        using var check = host.OpenDb();
        // The stored status equals the value read before, so neither refused request changed the
        // order.
        Assert.Equal(before, await check.ExecuteScalarAsync<string>(StatusSql, new { orderId }));
    }
}
