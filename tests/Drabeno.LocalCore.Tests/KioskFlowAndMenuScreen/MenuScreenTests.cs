/*
 * Provisions a menu screen from the signed-in admin, signs it in on a fresh client with the
 * returned terminal id and secret, and checks that its catalog lists a product created just
 * before.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.KioskFlowAndMenuScreen;

public sealed class MenuScreenTests
{
    [Fact]
    public async Task A_provisioned_menu_screen_signs_in_with_its_secret_and_shows_the_branch_catalog()
    {
        using var host = new LocalCoreHost();
        var admin = await FirstSetup.SignedInAsync(host);
        var product = await admin.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Mercimek çorbası", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 9000L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
        });
        Assert.Equal(HttpStatusCode.Created, product.StatusCode);
        // No terminal is named in the request. The response carries both the terminal id and the
        // secret that the token call needs.
        var provisioned = await admin.PostAsJsonAsync("/menu-screen/admin/provision", new { });
        Assert.True(provisioned.IsSuccessStatusCode, await provisioned.Content.ReadAsStringAsync());
        var body = await provisioned.Content.ReadFromJsonAsync<JsonElement>();

        // A fresh client, so the catalog read below depends only on the menu screen's bearer
        // token.
        var screen = host.CreateClient();
        var token = await screen.PostAsJsonAsync("/menu-screen/auth/token", new
        {
            terminalId = body.GetProperty("terminalId").GetString(), secret = body.GetProperty("secret").GetString(),
        });
        Assert.True(token.IsSuccessStatusCode, await token.Content.ReadAsStringAsync());
        screen.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());

        var catalog = await screen.GetAsync("/menu-screen/catalog");
        var text = await catalog.Content.ReadAsStringAsync();
        Assert.True(catalog.IsSuccessStatusCode, text);
        // The product was created with zero opening stock and must still appear in the catalog.
        Assert.Contains("Mercimek çorbası", text);
    }
}
