using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Catalog;

public sealed class CatalogProductTests
{
    private static object Product(string name, string? barcode, string? categoryId = null) => new
    {
        name, categoryId, unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
        vatRateBp = 1000, taxMode = "Inclusive", barcode, criticalStock = 0L, openingStock = 0L,
    };

    [Fact]
    public async Task A_product_created_in_the_back_office_reads_back_with_its_price_and_barcode()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var created = await client.PostAsJsonAsync("/backoffice/products", Product("Ayran 300 ml", "8690000000017"));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        var read = await client.GetAsync($"/backoffice/products/{id}");
        var body = await read.Content.ReadAsStringAsync();
        Assert.True(read.IsSuccessStatusCode, body);
        Assert.Contains("Ayran 300 ml", body);
        Assert.Contains("8690000000017", body);
        Assert.Contains("1250", body);
    }
}
