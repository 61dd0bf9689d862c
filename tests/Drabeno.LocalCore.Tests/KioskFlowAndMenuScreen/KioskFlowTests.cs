/*
 * Checks the kiosk path from provisioning to checkout. KioskAsync is the shared setup: the
 * signed-in admin creates a product, a terminal row is inserted by SQL into the first branch, the
 * admin provisions that terminal to get a secret, and a separate client trades terminal id and
 * secret for a bearer token. The catalog test reads the kiosk catalog with that client. The
 * checkout test starts a session, fills its cart, checks out and reads the resulting sale row from
 * the database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.KioskFlowAndMenuScreen;

public sealed class KioskFlowTests
{
    // Back office creates a product and a second terminal, provisions it as a kiosk; the kiosk then
    // signs in with its own secret.
    internal static async Task<(HttpClient Kiosk, string ProductId)> KioskAsync(LocalCoreHost host)
    {
        var admin = await FirstSetup.SignedInAsync(host);
        var product = await admin.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Simit", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10L,
        });
        Assert.Equal(HttpStatusCode.Created, product.StatusCode);
        var productId = (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        var terminalId = "KIOSK-T1";
        // The terminal row takes its tenant and branch from the first branches row, and
        // provisioning below refers to it by the fixed id KIOSK-T1.
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            await conn.ExecuteAsync(
                "INSERT INTO terminals (id, tenant_id, branch_id, code, name, created_at, updated_at) SELECT @Id, tenant_id, id, 'KS1', 'Kiosk 1', @Now, @Now FROM branches LIMIT 1",
                new { Id = terminalId, Now = DateTimeOffset.UtcNow });
        }
        var provisioned = await admin.PostAsJsonAsync("/kiosk/admin/provision", new { terminalId });
        Assert.True(provisioned.IsSuccessStatusCode, await provisioned.Content.ReadAsStringAsync());
        var secret = (await provisioned.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString();

        // A new client carries none of the admin's credentials, so every kiosk call below is
        // authorised only by the kiosk's own access token.
        var kiosk = host.CreateClient();
        var token = await kiosk.PostAsJsonAsync("/kiosk/auth/token", new { terminalId, secret });
        Assert.True(token.IsSuccessStatusCode, await token.Content.ReadAsStringAsync());
        var accessToken = (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        kiosk.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return (kiosk, productId);
    }

    [Fact]
    public async Task A_provisioned_kiosk_reads_the_branch_catalog_with_its_products()
    {
        using var host = new LocalCoreHost();
        var (kiosk, productId) = await KioskAsync(host);

        var catalog = await kiosk.GetAsync("/kiosk/catalog");
        var body = await catalog.Content.ReadAsStringAsync();
        Assert.True(catalog.IsSuccessStatusCode, body);
        // The product id created in setup must appear in the catalog body.
        Assert.Contains(productId, body);
        Assert.Contains("Simit", body);
    }

    [Fact]
    public async Task Kiosk_checkout_turns_the_cart_into_a_draft_kiosk_sale_and_awaits_payment()
    {
        using var host = new LocalCoreHost();
        var (kiosk, productId) = await KioskAsync(host);

        var started = await kiosk.PostAsJsonAsync("/kiosk/sessions", new { });
        Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
        var sessionId = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        var cart = await kiosk.PutAsJsonAsync($"/kiosk/sessions/{sessionId}/cart", new { lines = new[] { new { productId, quantity = 2 } } });
        Assert.True(cart.IsSuccessStatusCode, await cart.Content.ReadAsStringAsync());

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/kiosk/sessions/{sessionId}/checkout");
        // The session id doubles as the idempotency key, which is unique per checkout in this
        // test.
        request.Headers.Add("Idempotency-Key", sessionId);
        var checkout = await kiosk.SendAsync(request);
        Assert.True(checkout.IsSuccessStatusCode, await checkout.Content.ReadAsStringAsync());

        var session = await kiosk.GetFromJsonAsync<JsonElement>($"/kiosk/sessions/{sessionId}");
        Assert.Equal("PAYMENT_PENDING", session.GetProperty("state").GetString());
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // The sale is found through the session's current_sale_id.
        var sale = await conn.QuerySingleAsync<(string Channel, long Total)>(
            "SELECT s.sale_channel, s.grand_total FROM sales s JOIN kiosk_sessions k ON k.current_sale_id = s.id WHERE k.id = @sessionId", new { sessionId });
        // Worked total: two units at the product's sale price of 1250 give a grand_total of 2500,
        // on a sale whose channel is kiosk.
        Assert.Equal(("kiosk", 2500L), sale);
    }
}
