/*
 * Supplies SoldAsync, the shared setup that the day-end tests also build on, and one test of
 * returns made from a receipt. The test finds the sale by its document number and returns one of
 * its two units to stock. It then sends the same request again and checks the HTTP results, and
 * also checks the returns table directly through the host's database connection factory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Returns;

public sealed class ReturnRoutesTests
{
    /// <summary>First setup, sign-in, a product at 12,50 TL with 10 in stock, and a cash sale of 2 of it through POST /sales.</summary>
    internal static async Task<(HttpClient Client, string ProductId, JsonElement Sale)> SoldAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
        {
            Content = JsonContent.Create(new CreateSaleRequest(me.GetProperty("shiftId").GetString()!, null, 0, null,
                [new CreateSaleLineRequest(productId, 2000, null, 0, null)], [new CreateSalePaymentRequest("CASH", 2500, 0, "")])),
        };
        // POST /sales needs an Idempotency-Key header, and a fresh ULID makes every call a new
        // sale.
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var sold = await client.SendAsync(post);
        Assert.True(sold.IsSuccessStatusCode, await sold.Content.ReadAsStringAsync());
        return (client, productId, await sold.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task A_sale_found_by_its_receipt_number_is_partly_returned_to_stock_and_a_repeat_is_a_duplicate()
    {
        using var host = new LocalCoreHost();
        var (client, productId, sale) = await SoldAsync(host);

        // The receipt lookup resolves a document number back to its sale. It lists how much of
        // each line can still be returned, which here is all 2000.
        var lookup = await client.GetFromJsonAsync<JsonElement>($"/returns/receipt-lookup?query={sale.GetProperty("documentNo").GetString()}");
        var line = Assert.Single(lookup.GetProperty("lines").EnumerateArray());
        Assert.Equal((sale.GetProperty("saleId").GetString(), 2000L), (lookup.GetProperty("saleId").GetString(), line.GetProperty("returnableQuantity").GetInt64()));
        // clientRequestId is fixed inside this object, so posting it twice sends the same request
        // id both times.
        var request = new
        {
            saleId = lookup.GetProperty("saleId").GetString(), clientRequestId = Ulid.NewUlid(), reason = "Bozuk",
            lines = new[] { new { saleLineId = line.GetProperty("saleLineId").GetString(), quantity = 1000L, disposition = "restock" } },
        };
        var first = await client.PostAsJsonAsync("/returns/from-receipt", request);
        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        // The repeat is posted before the first response body is read. Only its duplicate flag is
        // used.
        var again = await (await client.PostAsJsonAsync("/returns/from-receipt", request)).Content.ReadFromJsonAsync<JsonElement>();

        var returned = await first.Content.ReadFromJsonAsync<JsonElement>();
        // Returning 1000 of a line priced 1250 per unit gives 1250. The first post reports
        // duplicate false and the repeat reports true.
        Assert.Equal((1250L, false, true), (returned.GetProperty("totalAmount").GetInt64(), returned.GetProperty("duplicate").GetBoolean(), again.GetProperty("duplicate").GetBoolean()));
        var after = await client.GetFromJsonAsync<JsonElement>($"/sales/{request.saleId}/returnable");
        // After the return, 2000 − 1000 = 1000 remains returnable and the sale moves to
        // PartiallyRefunded.
        Assert.Equal(("PartiallyRefunded", 1000L), (after.GetProperty("status").GetString(), after.GetProperty("lines")[0].GetProperty("returnableQuantity").GetInt64()));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // Exactly one row shows the repeated request was answered without writing a second return.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM returns"));
    }
}
