/*
 * Checks that creating a price campaign depends on the campaign-pricing setting. The same request
 * fails while the setting is off and returns 201 once it is on. The product is created through the
 * API first, so its ID and sale price are real. The saved campaign's detail and the per-product
 * listing are then checked against them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.CatalogToolsAndCallerId;

public sealed class PriceCampaignTests
{
    [Fact]
    public async Task A_campaign_is_refused_while_campaign_pricing_is_off_and_saved_with_its_items_once_it_is_on()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran 300 ml", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
        });
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();
        // Starts one day ahead, so the saved campaign is expected as SCHEDULED rather than active.
        var campaign = new
        {
            name = "Yaz indirimi", kind = "PERCENT", value = 1000L,
            startsAt = DateTimeOffset.UtcNow.AddDays(1), endsAt = DateTimeOffset.UtcNow.AddDays(3),
            items = new[] { new { productId } },
        };

        var whileOff = await client.PostAsJsonAsync("/backoffice/price-campaigns", campaign);
        (await client.PutAsJsonAsync("/backoffice/price-campaigns/settings", new { enabled = true })).EnsureSuccessStatusCode();
        var saved = await client.PostAsJsonAsync("/backoffice/price-campaigns", campaign);

        Assert.False(whileOff.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Created, saved.StatusCode);
        var detail = await saved.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("SCHEDULED", detail.GetProperty("campaign").GetProperty("status").GetString());
        var item = Assert.Single(detail.GetProperty("items").EnumerateArray());
        Assert.Equal(productId, item.GetProperty("productId").GetString());
        // currentPrice matches the salePrice of 1250 given when the product was created, not a
        // discounted figure.
        Assert.Equal(1250, item.GetProperty("currentPrice").GetInt64());
        var listed = await client.GetFromJsonAsync<JsonElement>($"/backoffice/price-campaigns?productId={productId}");
        // The listing is filtered by productId and returns a bare array, so its length counts this
        // product's campaigns.
        Assert.Equal(1, listed.GetArrayLength());
    }
}
