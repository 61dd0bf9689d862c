/*
 * Exercises the modifier group menu route, the ordering text preview and the product alias list
 * through a running host. ReadyAsync runs a restaurant first setup and writes one product straight
 * into the products table. It returns the signed-in client, the first table by name and the
 * product id. SendAsync returns the status together with the body parsed as JSON, so every route
 * it calls must answer with a JSON body. Quantities are in thousandths, so a quantity of 2000 is
 * two units at the inserted sale_price of 1250.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.RestaurantMenuAndOrdering;

/// <summary>The menu (modifier groups) and ordering-text routes joined to the running program.</summary>
public sealed class RestaurantMenuAndOrderingTests
{
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    /// <summary>A restaurant first setup (two tables) and one product, Ayran at 12,50 TL.</summary>
    private static async Task<(HttpClient Client, string TableId, string ProductId)> ReadyAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        // Opened once here, so the tenant lookup, the insert and the table lookup all run on this
        // connection.
        conn.Open();
        var tenantId = await conn.ExecuteScalarAsync<string>("SELECT id FROM tenants");
        var productId = Ulid.NewUlid();
        // The product is stored with stock tracking off and a VAT-inclusive price of 1250, at a
        // vat_rate_bp of 2000.
        await conn.ExecuteAsync("""
            INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
            VALUES (@Id, @TenantId, 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, @Now, @Now)
            """, new { Id = productId, TenantId = tenantId, Now = DateTimeOffset.UtcNow });
        // Tables are ordered by name so that the same table is picked on every run.
        var tableId = await conn.ExecuteScalarAsync<string>("SELECT id FROM restaurant_tables ORDER BY name LIMIT 1");
        return (client, tableId!, productId);
    }

    /// <summary>
    /// Builds the request with no content when body is null. The response body is always read as
    /// JSON, which fails for a reply without one.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpClient client, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task A_modifier_group_saved_with_its_options_is_listed()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await ReadyAsync(host);

        // A single-choice group that requires exactly one option: a default at no extra charge and
        // a second option at +500.
        var (created, _) = await SendAsync(client, HttpMethod.Post, "/restaurant/menu/modifier-groups", new
        {
            name = "Pişirme", selectionType = "single", minSelection = 1, maxSelection = 1, sortOrder = 0, isActive = true,
            options = new[] { new { name = "Az pişmiş", priceDelta = 0, isDefault = true, sortOrder = 0, isActive = true },
                              new { name = "İyi pişmiş", priceDelta = 500, isDefault = false, sortOrder = 1, isActive = true } },
        });
        var (_, list) = await SendAsync(client, HttpMethod.Get, "/restaurant/menu/modifier-groups");

        Assert.Equal(HttpStatusCode.Created, created);
        var group = Assert.Single(list.GetProperty("data").EnumerateArray());
        Assert.Equal("Pişirme", group.GetProperty("name").GetString());
        // The options come back in the order they were sent, which is also their sortOrder order.
        Assert.Equal(["Az pişmiş", "İyi pişmiş"], group.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("name").GetString()!));
    }

    [Fact]
    public async Task An_order_text_is_matched_to_the_product_and_quoted()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);

        // The lower-case text must match the stored product name Ayran.
        var (status, preview) = await SendAsync(client, HttpMethod.Post, "/ordering/text/preview", new { text = "2 ayran" });

        Assert.Equal(HttpStatusCode.OK, status);
        var line = Assert.Single(preview.GetProperty("lines").EnumerateArray());
        // The 2 in the text becomes a quantity of 2000 in thousandths, so the quote's line total
        // is 2 × 1250 = 2500.
        Assert.Equal(("Matched", productId, 2000L), (line.GetProperty("status").GetString(),
            line.GetProperty("product").GetProperty("productId").GetString(), line.GetProperty("quantity").GetInt64()));
        Assert.Equal(2500L, preview.GetProperty("cartQuote").GetProperty("lines")[0].GetProperty("lineTotal").GetInt64());
    }

    [Fact]
    public async Task A_plain_lead_before_the_product_keeps_the_line()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);

        // A leading word that is not a number still leaves a single line matched to the product.
        var (status, preview) = await SendAsync(client, HttpMethod.Post, "/ordering/text/preview", new { text = "sade ayran" });

        Assert.Equal(HttpStatusCode.OK, status);
        var line = Assert.Single(preview.GetProperty("lines").EnumerateArray());
        Assert.Equal(productId, line.GetProperty("product").GetProperty("productId").GetString());
    }

    [Fact]
    public async Task Product_aliases_are_listed_without_a_product_filter()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);
        // The status of the alias POST is not checked here; the list below shows that the alias
        // was stored.
        await SendAsync(client, HttpMethod.Post, "/catalog/product-aliases", new { productId, alias = "yayik" });

        // No productId filter is given, and the list must still return the single alias.
        var (status, list) = await SendAsync(client, HttpMethod.Get, "/catalog/product-aliases");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Single(list.GetProperty("items").EnumerateArray());
    }
}
