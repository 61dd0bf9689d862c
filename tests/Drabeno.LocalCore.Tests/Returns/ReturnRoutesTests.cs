/*
 * Exercises the two return paths against an in-process LocalCore host: a return made from a
 * receipt lookup, and a card-refunded return posted as a sale-return inventory document. Both
 * start from sales made over HTTP, with quantities in thousandths of a unit and amounts in minor
 * currency units. Each test then checks the results both in the API answers and directly in the
 * database. SoldAsync is the shared setup for the receipt path and is internal so other tests can
 * reuse it, while the card test builds its own sales and fiscal device pairing.
 */
extern alias hugin;

using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Mapped;
using Drabeno.LocalCore.Tests.Start;
using hugin::HuginS1Device;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Returns;

public sealed class ReturnRoutesTests
{
    /// <summary>First setup, sign-in, a product at 12,50 TL with 10 in stock, and a cash sale of 2 of it through POST /sales.</summary>
    internal static async Task<(HttpClient Client, string ProductId, JsonElement Sale)> SoldAsync(LocalCoreHost host)
    {
        // The signed-in client's /auth/me answer supplies the open shift id that the sale is
        // booked under.
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        // Prices are in minor units and stock is in thousandths: 1250 is 12,50 and openingStock
        // 10000 is 10 units.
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
        // A fresh key on every call keeps each SoldAsync sale distinct rather than a replay of an
        // earlier one.
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var sold = await client.SendAsync(post);
        // Passing the body as the message shows the server's error text when the sale is refused.
        Assert.True(sold.IsSuccessStatusCode, await sold.Content.ReadAsStringAsync());
        return (client, productId, await sold.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task A_sale_found_by_its_receipt_number_is_partly_returned_to_stock_and_a_repeat_is_a_duplicate()
    {
        using var host = new LocalCoreHost();
        var (client, productId, sale) = await SoldAsync(host);

        // The lookup finds the sale by the documentNo from the sale answer and must list its
        // single line with all 2000 still returnable.
        var lookup = await client.GetFromJsonAsync<JsonElement>($"/returns/receipt-lookup?query={sale.GetProperty("documentNo").GetString()}");
        var line = Assert.Single(lookup.GetProperty("lines").EnumerateArray());
        Assert.Equal((sale.GetProperty("saleId").GetString(), 2000L), (lookup.GetProperty("saleId").GetString(), line.GetProperty("returnableQuantity").GetInt64()));
        var request = new
        {
            saleId = lookup.GetProperty("saleId").GetString(), clientRequestId = Ulid.NewUlid(), reason = "Bozuk",
            lines = new[] { new { saleLineId = line.GetProperty("saleLineId").GetString(), quantity = 1000L, disposition = "restock" } },
        };
        var first = await client.PostAsJsonAsync("/returns/from-receipt", request);
        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        // The same body, including its clientRequestId, is sent again to check that the repeat is
        // recognised rather than booked twice.
        var again = await (await client.PostAsJsonAsync("/returns/from-receipt", request)).Content.ReadFromJsonAsync<JsonElement>();

        var returned = await first.Content.ReadFromJsonAsync<JsonElement>();
        // One unit at 1250 gives a totalAmount of 1250; the first answer is not a duplicate, but
        // the second is.
        Assert.Equal((1250L, false, true), (returned.GetProperty("totalAmount").GetInt64(), returned.GetProperty("duplicate").GetBoolean(), again.GetProperty("duplicate").GetBoolean()));
        var after = await client.GetFromJsonAsync<JsonElement>($"/sales/{request.saleId}/returnable");
        // After the partial return the sale reads PartiallyRefunded, with 2000 − 1000 = 1000 still
        // returnable.
        Assert.Equal(("PartiallyRefunded", 1000L), (after.GetProperty("status").GetString(), after.GetProperty("lines")[0].GetProperty("returnableQuantity").GetInt64()));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // Exactly one returns row shows that the repeated request wrote nothing.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM returns"));
    }

    [Fact]
    public async Task A_card_return_over_two_sales_whose_second_refund_the_terminal_declines_is_still_written_for_the_first_refunded()
    {
        // A fiscal device server with this serial; its Port is handed to the device profile below.
        await using var device = await HuginDeviceServer.StartAsync(0, "HGN00000038");
        using var host = new LocalCoreHost();
        var (client, shiftId, productId) = await PosTests.ReadyAsync(host);
        var profile = await (await client.PostAsJsonAsync("/fiscal-devices", new { name = "Hugin kasa", provider = "hugin-s1-pclink", connectionType = "WiredLan", host = "127.0.0.1", port = device.Port, serialNumber = "HGN00000038", softwareId = "1234567890", hardwareId = "KASA1-HW", enabled = true, isDefault = true, timeoutSeconds = 10 })).Content.ReadFromJsonAsync<JsonElement>();
        await client.PostAsync($"/fiscal-devices/{profile.GetProperty("id").GetString()}/pair", null);
        var first = await (await PosTests.SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CARD", 1250, 0, ""))).Content.ReadFromJsonAsync<JsonElement>();
        var second = await (await PosTests.SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CARD", 1250, 0, ""))).Content.ReadFromJsonAsync<JsonElement>();
        using var db = host.OpenDb();
        // Builds a return line for one unit of a sale. It reads the sale line id with a scalar
        // query keyed on the sale, so it relies on each sale having one line.
        object Line(JsonElement sale)
        {
            var saleId = sale.GetProperty("saleId").GetString();
            return new { productId, quantity = 1000L, saleId, saleLineId = db.ExecuteScalar<string>("SELECT id FROM sale_lines WHERE sale_id=@saleId", new { saleId }) };
        }
        // The terminal knows no card payment under the second sale's reference, so it declines that refund.
        db.Execute("UPDATE sale_payments SET bank_reference_no='HGN00000038-YOK' WHERE sale_id=@Id", new { Id = second.GetProperty("saleId").GetString() });

        // The document id doubles as the Idempotency-Key, and the stock movements and outbox event
        // are later looked up by it.
        var documentId = Ulid.NewUlid();
        using var post = new HttpRequestMessage(HttpMethod.Post, "/pos/inventory-documents")
        {
            Content = JsonContent.Create(new { documentType = "SALE_RETURN", note = "", refundMethod = "CARD", lines = new[] { Line(first), Line(second) } }),
        };
        post.Headers.Add("Idempotency-Key", documentId);
        var returned = await client.SendAsync(post);

        Assert.True(returned.IsSuccessStatusCode, await returned.Content.ReadAsStringAsync());
        // Two movements mean both lines reached stock, although only the first card refund went
        // through.
        Assert.Equal(2L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM stock_movements WHERE document_id=@documentId", new { documentId }));
        var payload = JsonDocument.Parse(db.ExecuteScalar<string>("SELECT payload_json FROM outbox_events WHERE aggregate_id=@documentId", new { documentId })!);
        // The event records the mixed card outcome: one refund done and one declined.
        Assert.Equal("Refunded+Declined", payload.RootElement.GetProperty("CardRefundStatus").GetString());
    }
}
