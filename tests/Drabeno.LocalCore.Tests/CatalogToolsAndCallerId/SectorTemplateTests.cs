/*
 * Builds a one-template pack on disk and points the host at it through
 * DRABENO_PRODUCT_TEMPLATES_ROOT. It then imports the template twice through the back-office API.
 * The first import creates one category and two products; the second finds both products present
 * and skips them. The template list is then expected to flag the pack as already imported and of
 * kind starter.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.CatalogToolsAndCallerId;

public sealed class SectorTemplateTests
{
    [Fact]
    public async Task A_starter_pack_import_creates_its_categories_and_products_once_and_is_listed_as_delivered()
    {
        // A fresh GUID-named folder keeps separate runs from reading each other's templates.
        var root = Path.Combine(Path.GetTempPath(), "drabeno-tpl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "firin"));
        // The templateId here matches the folder name, the id inside template.json and the id used
        // in the import route.
        File.WriteAllText(Path.Combine(root, "manifest.json"), """
            {"templates":[{"templateId":"firin","displayName":"Fırın","sector":"bakery","templateVersion":"1.0","kind":"starter"}]}
            """);
        File.WriteAllText(Path.Combine(root, "firin", "template.json"), """
            {"schemaVersion":1,"templateId":"firin","templateVersion":"1.0","sector":"bakery",
             "categories":[{"key":"ekmek","name":"Ekmekler","sortOrder":1}],
             "products":[
               {"key":"somun","canonicalKey":"somun","name":"Somun Ekmek","categoryKey":"ekmek","unit":"adet","barcode":"","pluCode":"","salePriceMinor":1500,"vatRate":100,"createShortcut":false,"imageKey":""},
               {"key":"simit","canonicalKey":"simit","name":"Simit","categoryKey":"ekmek","unit":"adet","barcode":"","pluCode":"","salePriceMinor":2000,"vatRate":100,"createShortcut":false,"imageKey":""}]}
            """);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["DRABENO_PRODUCT_TEMPLATES_ROOT"] = root });
        var client = await FirstSetup.SignedInAsync(host);

        // Both imports run before any assertion, so the second sees the rows the first created.
        var first = await client.PostAsJsonAsync("/backoffice/sector-templates/firin/import", new { });
        var again = await client.PostAsJsonAsync("/backoffice/sector-templates/firin/import", new { });
        var listed = await client.GetFromJsonAsync<JsonElement>("/backoffice/sector-templates");

        first.EnsureSuccessStatusCode();
        var created = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, created.GetProperty("categoriesCreated").GetInt32());
        Assert.Equal(2, created.GetProperty("productsCreated").GetInt32());
        Assert.Equal(2, (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productsSkipped").GetInt32());
        using var conn = host.OpenDb();
        // Simit's salePriceMinor of 2000 lands unchanged in sale_price; deleted_at IS NULL limits
        // the check to live rows.
        Assert.Equal(2000, conn.ExecuteScalar<long>("SELECT sale_price FROM products WHERE name='Simit' AND deleted_at IS NULL"));
        var pack = Assert.Single(listed.EnumerateArray());
        Assert.True(pack.GetProperty("alreadyImported").GetBoolean());
        Assert.Equal("starter", pack.GetProperty("kind").GetString());
    }
}
