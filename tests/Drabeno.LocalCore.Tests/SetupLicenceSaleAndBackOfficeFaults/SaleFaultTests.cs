/*
 * Sells one product through /sales on a host prepared by SalesTests.ReadyAsync and checks what
 * follows the sale. With a mock fiscal profile saved as the default, the sale must come back
 * FiscalCompleted and carry a receipt number. With a NetworkReceiptPrinter saved as an
 * auto-printing receipt printer, the sale queues one receipt job by itself. Posting the same sale
 * to /print-jobs then queues a second job marked as a reprint, which the test reads straight from
 * the print_jobs table.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Printing;
using Drabeno.LocalCore.Tests.Sales;
using Drabeno.Stubs.NetworkReceiptPrinter;

namespace Drabeno.LocalCore.Tests.SetupLicenceSaleAndBackOfficeFaults;

/// <summary>A sale's fiscal receipt on a profile's device and its printed receipt, through the program's routes.</summary>
public sealed class SaleFaultTests
{
    /// <summary>
    /// Posts a cash sale with a fresh ULID as Idempotency-Key, so every call is a new sale, and
    /// returns the parsed body once success is asserted.
    /// </summary>
    private static async Task<JsonElement> SellAsync(HttpClient client, string shiftId, string productId)
    {
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales") { Content = JsonContent.Create(SalesTests.Cash(shiftId, productId, 1000, 1250, 0)) };
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var response = await client.SendAsync(post);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_sale_on_a_mock_fiscal_profile_gets_its_receipt_from_the_initialised_device()
    {
        // Turns on Fiscal:AllowMockDevice for the mock-fiscal profile created below, which is
        // marked as the default.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Fiscal:AllowMockDevice"] = "true" });
        var (client, _, shiftId, productId) = await SalesTests.ReadyAsync(host);
        var profile = await client.PostAsJsonAsync("/fiscal-devices", new
        {
            name = "Deneme yazarkasa", provider = "mock-fiscal", connectionType = "Mock", enabled = true, isDefault = true, timeoutSeconds = 15,
        });
        Assert.Equal(HttpStatusCode.Created, profile.StatusCode);

        var sale = await SellAsync(client, shiftId, productId);

        Assert.Equal("FiscalCompleted", sale.GetProperty("fiscalStatus").GetString());
        Assert.False(string.IsNullOrEmpty(sale.GetProperty("fiscalReceiptNo").GetString()));
    }

    [Fact]
    public async Task A_sale_prints_one_receipt_and_printing_it_again_is_a_reprint()
    {
        await using var printer = NetworkReceiptPrinter.Start();
        using var host = new LocalCoreHost();
        var (client, _, shiftId, productId) = await SalesTests.ReadyAsync(host);
        await PrintingTests.SaveReceiptPrinterAsync(client, printer.Port, autoPrint: true);
        var saleId = (await SellAsync(client, shiftId, productId)).GetProperty("saleId").GetString();

        // A second print of the same sale, asked for by hand after the automatic one.
        var again = await client.PostAsJsonAsync("/print-jobs", new { receiptType = "SALE", entityId = saleId });

        Assert.True(again.IsSuccessStatusCode, await again.Content.ReadAsStringAsync());
        using var conn = host.OpenDb();
        // Rows are ordered by created_at so the automatic job comes before the manual one;
        // is_reprint is read as a long.
        var jobs = (await conn.QueryAsync<(string? Purpose, long Reprint)>(
            "SELECT print_purpose, is_reprint FROM print_jobs WHERE sale_id=@Id ORDER BY created_at", new { Id = saleId })).ToArray();
        // Expected: the first RECEIPT job has is_reprint 0 and the second has 1.
        Assert.Equal(new[] { ("RECEIPT", 0L), ("RECEIPT", 1L) }, jobs.Select(j => (j.Purpose, j.Reprint)));
    }
}
