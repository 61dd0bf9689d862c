/*
 * Drives the back-office catalogue routes through an in-process LocalCore host and checks both the
 * answers and the rows they leave. Each test builds its own host and signs in through FirstSetup,
 * so nothing carries over from one test to the next. Bodies are read as raw JsonElement, and
 * CodeOf pulls the error code out of a refusal. The placeholder test calls
 * OnlinePlaceholderProduct.EnsureAsync directly with services taken from the host. The two delete
 * tests share one body, which runs on the default database or, when settings are passed, on
 * PostgreSQL.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Catalog;

public sealed class CatalogProductTests
{
    /// <summary>
    /// Builds a create-product body with fixed prices (purchase 500, sale 1250, VAT 1000 basis
    /// points, tax included) and zero stock, so each test varies only the name, the barcode and the
    /// weighing fields; the anonymous object keeps the JSON property names exactly as written.
    /// </summary>
    private static object Product(string name, string? barcode, bool isWeighted = false, string? scalePlu = null) => new
    {
        name, unit = "adet", isWeighted, scalePlu, purchasePrice = 500L, salePrice = 1250L,
        vatRateBp = 1000, taxMode = "Inclusive", barcode, criticalStock = 0L, openingStock = 0L,
    };

    /// <summary>
    /// Reads the "code" property of an error body; GetProperty throws when the body has no such
    /// property, so this is called only on responses that are expected to be refused.
    /// </summary>
    private static async Task<string?> CodeOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();

    [Fact]
    public async Task A_product_created_in_the_back_office_reads_back_with_its_price_and_barcode()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        // The unit is posted as "adet" and read back below as "ADET", so the route stores units
        // upper-cased.
        var created = await client.PostAsJsonAsync("/backoffice/products", Product("Ayran 300 ml", "8690000000017"));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The id is taken from the creation answer and then used to read the product back through
        // its own route.
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        var product = await client.GetFromJsonAsync<JsonElement>($"/backoffice/products/{id}");
        Assert.Equal("Ayran 300 ml", product.GetProperty("name").GetString());
        Assert.Equal("ADET", product.GetProperty("unit").GetString());
        Assert.Equal("8690000000017", product.GetProperty("primaryBarcode").GetString());
        // Prices go in and come out as whole numbers in minor units: the 1250 sent as salePrice
        // reads back as 1250.
        Assert.Equal(1250, product.GetProperty("salePrice").GetInt64());
    }

    [Fact]
    public async Task A_barcode_in_use_and_an_all_zero_scale_plu_are_refused_before_anything_is_written()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        (await client.PostAsJsonAsync("/backoffice/products", Product("Ayran", "8690000000017"))).EnsureSuccessStatusCode();

        // The same barcode padded with spaces must still count as a duplicate, so the check
        // compares the trimmed value.
        var duplicate = await client.PostAsJsonAsync("/backoffice/products", Product("Başka ürün", " 8690000000017 "));
        // A weighted product whose scale PLU is all zeros must be refused before anything is
        // stored.
        var zeroPlu = await client.PostAsJsonAsync("/backoffice/products", Product("Domates", null, isWeighted: true, scalePlu: "000"));

        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        Assert.Equal("BARCODE_ALREADY_EXISTS", await CodeOf(duplicate));
        Assert.Equal(HttpStatusCode.BadRequest, zeroPlu.StatusCode);
        Assert.Equal("INVALID_SCALE_PLU", await CodeOf(zeroPlu));
        // Counting rows under both refused names proves that neither refusal wrote a product.
        using var db = host.OpenDb();
        Assert.Equal(0L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM products WHERE name IN ('Başka ürün', 'Domates')"));
    }

    [Fact]
    public async Task Categories_stay_two_levels_deep()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // Local helper that posts a category; a null parentId makes it a root category.
        async Task<HttpResponseMessage> Create(string name, string? parentId) =>
            await client.PostAsJsonAsync("/backoffice/categories", new { name, parentId });
        async Task<string> IdOf(HttpResponseMessage r) =>
            (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        // Root first, then a child of it, which must be accepted as the second level; a child of
        // that child would be the third level and must be refused with CATEGORY_DEPTH_EXCEEDED.
        var root = await IdOf(await Create("İçecek", null));
        var child = await Create("Soğuk içecek", root);
        Assert.Equal(HttpStatusCode.Created, child.StatusCode);
        var grandChild = await Create("Ayranlar", await IdOf(child));

        Assert.Equal(HttpStatusCode.BadRequest, grandChild.StatusCode);
        Assert.Equal("CATEGORY_DEPTH_EXCEEDED", await CodeOf(grandChild));
    }

    [Fact]
    public async Task The_online_placeholder_product_is_made_once_per_tenant_and_a_deleted_one_comes_back()
    {
        using var host = new LocalCoreHost();
        // ActivateAsync returns the setup answer; its tenant, branch, terminal and admin user ids
        // build the scope EnsureAsync works in, with an empty string as the fourth argument.
        var setup = await FirstSetup.ActivateAsync(host);
        var scope = new AuthenticatedScope(setup.GetProperty("tenantId").GetString()!, setup.GetProperty("branchId").GetString()!,
            setup.GetProperty("terminalId").GetString()!, "", setup.GetProperty("adminUserId").GetString()!);
        var factory = host.Services.GetRequiredService<IDbConnectionFactory>();
        var dialect = host.Services.GetRequiredService<SqlDialect>();

        // Two calls on the same scope must return the same id. The row is then soft-deleted by
        // setting deleted_at directly, and a third call must bring back that same id instead of
        // creating a new product.
        var first = await OnlinePlaceholderProduct.EnsureAsync(factory, dialect, scope, DateTimeOffset.UtcNow, CancellationToken.None);
        var again = await OnlinePlaceholderProduct.EnsureAsync(factory, dialect, scope, DateTimeOffset.UtcNow, CancellationToken.None);
        using var db = host.OpenDb();
        db.Execute("UPDATE products SET deleted_at=@Now WHERE id=@Id", new { Now = DateTimeOffset.UtcNow, Id = first });
        var restored = await OnlinePlaceholderProduct.EnsureAsync(factory, dialect, scope, DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal(first, again);
        Assert.Equal(first, restored);
        // After the restore the row has deleted_at cleared again and is still inactive (is_active
        // 0).
        Assert.Equal(0L, db.ExecuteScalar<long>("SELECT is_active FROM products WHERE id=@Id AND deleted_at IS NULL", new { Id = first }));
        // Exactly two outbox events for that id, in seq order: one from the first call creating
        // the row and one from the restore; the second call, which found the product in place,
        // must add none.
        var events = db.Query<string>("SELECT event_type FROM outbox_events WHERE aggregate_id=@Id ORDER BY seq", new { Id = first }).ToList();
        Assert.Equal(["ProductCreated", "ProductUpdated"], events);
    }

    /// <summary>
    /// Runs the shared delete body on the host's default database.
    /// </summary>
    [Fact]
    public Task Deleting_a_product_removes_only_the_rows_whose_two_column_key_points_at_it() => DeleteKeepsOtherProductsRowsAsync(null);

    /// <summary>The same job on PostgreSQL, where the foreign keys are read from pg_constraint.</summary>
    [PostgresFact]
    public async Task Deleting_a_product_on_postgres_removes_only_the_rows_whose_two_column_key_points_at_it()
    {
        // The database object supplies settings that point the host at a PostgreSQL database; it
        // is disposed when the test ends.
        using var database = new Tenancy.TestSupport.PostgresDatabase();
        await DeleteKeepsOtherProductsRowsAsync(database.Settings());
    }

    private static async Task DeleteKeepsOtherProductsRowsAsync(Dictionary<string, string>? settings)
    {
        using var host = new LocalCoreHost(settings: settings);
        var client = await FirstSetup.SignedInAsync(host);
        async Task<string> Create(string name) => (await (await client.PostAsJsonAsync("/backoffice/products", Product(name, null)))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        var ayran = await Create("Ayran");
        var simit = await Create("Simit");
        using var db = host.OpenDb();
        // The two-column foreign key below needs (tenant_id, id) to be unique on products, so that
        // index is created first.
        db.Execute("CREATE UNIQUE INDEX ux_products_tenant_id ON products (tenant_id, id)");
        // A table the program itself never declares, tied to products by a two-column key, so the
        // delete must work out dependent rows from the foreign keys it reads rather than from
        // names it already knows.
        db.Execute("""
            CREATE TABLE product_shelf_labels (tenant_id TEXT NOT NULL, product_id TEXT NOT NULL,
                FOREIGN KEY (tenant_id, product_id) REFERENCES products (tenant_id, id))
            """);
        // Both products get a label row, so a delete that cleared too much would take Simit's row
        // with it.
        db.Execute("INSERT INTO product_shelf_labels (tenant_id, product_id) SELECT tenant_id, id FROM products WHERE name IN ('Ayran', 'Simit')");

        var deleted = await client.DeleteAsync($"/backoffice/products/{ayran}");

        // The response body is passed as the message so that a failed delete shows the server's
        // reason.
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        // Only Simit's label row may remain after Ayran is deleted.
        Assert.Equal([simit], db.Query<string>("SELECT product_id FROM product_shelf_labels"));
    }
}
