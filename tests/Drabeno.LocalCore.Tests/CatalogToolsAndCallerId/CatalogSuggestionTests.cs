/*
 * Seeds a product and a pending name suggestion straight into the database, then works through the
 * back-office API. It checks that the suggestion is listed, that applying it renames the product,
 * and that a second apply is refused. Rows carry the tenant ID from the host's configuration, so
 * they belong to the host's own tenant.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.CatalogToolsAndCallerId;

public sealed class CatalogSuggestionTests
{
    [Fact]
    public async Task An_applied_catalog_suggestion_renames_the_product_and_cannot_be_applied_twice()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var tenantId = host.Services.GetRequiredService<IConfiguration>()["Terminal:TenantId"]!;
        // The seeding connection is disposed before any request is made.
        using (var conn = host.OpenDb())
        {
            conn.Execute("INSERT INTO products (id, tenant_id, name) VALUES ('P1', @tenantId, 'ayran 300')", new { tenantId });
            conn.Execute("""
                INSERT INTO catalog_suggestions (id, tenant_id, product_id, central_product_id, field, current_value, suggested_value, catalog_version, status, created_at, updated_at)
                VALUES ('S1', @tenantId, 'P1', 'C-9', 'name', 'ayran 300', 'Ayran 300 ml', 7, 'PENDING', '2026-01-01T00:00:00Z', '2026-01-01T00:00:00Z')
                """, new { tenantId });
        }

        var pending = await client.GetFromJsonAsync<JsonElement>("/backoffice/catalog-suggestions");
        var applied = await client.PostAsync("/backoffice/catalog-suggestions/S1/apply", null);
        // After the first apply the suggestion is no longer PENDING, so the same call is expected
        // to conflict.
        var again = await client.PostAsync("/backoffice/catalog-suggestions/S1/apply", null);

        Assert.Equal("Ayran 300 ml", Assert.Single(pending.GetProperty("items").EnumerateArray()).GetProperty("suggestedValue").GetString());
        Assert.Equal(HttpStatusCode.OK, applied.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        using var check = host.OpenDb();
        // Reads from the database, not the API, to prove the rename reached the products row.
        Assert.Equal("Ayran 300 ml", check.ExecuteScalar<string>("SELECT name FROM products WHERE id='P1'"));
    }
}
