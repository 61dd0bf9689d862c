/*
 * Exercises the two field apps end to end through LocalCore's HTTP routes. Each test signs in the
 * setup admin and issues a one-time pairing code. A fresh client pairs with that code and takes
 * the device secret it gets back. It then signs in with that secret, calls the working routes and
 * checks how the back office sees the result. The handheld test also checks that a reused code and
 * a wrong secret are turned away. The courier test checks that a code that was never issued is
 * turned away and that a delivered dispatch drops off the phone's list.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.FieldSales;

public sealed class HandheldCourierAppTests
{
    /// <summary>
    /// Posts the body as JSON and fails the test on any non-success status. The failure message
    /// carries the URL, the numeric status and the raw response text. Returns the parsed JSON so
    /// callers can read ids and secrets from it.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        // The body is read as a string only when building the message, which keeps the real server
        // error in the test output.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The whole handheld path runs in one sequence: pair with a code, sign in with the device
    /// secret plus user credentials, look up a product by barcode, then open, freeze and fill a
    /// count session. All assertions come at the end, so every step runs before any result is
    /// checked.
    /// </summary>
    [Fact]
    public async Task A_paired_handheld_signs_in_reads_a_product_by_barcode_and_sends_a_stock_count_while_an_unpaired_one_is_refused()
    {
        // The handheld pairs over the waiter LAN listener; the test server binds no port of its own.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Waiter:LanEnabled"] = "true", ["Waiter:Port"] = "17791",
        });
        var admin = await FirstSetup.SignedInAsync(host);
        var product = (await PostAsync(admin, "/backoffice/products", new
        {
            name = "Çay 1 kg", unit = "adet", isWeighted = false, purchasePrice = 9000L, salePrice = 15000L,
            vatRateBp = 100, taxMode = "Inclusive", criticalStock = 0L, openingStock = 4_000L, barcodes = new[] { "8690001112226" },
        })).GetProperty("productId").GetString();
        // The code returned here is the only thing the device needs to pair. The admin client
        // keeps its own session.
        var code = (await PostAsync(admin, "/handheld/pairing-codes", new { name = "Depo el terminali" })).GetProperty("code").GetString();

        var device = host.CreateClient();
        var pairRequest = new { code, deviceName = "PAX A920", appVersion = "1.0.0", ip = "10.0.0.40", pavoSerial = "PV123" };
        var paired = await PostAsync(device, "/handheld/pair", pairRequest);
        // The exact request that just succeeded is sent again without the asserting helper. Its
        // 400 status is checked at the end to show that a pairing code works only once.
        var again = await device.PostAsJsonAsync("/handheld/pair", pairRequest);
        var deviceId = paired.GetProperty("deviceId").GetString();
        var secret = paired.GetProperty("deviceSecret").GetString();
        // A wrong device secret alongside valid admin credentials must still give 401. This shows
        // that sign-in checks the device secret and not just the user.
        var refused = await device.PostAsJsonAsync("/handheld/auth/login",
            new { deviceId, deviceSecret = "yanlis", username = FirstSetup.AdminUsername, password = FirstSetup.AdminPassword });

        var login = await PostAsync(device, "/handheld/auth/login",
            new { deviceId, deviceSecret = secret, username = FirstSetup.AdminUsername, password = FirstSetup.AdminPassword });
        // From here on the device calls back-office routes as a bearer of the handheld access
        // token. It no longer uses the device secret.
        device.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        var read = await device.GetFromJsonAsync<JsonElement>("/products/by-barcode/8690001112226");
        var warehouse = (await device.GetFromJsonAsync<JsonElement>("/backoffice/warehouses")).GetProperty("items")[0].GetProperty("id").GetString();
        // The request is built by hand instead of through PostAsync because it must carry an
        // Idempotency-Key header. A fresh ULID is used on every run.
        using var post = new HttpRequestMessage(HttpMethod.Post, "/backoffice/count-sessions")
        {
            Content = JsonContent.Create(new { warehouseId = warehouse, scopeKind = "PRODUCT_LIST", scopeRef = (string?)null, productIds = new[] { product }, note = "el terminali" }),
        };
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var count = await (await device.SendAsync(post)).Content.ReadFromJsonAsync<JsonElement>();
        var countId = count.GetProperty("id").GetString();
        // The session is frozen before its lines are read. The lines' expectedQuantity is then
        // compared with the 4_000 opening stock given when the product was created.
        await PostAsync(device, $"/backoffice/count-sessions/{countId}/freeze", new { });
        var line = (await device.GetFromJsonAsync<JsonElement>($"/backoffice/count-sessions/{countId}")).GetProperty("lines")[0];
        // One counted quantity of 3_000 is sent for the single line. The admin reads it back at
        // the end, so the count is checked from the back-office side as well.
        await PostAsync(device, $"/backoffice/count-sessions/{countId}/entries",
            new { entries = new[] { new { lineId = line.GetProperty("id").GetString(), countedQuantity = 3_000L } } });
        var devices = await admin.GetFromJsonAsync<JsonElement>("/handheld/devices");

        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains(product!, read.GetRawText());
        Assert.Equal(4_000L, line.GetProperty("expectedQuantity").GetInt64());
        // Exactly one device must be listed. Its id, ACTIVE status and the pavoSerial sent at
        // pairing are compared together as one tuple.
        var listed = Assert.Single(devices.EnumerateArray());
        Assert.Equal((deviceId, "ACTIVE", "PV123"), (listed.GetProperty("id").GetString(), listed.GetProperty("status").GetString(), listed.GetProperty("pavoSerial").GetString()));
        Assert.Contains(3_000L, (await admin.GetFromJsonAsync<JsonElement>($"/backoffice/count-sessions/{countId}"))
            .GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("countedQuantity").GetInt64()));
    }

    /// <summary>
    /// The courier phone flow runs in order: pair with the code and a PIN, unlock with the PIN to
    /// get a JWT, list its dispatches, depart, send a location, then deliver. A code that was never
    /// issued is refused.
    /// </summary>
    [Fact]
    public async Task A_paired_courier_phone_lists_its_delivery_picks_it_up_sends_its_location_and_delivers_it_while_a_wrong_code_is_refused()
    {
        using var host = new LocalCoreHost();
        var admin = await FirstSetup.SignedInAsync(host);
        await PostAsync(admin, "/couriers", new { name = "Ali Kurye", phone = "05321234567" });
        var courierId = (await admin.GetFromJsonAsync<JsonElement>("/couriers")).GetProperty("items")[0].GetProperty("id").GetString();
        // Dispatch must be switched on in the courier settings before the courier flow is
        // exercised.
        Assert.True((await admin.PutAsJsonAsync("/courier-settings", new { dispatchEnabled = true })).IsSuccessStatusCode);
        // The delivery handed to the courier at the counter (the back office's part, not the app's).
        var dispatchId = Ulid.NewUlid();
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            // One row is inserted for each branch, taking tenant_id and branch id from branches.
            // After first setup there is one branch, so exactly one Assigned dispatch for this
            // courier exists. The Assert.Single at the end depends on that.
            await conn.ExecuteAsync("""
                INSERT INTO courier_dispatches (id, tenant_id, branch_id, source_type, source_id, courier_id, delivery_status,
                    collection_owner, amount_due, dispatched_at, created_at, updated_at)
                SELECT @dispatchId, tenant_id, id, 'Manual', 'M-1', @courierId, 'Assigned', 'STORE', 25000, @now, @now, @now FROM branches
                """, new { dispatchId, courierId, now = DateTimeOffset.UtcNow });
        }
        var code = (await PostAsync(admin, $"/couriers/{courierId}/app-pairing-codes", new { })).GetProperty("code").GetString();

        var phone = host.CreateClient();
        // "00000000" is not the issued code, so pairing gives 400 even with a PIN.
        var wrong = await phone.PostAsJsonAsync("/courier-app/pair", new { code = "00000000", pin = "4321" });
        var paired = await PostAsync(phone, "/courier-app/pair", new { code, pin = "4321", deviceName = "Ali'nin telefonu" });
        var secret = paired.GetProperty("deviceSecret").GetString();
        // Before unlock the Courier scheme carries code:secret. Unlock with the same PIN returns a
        // JWT. After that the header becomes code:secret:jwt, and every later call uses it.
        phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Courier", $"{code}:{secret}");
        var jwt = (await PostAsync(phone, "/courier-app/unlock", new { pin = "4321" })).GetProperty("jwt").GetString();
        phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Courier", $"{code}:{secret}:{jwt}");

        var mine = await phone.GetFromJsonAsync<JsonElement>("/courier-app/dispatches");
        // Depart and deliver each get a new clientRequestId, so the two state changes are separate
        // requests.
        await PostAsync(phone, $"/courier-app/dispatches/{dispatchId}/depart", new { clientRequestId = Ulid.NewUlid() });
        var location = await PostAsync(phone, "/courier-app/location", new { latitude = 38.43, longitude = 27.14, accuracyM = 12.0 });
        // The admin reads the locations right after the phone posts one. Exactly one entry must
        // come back, carrying this courier's id.
        var seen = await admin.GetFromJsonAsync<JsonElement>("/courier-locations");
        await PostAsync(phone, $"/courier-app/dispatches/{dispatchId}/deliver", new { clientRequestId = Ulid.NewUlid() });
        // After delivery the phone's dispatch list must be empty. This shows that delivered
        // dispatches are filtered out of the courier's own list.
        var left = await phone.GetFromJsonAsync<JsonElement>("/courier-app/dispatches");

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(dispatchId, Assert.Single(mine.EnumerateArray()).GetProperty("id").GetString());
        Assert.True(location.GetProperty("recorded").GetBoolean());
        Assert.Equal(courierId, Assert.Single(seen.GetProperty("locations").EnumerateArray()).GetProperty("courierId").GetString());
        Assert.Empty(left.EnumerateArray());
    }
}
