/*
 * Tests reports and receipt templates against data made through the program's own routes.
 * SoldAsync signs in, creates a product and records one cash sale through POST /sales, and the
 * report tests then ask for the From–To window around that sale. The end-of-day report must count
 * the sale, a generated unified report must be readable again by its reference, and only one
 * active receipt template is taken for the same document type.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Reports;

public sealed class ReportsTests
{
    /// <summary>
    /// From and To are fixed once for the class, one hour either side of that moment, so a sale
    /// made during a test falls inside the window; the literal Z is accurate because the value
    /// comes from UtcNow.
    /// </summary>
    private static readonly string From = DateTimeOffset.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
    private static readonly string To = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>Signs in (the shift opens) and sells 2 × 12,50 TL for cash through POST /sales.</summary>
    private static async Task<HttpClient> SoldAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();
        // Worked sale: quantity 2000 in thousandths at 1250 gives 2500, which the single CASH
        // payment of 2500 settles exactly, and which the end-of-day report must show as net sales.
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
        {
            Content = JsonContent.Create(new CreateSaleRequest(me.GetProperty("shiftId").GetString()!, null, 0, null,
                [new CreateSaleLineRequest(productId!, 2000, null, 0, null)], [new CreateSalePaymentRequest("CASH", 2500, 0, "")]))
        };
        // A fresh key per call, so every SoldAsync records its own sale.
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var sold = await client.SendAsync(post);
        Assert.True(sold.IsSuccessStatusCode, await sold.Content.ReadAsStringAsync());
        return client;
    }

    [Fact]
    public async Task The_end_of_day_report_counts_a_cash_sale_made_through_the_register()
    {
        using var host = new LocalCoreHost();
        var client = await SoldAsync(host);

        var response = await client.GetAsync($"/api/reports/end-of-day?from={From}&to={To}");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        var eod = JsonDocument.Parse(body).RootElement.GetProperty("endOfDay");
        // The end-of-day fields come back as strings, hence the expected "2500" and "1".
        Assert.Equal(("2500", "1"), (eod.GetProperty("net_sales_minor").GetString(), eod.GetProperty("receipt_count").GetString()));
    }

    [Fact]
    public async Task A_generated_unified_report_is_stored_and_read_back_by_its_reference()
    {
        using var host = new LocalCoreHost();
        var client = await SoldAsync(host);

        var generated = await client.PostAsJsonAsync("/api/reports/unified/generate", new { from = From, to = To });
        var body = await generated.Content.ReadAsStringAsync();
        Assert.True(generated.IsSuccessStatusCode, body);
        // The reference taken from the generate answer must appear again in the body read back
        // through it.
        var reference = JsonDocument.Parse(body).RootElement.GetProperty("report").GetProperty("referenceNo").GetString();

        var again = await client.GetAsync($"/api/reports/unified/{reference}");
        Assert.True(again.IsSuccessStatusCode, await again.Content.ReadAsStringAsync());
        Assert.Contains(reference!, await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_receipt_template_created_in_the_back_office_is_listed_and_a_second_active_one_for_the_same_scope_is_refused()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var template = new { documentType = "SATIS_FISI", name = "Standart", config = new
        {
            baslik = "Drabeno", altBilgi = "", altBilgi2 = "", logoWidthPx = 128, paperWidth = 80, fontDensity = "normal",
            qrContent = "", lineColumns = new { }, customSections = Array.Empty<object>(),
        }, isActive = true };

        var created = await client.PostAsJsonAsync("/backoffice/receipt-templates", template);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The identical body is a second active template for the same document type, so it is
        // refused with 409 and the list still holds only the first.
        var second = await client.PostAsJsonAsync("/backoffice/receipt-templates", template);

        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        var list = await client.GetFromJsonAsync<JsonElement>("/backoffice/receipt-templates");
        Assert.Equal("Standart", Assert.Single(list.GetProperty("templates").EnumerateArray()).GetProperty("name").GetString());
    }
}
