/*
 * Tests sector-template import and the preset image index against template folders written into a
 * fresh temp directory. Each test writes a manifest.json listing one template, plus that
 * template's template.json. The first test points the host at the folder through
 * DRABENO_PRODUCT_TEMPLATES_ROOT and imports over HTTP. The second builds ProductImageCatalogIndex
 * by hand from SectorTemplateCatalog and ProductImageAliasCatalog, and it cancels the first load
 * through the index's own logger.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.SectorTemplates;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.LocalCore.Tests.CatalogToolsAndCallerId;

public sealed class SectorTemplateTests
{
    [Fact]
    public async Task A_starter_pack_import_creates_its_categories_and_products_once_and_is_listed_as_delivered()
    {
        var root = Path.Combine(Path.GetTempPath(), "drabeno-tpl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "firin"));
        // The manifest lists the single template, and its kind "starter" is what the listing
        // reports back later.
        File.WriteAllText(Path.Combine(root, "manifest.json"), """
            {"templates":[{"templateId":"firin","displayName":"Fırın","sector":"bakery","templateVersion":"1.0","kind":"starter"}]}
            """);
        // One category and two products in it, with sale prices in minor units and empty barcode,
        // PLU and image key; the category is linked through categoryKey.
        File.WriteAllText(Path.Combine(root, "firin", "template.json"), """
            {"schemaVersion":1,"templateId":"firin","templateVersion":"1.0","sector":"bakery",
             "categories":[{"key":"ekmek","name":"Ekmekler","sortOrder":1}],
             "products":[
               {"key":"somun","canonicalKey":"somun","name":"Somun Ekmek","categoryKey":"ekmek","unit":"adet","barcode":"","pluCode":"","salePriceMinor":1500,"vatRate":100,"createShortcut":false,"imageKey":""},
               {"key":"simit","canonicalKey":"simit","name":"Simit","categoryKey":"ekmek","unit":"adet","barcode":"","pluCode":"","salePriceMinor":2000,"vatRate":100,"createShortcut":false,"imageKey":""}]}
            """);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["DRABENO_PRODUCT_TEMPLATES_ROOT"] = root });
        var client = await FirstSetup.SignedInAsync(host);

        // The same pack is imported twice. The second import must create nothing and must report
        // both products as skipped.
        var first = await client.PostAsJsonAsync("/backoffice/sector-templates/firin/import", new { });
        var again = await client.PostAsJsonAsync("/backoffice/sector-templates/firin/import", new { });
        var listed = await client.GetFromJsonAsync<JsonElement>("/backoffice/sector-templates");

        first.EnsureSuccessStatusCode();
        var created = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, created.GetProperty("categoriesCreated").GetInt32());
        Assert.Equal(2, created.GetProperty("productsCreated").GetInt32());
        // productsSkipped 2 on the repeat means both products were recognised as already present.
        Assert.Equal(2, (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productsSkipped").GetInt32());
        using var conn = host.OpenDb();
        // The template's salePriceMinor of 2000 is stored unchanged as sale_price on the live (not
        // deleted) Simit row.
        Assert.Equal(2000, conn.ExecuteScalar<long>("SELECT sale_price FROM products WHERE name='Simit' AND deleted_at IS NULL"));
        // The listing holds exactly the one pack from the manifest, now flagged as already
        // imported.
        var pack = Assert.Single(listed.EnumerateArray());
        Assert.True(pack.GetProperty("alreadyImported").GetBoolean());
        Assert.Equal("starter", pack.GetProperty("kind").GetString());
    }

    [Fact]
    public async Task A_preset_image_load_cancelled_while_reading_the_aliases_loads_again_on_the_next_call()
    {
        var root = Path.Combine(Path.GetTempPath(), "drabeno-tpl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "firin", "products"));
        // Two bytes are enough for the image file, because the test checks only the path the index
        // finds and never reads the picture.
        File.WriteAllBytes(Path.Combine(root, "firin", "products", "simit.jpg"), [0xFF, 0xD8]);
        File.WriteAllText(Path.Combine(root, "manifest.json"), """
            {"templates":[{"templateId":"firin","displayName":"Fırın","sector":"bakery","templateVersion":"1.0","kind":"starter"}]}
            """);
        File.WriteAllText(Path.Combine(root, "firin", "template.json"), """
            {"schemaVersion":1,"templateId":"firin","templateVersion":"1.0","sector":"bakery",
             "categories":[{"key":"ekmek","name":"Ekmekler","sortOrder":1}],
             "products":[{"key":"simit","canonicalKey":"simit","name":"Simit","categoryKey":"ekmek","unit":"adet","barcode":"","pluCode":"","salePriceMinor":2000,"vatRate":100,"createShortcut":false,"imageKey":"simit"}],
             "images":[{"key":"simit","file":"products/simit.jpg"}]}
            """);
        // The alias file maps the product name Simit to the extra name Gevrek, which is the name
        // the final lookup uses.
        File.WriteAllText(Path.Combine(root, "product-image-aliases.json"), """{"Simit":["Gevrek"]}""");
        var options = new SectorTemplateOptions(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [SectorTemplateOptions.ConfigKey] = root }).Build());
        // The request is aborted once the templates are read, so the alias read sees a cancelled token.
        using var aborted = new CancellationTokenSource();
        // The index gets a logger that cancels aborted on every log call, so the load it is
        // running stops partway through with that token cancelled.
        var index = new ProductImageCatalogIndex(new SectorTemplateCatalog(options),
            new ProductImageAliasCatalog(options, NullLogger<ProductImageAliasCatalog>.Instance), new CancelOnLog(aborted));

        // The first load must end in cancellation. The second, with no token, must load completely
        // instead of keeping the half-finished state of the first.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => index.EnsureLoadedAsync(aborted.Token));
        await index.EnsureLoadedAsync(CancellationToken.None);

        // Looking up the alias Gevrek must lead to Simit's image, given as a path relative to the
        // templates root: template folder, then the file from the images list.
        Assert.Equal("firin/products/simit.jpg", index.TryFindBestMatch("Gevrek")?.Candidate.RelativePath);
    }

    /// <summary>
    /// Test logger whose every Log call cancels the given source; IsEnabled always returns true, so
    /// no log call is skipped before it can cancel.
    /// </summary>
    private sealed class CancelOnLog(CancellationTokenSource cts) : ILogger<ProductImageCatalogIndex>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => cts.Cancel();
    }
}
