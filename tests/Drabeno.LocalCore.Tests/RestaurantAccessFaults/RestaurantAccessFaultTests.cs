/*
 * Drives the program over HTTP to check three restaurant access rules. First, a handheld that is
 * paired and signed in loses both its bearer token and its refresh token once the back office
 * deletes the device. Second, the waiter and field-sales LAN switches, set through the daily admin
 * login, report listening only after a new host starts on the same data folder. Third, the cancel
 * reason, ikram reason and product modifier routes answer. Each test builds its own LocalCoreHost,
 * so the tests share no state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.LocalCore.Tests.StockLots;
using Drabeno.LocalCore.Tests.Tenancy;

namespace Drabeno.LocalCore.Tests.RestaurantAccessFaults;

/// <summary>A revoked handheld's session, the back office's LAN switches and the restaurant's read policies, through the program's routes.</summary>
public sealed class RestaurantAccessFaultTests
{
    /// <summary>
    /// The restart test hands this value to the host as DRABENO_DAILY_ADMIN_SECRET, and
    /// DailyAdminAsync derives its login password from the same value, so the two uses must stay in
    /// step.
    /// </summary>
    private const string DailySecret = "gunluk-anahtar";

    /// <summary>
    /// Activation body for a restaurant with two tables; its admin credentials come from
    /// FirstSetup, so the handheld login below can reuse them.
    /// </summary>
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    [Fact]
    public async Task A_revoked_handhelds_session_is_refused_and_not_renewed()
    {
        // This host starts with Waiter:LanEnabled switched on, before any handheld route is
        // called.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Waiter:LanEnabled"] = "true" });
        var admin = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        // The signed-in admin asks for a pairing code, and a fresh unauthenticated client then
        // pairs with it to receive the device id and secret it must present at login.
        var code = (await StockLotReportTests.SendAsync(admin, HttpMethod.Post, "/handheld/pairing-codes", new { name = "Salon el terminali" })).GetProperty("code").GetString();
        var device = host.CreateClient();
        var paired = await StockLotReportTests.SendAsync(device, HttpMethod.Post, "/handheld/pair", new { code, deviceName = "PAX A920", appVersion = "1.0.0" });
        var deviceId = paired.GetProperty("deviceId").GetString();
        // Login needs both the device credentials from pairing and a user's credentials; the reply
        // carries the access token and refresh token kept below.
        var login = await StockLotReportTests.SendAsync(device, HttpMethod.Post, "/handheld/auth/login", new
        {
            deviceId, deviceSecret = paired.GetProperty("deviceSecret").GetString(),
            username = FirstSetup.AdminUsername, password = FirstSetup.AdminPassword,
        });
        // The refresh token is captured before the revocation, so the later renewal uses a token
        // that was valid when it was issued.
        var refresh = new { refreshToken = login.GetProperty("refreshToken").GetString() };
        device.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());

        // The order matters: a read while the device is live, then the delete, then the same token
        // again and a refresh. The 200 and the 401 therefore differ only by the revocation.
        var before = await device.GetAsync("/restaurant/floor-state");
        var revoked = await admin.DeleteAsync($"/handheld/devices/{deviceId}");
        var after = await device.GetAsync("/restaurant/floor-state");
        var renewed = await device.PostAsJsonAsync("/auth/refresh", refresh);

        Assert.Equal(HttpStatusCode.OK, before.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, revoked.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, after.StatusCode);
        Assert.Equal("REFRESH_INVALID", (await renewed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    private static async Task<HttpClient> DailyAdminAsync(LocalCoreHost host)
    {
        await host.StartedAsync();
        var daily = host.CreateClient();
        // Logs in with the password derived from DailySecret and sets the returned access token as
        // the bearer for every later call on this client.
        var login = await daily.PostAsJsonAsync("/auth/login", new { username = "", password = ContentAndFirmAddressTests.DailyPassword(DailySecret) });
        daily.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        return daily;
    }

    /// <summary>
    /// Returns one tuple per route in a fixed order, waiter first and then field sales, each
    /// holding configuredEnabled, listeningNow and restartRequired.
    /// </summary>
    private static async Task<(bool Configured, bool Listening, bool Restart)[]> StatusesAsync(HttpClient daily)
    {
        var statuses = new List<(bool, bool, bool)>();
        foreach (var url in new[] { "/waiter-access/status", "/field-sales-access/status" })
        {
            var status = await daily.GetFromJsonAsync<JsonElement>(url);
            statuses.Add((status.GetProperty("configuredEnabled").GetBoolean(), status.GetProperty("listeningNow").GetBoolean(),
                status.GetProperty("restartRequired").GetBoolean()));
        }
        return statuses.ToArray();
    }

    [Fact]
    public async Task The_waiter_and_field_sales_lan_switches_open_their_listeners_after_a_restart()
    {
        var settings = new Dictionary<string, string> { ["DRABENO_DAILY_ADMIN_SECRET"] = DailySecret };
        // A fresh temp folder shared by both hosts, so the second start reads the switches the
        // first one saved.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        (bool, bool, bool)[] before;
        using (var first = new LocalCoreHost(dataDir, settings))
        {
            await FirstSetup.ActivateAsync(first);
            var daily = await DailyAdminAsync(first);
            // Both switches are read before they are turned on, and each PUT must succeed or the
            // test stops there.
            before = await StatusesAsync(daily);
            (await daily.PutAsJsonAsync("/waiter-access/master", new { enabled = true })).EnsureSuccessStatusCode();
            (await daily.PutAsJsonAsync("/field-sales-access/master", new { enabled = true })).EnsureSuccessStatusCode();
        }

        // The listeners are bound at start, so the switches take effect on the next one.
        using var host = new LocalCoreHost(dataDir, settings);
        var after = await StatusesAsync(await DailyAdminAsync(host));

        Assert.Equal(new[] { (false, false, false), (false, false, false) }, before);
        // After the restart each switch is configured, is listening and no longer asks for a
        // restart.
        Assert.Equal(new[] { (true, true, false), (true, true, false) }, after);
    }

    [Fact]
    public async Task The_cancel_and_ikram_reasons_and_a_products_modifiers_are_read()
    {
        using var host = new LocalCoreHost();
        var admin = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        var product = await StockLotReportTests.ProductAsync(admin, "Ayran", 0);

        // Each route is checked on its own, and the failure message names the URL, the numeric
        // status and the body, so a failing route is identified.
        foreach (var url in new[] { "/restaurant/cancel-reasons", "/restaurant/ikram-reasons", $"/restaurant/products/{product}/modifiers" })
        {
            var response = await admin.GetAsync(url);
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        }
    }
}
