/*
 * Runs the owner, waiter and QR-menu paths through the gateway into a LocalCore host. PatronRig
 * sets up LocalCore with Patron enabled, a relay that lets it be reached by URL, and the gateway
 * itself. The owner's session rides on cookies the test client keeps, and changing requests must
 * echo the CSRF cookie value in the X-CSRF-Token header. One test makes a single route fail in the
 * gateway's LocalCore client pipeline. Another drives the gateway alone with a crafted remote
 * address, and one calls LocalCore directly with a request signed the way the gateway signs it.
 */
extern alias gateway;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.Patron.Shared;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.PatronGateway.Tests;

/// <summary>The owner's phone app, the waiter and the QR menu through the gateway into 026.</summary>
public sealed class PatronGatewayTests
{
    [Fact]
    public async Task Patron_enabled_here_seals_the_service_secret_and_the_gateway_reports_ready_with_it()
    {
        await using var rig = await PatronRig.StartAsync();

        // The sealed file under the Patron data folder must not hold the secret as plain text.
        var stored = await File.ReadAllTextAsync(Path.Combine(rig.PatronDataDir, "Secrets", "service-secret.dat"));
        Assert.DoesNotContain(rig.ServiceSecret, stored);

        var gateway = rig.Gateway.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await gateway.GetAsync("/health/live")).StatusCode);
        var ready = await gateway.GetFromJsonAsync<JsonElement>("/health/ready");
        Assert.True(ready.GetProperty("serviceSecretPresent").GetBoolean());
        // Ready reports both that the secret is present and that LocalCore answered through the
        // relay.
        Assert.True(ready.GetProperty("localCoreReachable").GetBoolean());
    }

    [Fact]
    public async Task The_owner_signs_in_reads_me_refreshes_changes_the_password_and_logs_out_through_the_gateway()
    {
        await using var rig = await PatronRig.StartAsync();
        var gateway = rig.Gateway.CreateClient();

        var wrong = await gateway.PostAsJsonAsync("/api/patron/auth/login", new { email = PatronRig.PatronEmail, password = "yanlis-sifre" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        await PatronRig.LoginAsync(gateway);
        var me = await gateway.GetFromJsonAsync<JsonElement>("/api/patron/auth/me");
        Assert.False(string.IsNullOrEmpty(me.GetProperty("patronUserId").GetString()));

        var refresh = await gateway.PostAsync("/api/patron/auth/refresh", null);
        Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
        // Refresh sets a new CSRF cookie, and its value is the one the password change must carry.
        var csrf = PatronRig.Csrf(refresh);

        var change = new { currentPassword = PatronRig.PatronPassword, newPassword = "Yeni-Sifre-2025" };
        var noCsrf = await gateway.PostAsJsonAsync("/api/patron/auth/change-password", change);
        // Without the header the change is refused with 403, even though the session cookie is
        // valid.
        Assert.Equal(HttpStatusCode.Forbidden, noCsrf.StatusCode);
        var changed = await gateway.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/api/patron/auth/change-password")
        {
            Content = JsonContent.Create(change), Headers = { { "X-CSRF-Token", csrf } },
        });
        Assert.True(changed.IsSuccessStatusCode, await changed.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await gateway.PostAsync("/api/patron/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await gateway.GetAsync("/api/patron/auth/me")).StatusCode);
        // A fresh client proves that the new password is the one now accepted.
        await PatronRig.LoginAsync(rig.Gateway.CreateClient(), "Yeni-Sifre-2025");
    }

    [Fact]
    public async Task Logout_all_that_does_not_reach_the_store_is_not_answered_as_done_and_the_other_device_stays_signed_in()
    {
        await using var rig = await PatronRig.StartAsync();
        // Only this client's LocalCore calls pass through StoreDownAt, so the other device's
        // client keeps the normal path.
        var gateway = rig.Gateway.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
                s.AddHttpClient<gateway::Drabeno.PatronGateway.LocalCoreClient>().AddHttpMessageHandler(() => new StoreDownAt("/internal/patron/auth/logout-all"))))
            .CreateClient();
        var csrf = await PatronRig.LoginAsync(gateway);
        var otherDevice = rig.Gateway.CreateClient();
        await PatronRig.LoginAsync(otherDevice);

        var logoutAll = await gateway.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/api/patron/auth/logout-all") { Headers = { { "X-CSRF-Token", csrf } } });
        // The failed forward is answered 503 rather than as done, and neither session is ended.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, logoutAll.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await otherDevice.GetAsync("/api/patron/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await gateway.GetAsync("/api/patron/auth/me")).StatusCode);
    }

    /// <summary>The store drops off the line for one route (the connection fails as when it is down).</summary>
    private sealed class StoreDownAt(string path) : DelegatingHandler
    {
        /// <summary>
        /// Throwing HttpRequestException for the one matching path mimics a refused connection;
        /// every other request goes on down the normal handler chain.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.AbsolutePath == path ? throw new HttpRequestException("Connection refused") : base.SendAsync(request, ct);
    }

    [Fact]
    public async Task A_client_that_does_not_come_through_the_tunnel_cannot_name_its_own_address_past_the_login_limit()
    {
        // This uses the gateway alone, with LocalCore set to a loopback port that nothing in the
        // test serves; only the limiter's answer matters here.
        await using var gateway = new WebApplicationFactory<gateway::Program>()
            .WithWebHostBuilder(b => b.UseSetting("LocalCore:BaseUrl", "http://127.0.0.1:9"));
        var statuses = new List<int>();
        for (var i = 1; i <= 11; i++)
        {
            // Each request claims a different client address in the header, while the real remote
            // address stays the same.
            var claimed = $"198.51.100.{i}";
            var http = await gateway.Server.SendAsync(c =>
            {
                c.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
                c.Request.Method = "POST";
                c.Request.Path = "/garson/auth/login";
                c.Request.Headers["CF-Connecting-IP"] = claimed;
            });
            statuses.Add(http.Response.StatusCode);
        }

        // If the claimed header chose the limiter's bucket, every request would count as a first
        // attempt. A final 429 shows that the real remote address is what is counted.
        Assert.Equal((int)HttpStatusCode.TooManyRequests, statuses[^1]);
    }

    [Fact]
    public async Task Dashboard_and_products_read_through_and_a_product_and_a_bulk_price_change_made_through_the_gateway_land_in_026()
    {
        await using var rig = await PatronRig.StartAsync();
        var gateway = rig.Gateway.CreateClient();
        var csrf = await PatronRig.LoginAsync(gateway);
        // The user id is needed later to sign the direct read from LocalCore.
        var userId = (await gateway.GetFromJsonAsync<JsonElement>("/api/patron/auth/me")).GetProperty("patronUserId").GetString()!;

        Assert.Equal(HttpStatusCode.OK, (await gateway.GetAsync("/api/patron/dashboard")).StatusCode);
        var created = await gateway.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/api/patron/products")
        {
            Content = JsonContent.Create(new
            {
                name = "Ayran 300 ml", barcode = "8690000000017", unit = "ADET", salePriceMinor = 1000L, purchasePriceMinor = 500L,
                vatRateBp = 1000, categoryId = (string?)null, centralProductId = (string?)null, idempotencyKey = "urun-1",
            }),
            Headers = { { "X-CSRF-Token", csrf } },
        });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        // The new product must appear in the product list read through the gateway.
        Assert.Contains(productId, await gateway.GetStringAsync("/api/patron/products"));

        // A 10 percent increase on the 1000 price with no rounding should give 1100.
        var bulk = await gateway.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/api/patron/products/bulk-price-apply")
        {
            Content = JsonContent.Create(new
            {
                selector = new { productIds = new[] { productId } }, method = "percent_increase", value = 10m, rounding = "none", idempotencyKey = "toplu-1",
            }),
            Headers = { { "X-CSRF-Token", csrf } },
        });
        Assert.True(bulk.IsSuccessStatusCode, await bulk.Content.ReadAsStringAsync());

        // Reading straight from LocalCore with a signed request checks that the change landed
        // there, not only in a gateway answer.
        var inCore = await rig.LocalCore.CreateClient().SendAsync(Signed(HttpMethod.Get, $"/internal/patron/products/{productId}", rig.ServiceSecret, userId));
        Assert.True(inCore.IsSuccessStatusCode, await inCore.Content.ReadAsStringAsync());
        Assert.Equal(1100, (await inCore.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("salePriceMinor").GetInt64());
    }

    [Fact]
    public async Task A_waiter_signs_in_and_reads_the_floor_and_the_QR_menu_is_answered_by_026_through_the_gateway()
    {
        // Remote waiter access is switched on here, and the waiter signs in with the admin
        // credentials from first setup.
        await using var rig = await PatronRig.StartAsync(new Dictionary<string, string> { ["Waiter:RemoteEnabled"] = "true" });
        var gateway = rig.Gateway.CreateClient();

        var login = await gateway.PostAsJsonAsync("/garson/auth/login", new { username = FirstSetup.AdminUsername, password = FirstSetup.AdminPassword });
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        var floor = await gateway.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/garson/restaurant/floor-state")
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) },
        });
        Assert.True(floor.IsSuccessStatusCode, await floor.Content.ReadAsStringAsync());

        // The QR menu is fetched through the gateway and straight from LocalCore. The two answers
        // must match in status and body, and the gateway must not answer 503.
        var viaGateway = await gateway.GetAsync("/public/restaurant/menu?token=masa-1");
        var direct = await rig.LocalCore.CreateClient().GetAsync("/public/restaurant/menu?token=masa-1");
        Assert.NotEqual(HttpStatusCode.ServiceUnavailable, viaGateway.StatusCode);
        Assert.Equal(direct.StatusCode, viaGateway.StatusCode);
        Assert.Equal(await direct.Content.ReadAsStringAsync(), await viaGateway.Content.ReadAsStringAsync());
    }

    /// <summary>A request signed as the gateway signs it, straight to 026.</summary>
    private static HttpRequestMessage Signed(HttpMethod method, string path, string secret, string patronUserId)
    {
        // Seconds since the Unix epoch are taken when the request is built, and a fresh nonce is
        // made on each call, so every signed request is distinct.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Guid.NewGuid().ToString("N");
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Patron-Timestamp", timestamp);
        request.Headers.Add("X-Patron-Nonce", nonce);
        // The signature is computed from method, path, timestamp and nonce, so the path signed
        // must be exactly the path sent.
        request.Headers.Add("X-Patron-Signature", PatronHmac.Sign(secret, method.Method, path, timestamp, nonce));
        // The user id header is sent but is not one of the values passed to the signing call.
        request.Headers.Add("X-Patron-User-Id", patronUserId);
        return request;
    }
}
