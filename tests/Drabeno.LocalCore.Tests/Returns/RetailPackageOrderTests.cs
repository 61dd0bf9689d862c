/*
 * Follows one retail package order from creation to payment. After sign-in and a product priced
 * 1250 with 10000 in stock, it opens an order for the signed-in shift, closes it in cash and then
 * reads the sale that the close produced. The grand total is checked at all three stages, so
 * closing must neither change the amount nor lose the link to a completed sale.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Returns;

public sealed class RetailPackageOrderTests
{
    [Fact]
    public async Task A_package_order_is_taken_open_and_closed_in_cash_into_a_sale()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        var product = await (await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        })).Content.ReadFromJsonAsync<JsonElement>();

        // Quantity 3000 is 3 units in thousandths, so 3 × 1250 = 3750 with no discount. The order
        // stays Open until the close call below.
        var created = await client.PostAsJsonAsync("/retail-package-orders", new
        {
            shiftId = me.GetProperty("shiftId").GetString(), declaredMethod = "CASH", totalDiscount = 0L, note = "",
            customerName = "Ayşe Kaya", customerPhone = "0532 111 22 33", customerAddress = "Alsancak Mah. 5",
            lines = new[] { new { productId = product.GetProperty("productId").GetString(), quantity = 3000L, discountAmount = 0L } },
        });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var order = await created.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Open", 3750L), (order.GetProperty("status").GetString(), order.GetProperty("grandTotal").GetInt64()));

        // The close route takes the order id from the create response and the payment method in
        // the body.
        var closing = await client.PostAsJsonAsync($"/retail-package-orders/{order.GetProperty("packageOrderId").GetString()}/close", new { method = "CASH" });
        Assert.True(closing.IsSuccessStatusCode, await closing.Content.ReadAsStringAsync());
        var closed = await closing.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("ClosedCash", 3750L), (closed.GetProperty("status").GetString(), closed.GetProperty("grandTotal").GetInt64()));
        // The close response's saleId must lead to a Completed sale whose total is the same 3750.
        var detail = await client.GetFromJsonAsync<JsonElement>($"/sales/{closed.GetProperty("saleId").GetString()}/detail");
        Assert.Equal(("Completed", 3750L), (detail.GetProperty("status").GetString(), detail.GetProperty("grandTotal").GetInt64()));
    }
}
