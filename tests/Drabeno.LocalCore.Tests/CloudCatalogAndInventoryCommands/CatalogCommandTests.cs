/*
 * Checks cloud commands that edit the catalog: a product update, a modifier group and option with
 * a recipe effect, and the legacy price_change, bulk_price_change and stock_entry types. The
 * product is made through the back office with purchase price 5000, sale price 8000 and no opening
 * stock. Starting from those values, each assertion can tell which command changed which value.
 */
extern alias commandcloud;

using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Tests.Start;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudCatalogAndInventoryCommands;

public sealed class CatalogCommandTests
{
    [Fact]
    public async Task A_product_update_a_modifier_option_and_the_legacy_price_and_stock_entry_commands_are_applied()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Commands.Host(cloud);
        var client = await FirstSetup.SignedInAsync(host);
        var product = await Commands.ProductAsync(client, "Çay 500 g", 0);
        Task<string> Run(string type, string payload) => Commands.RunAsync(host, cloud, type, payload);
        using var db = host.OpenDb();
        // Reads one column of the test product. The column name is put into the SQL text, so only
        // literal names are passed.
        T Read<T>(string column) => db.ExecuteScalar<T>($"SELECT {column} FROM products WHERE id=@Id", new { Id = product })!;

        // expectedVersion is the row_version read just now, so the update targets the current row.
        Assert.Equal("APPLIED", await Run("UpdateProduct", $$"""{"id":"{{product}}","name":"Çay 1 kg","salePrice":15000,"expectedVersion":{{Read<long>("row_version")}}}"""));
        Assert.Equal("Çay 1 kg", Read<string>("name"));
        Assert.Equal(15000L, Read<long>("sale_price"));
        // The update's payload has no purchase price, so the back-office value of 5000 stays.
        Assert.Equal(5000L, Read<long>("purchase_price"));

        var group = cloud.Enqueue("UpsertModifierGroup", """{"name":"Ekstralar","selectionType":"multiple"}""");
        Assert.Equal("APPLIED", await Commands.RunAsync(host, group));
        // The ack's result carries the new group's id, which links the option below to its group.
        var groupId = group.Ack!.Value.GetProperty("result").GetProperty("id").GetString();
        Assert.Equal("APPLIED", await Run("UpsertModifierOption", $$"""{"groupId":"{{groupId}}","name":"Limon","priceDeltaMinor":250,"recipeEffects":[{"componentProductId":"{{product}}","quantity":100,"unit":"adet"}]}"""));
        Assert.Equal(250L, db.ExecuteScalar<long>("SELECT price_delta FROM restaurant_modifier_options WHERE group_id=@G AND name='Limon'", new { G = groupId }));
        // The one recipe effect is stored as a live row (deleted_at NULL) for the component
        // product.
        Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM restaurant_modifier_recipe_effects WHERE component_product_id=@P AND deleted_at IS NULL", new { P = product }));

        // The legacy types run through the old executor; a sale price set there is this branch's price.
        long BranchPrice() => db.ExecuteScalar<long>("SELECT sale_price FROM branch_prices WHERE product_id=@Id AND deleted_at IS NULL", new { Id = product });
        Assert.Equal("APPLIED", await Run("price_change", $$"""{"productId":"{{product}}","newPriceMinor":16000}"""));
        Assert.Equal(16000L, BranchPrice());
        // amount_increase adds the value to the branch price: 16000 + 500 = 16500.
        Assert.Equal("APPLIED", await Run("bulk_price_change", $$"""{"method":"amount_increase","value":500,"productIds":["{{product}}"]}"""));
        Assert.Equal(16500L, BranchPrice());
        Assert.Equal("APPLIED", await Run("stock_entry", $$"""{"lines":[{"productId":"{{product}}","quantityScaled":4000,"unitCostMinor":5200}]}"""));
        // The entry's unit cost of 5200 becomes the product's purchase price.
        Assert.Equal(5200L, Read<long>("purchase_price"));
        // Opening stock was 0, so the snapshot total equals the entry's 4000.
        Assert.Equal(4000L, db.ExecuteScalar<long>("SELECT COALESCE(SUM(quantity),0) FROM stock_snapshots WHERE product_id=@P", new { P = product }));
    }
}
