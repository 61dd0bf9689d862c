/*
 * Tests the till's shortcut and quick-product routes with products made by ProductAsync. Shortcuts
 * are added and listed with their product. The quick-product panel is switched on, and its pinned
 * and hidden states are set through PUTs and read back from one GET.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Kiosk;

public sealed class PosShortcutAndQuickProductTests
{
    /// <summary>
    /// Creates a plain, unweighted product with no opening stock under the given name. It requires
    /// 201 and returns the new productId.
    /// </summary>
    private static async Task<string> ProductAsync(HttpClient client, string name)
    {
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name, unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        return (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
    }

    [Fact]
    public async Task A_shortcut_added_on_the_terminal_is_listed_with_its_product()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var productId = await ProductAsync(client, "Simit");

        // The shortcut is created from the product id alone. The listing must then carry both the
        // id and the product name.
        var created = await client.PostAsJsonAsync("/pos/shortcuts", new { productId });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());

        var listed = await client.GetStringAsync("/pos/shortcuts");
        Assert.Contains(productId, listed);
        Assert.Contains("Simit", listed);
    }

    /// <summary>
    /// Two products are set up: one pinned, one hidden. The panel must show only the pinned product
    /// among its items, and list the hidden one for restore.
    /// </summary>
    [Fact]
    public async Task A_pinned_product_heads_the_enabled_quick_product_panel_and_a_hidden_one_is_listed_for_restore()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var pinned = await ProductAsync(client, "Çay");
        var hidden = await ProductAsync(client, "Ayran");

        (await client.PutAsJsonAsync("/pos/quick-products/settings", new { enabled = true })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync($"/pos/quick-products/pins/{pinned}", new { state = "pinned" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync($"/pos/quick-products/pins/{hidden}", new { state = "HIDDEN" })).EnsureSuccessStatusCode();

        var panel = await client.GetFromJsonAsync<JsonElement>("/pos/quick-products");
        Assert.True(panel.GetProperty("enabled").GetBoolean());
        // Items holds exactly one entry, the pinned product, with pinned set to true. The hidden
        // product does not appear there.
        var item = Assert.Single(panel.GetProperty("items").EnumerateArray());
        Assert.Equal(pinned, item.GetProperty("id").GetString());
        Assert.True(item.GetProperty("pinned").GetBoolean());
        // The panel's pinned array holds exactly one entry, and it is the hidden product's id.
        // This is the list the test name calls listed for restore.
        Assert.Equal(hidden, Assert.Single(panel.GetProperty("pinned").EnumerateArray()).GetProperty("id").GetString());
    }
}
