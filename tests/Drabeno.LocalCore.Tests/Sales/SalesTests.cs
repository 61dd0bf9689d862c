/*
 * Tests the sale flow at two levels: over HTTP through POST /sales and the sale detail route, and
 * directly on SalesService.CreateSaleAsync. The direct calls use a command that ToCommand builds
 * from a request, an idempotency key and the signed-in scope. ReadyAsync prepares a host with an
 * open shift and a 1250 inclusive-VAT product, and Cash builds a one-line, one-payment cash
 * request, so each test only supplies quantities and amounts. Results are checked through service
 * return values, HTTP responses and direct SQL counts. The last test follows an invoiced sale into
 * the e-invoice document and job stores.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Sales;

public sealed class SalesTests
{
    /// <summary>First setup and sign-in (which opens the shift; /auth/me gives the scope), and one product at 12,50 TL with 20 % VAT included and 10 in stock, created in the back office.</summary>
    internal static async Task<(HttpClient Client, AuthenticatedScope Scope, string ShiftId, string ProductId)> ReadyAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        // Every scope value and the shift id are read from the /auth/me body. GetProperty throws
        // here if a property is absent.
        string Claim(string name) => me.GetProperty(name).GetString()!;
        var scope = new AuthenticatedScope(Claim("tenantId"), Claim("branchId"), Claim("terminalId"), Claim("warehouseId"), Claim("userId"));
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        return (client, scope, Claim("shiftId"), productId);
    }

    /// <summary>
    /// Amounts are minor units and quantities are thousandths of a unit. Change is the part of paid
    /// handed back, so paid − change must match the sale total, as the short-paid test shows.
    /// lineDiscount defaults to no discount.
    /// </summary>
    internal static CreateSaleRequest Cash(string shiftId, string productId, long quantity, long paid, long change, long lineDiscount = 0) =>
        new(shiftId, null, 0, null,
            [new CreateSaleLineRequest(productId, quantity, null, lineDiscount, null)],
            [new CreateSalePaymentRequest("CASH", paid, change, "")]);

    [Fact]
    public async Task A_cash_sale_is_stored_and_read_back_through_the_sale_detail_and_the_shift_closes_over_it()
    {
        using var host = new LocalCoreHost();
        var (client, scope, shiftId, productId) = await ReadyAsync(host);
        // 2 units at 1250 make 2500, and paying 3000 with 500 change nets exactly that.
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales") { Content = JsonContent.Create(Cash(shiftId, productId, 2000, 3000, 500)) };
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var result = await (await client.SendAsync(post)).Content.ReadFromJsonAsync<JsonElement>();
        var saleId = result.GetProperty("saleId").GetString();

        // The response carries the computed total and fiscalStatus NotRequired. No fiscal device
        // is registered in this setup.
        Assert.Equal((2500L, "NotRequired"), (result.GetProperty("grandTotal").GetInt64(), result.GetProperty("fiscalStatus").GetString()));
        var detail = await client.GetFromJsonAsync<JsonElement>($"/sales/{saleId}/detail");
        // The detail route returns the sale's documentNo under the name receiptNumber.
        Assert.Equal(("Completed", 2500L, result.GetProperty("documentNo").GetString()), (detail.GetProperty("status").GetString(), detail.GetProperty("grandTotal").GetInt64(), detail.GetProperty("receiptNumber").GetString()));
        var line = Assert.Single(detail.GetProperty("lines").EnumerateArray());
        Assert.Equal(("Ayran", 2000L, 2500L), (line.GetProperty("productName").GetString(), line.GetProperty("soldQuantity").GetInt64(), line.GetProperty("lineTotal").GetInt64()));
        var pay = Assert.Single(detail.GetProperty("payments").EnumerateArray());
        Assert.Equal(("CASH", 3000L, 500L), (pay.GetProperty("method").GetString(), pay.GetProperty("amount").GetInt64(), pay.GetProperty("changeGiven").GetInt64()));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // Direct SQL confirms the sale row is tied to the shift that sign-in opened.
        Assert.Equal(shiftId, await conn.ExecuteScalarAsync<string>("SELECT shift_id FROM sales WHERE id=@Id", new { Id = saleId }));

        // Closes the shift through ShiftService directly on the same connection, for the scope's
        // tenant and terminal, with the current UTC time as the close time.
        var closed = await ShiftService.CloseOpenShiftAsync(conn, null, host.Services.GetRequiredService<SqlDialect>(),
            scope.TenantId, scope.TerminalId, DateTimeOffset.UtcNow, CancellationToken.None);
        // CashTotalMinor is 2500, the sale total, not the 3000 handed over, because the 500 change
        // is netted out. closed is non-null only if an open shift was found.
        Assert.Equal((2500L, 1L), (closed!.CashTotalMinor, closed.SaleCount));
    }

    [Fact]
    public async Task Vat_is_taken_out_of_inclusive_lines_and_added_to_exclusive_ones_and_the_totals_are_the_line_sums()
    {
        using var host = new LocalCoreHost();
        var (_, scope, shiftId, ayran) = await ReadyAsync(host);
        var simit = Ulid.NewUlid();
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            // The second product is written straight to the products table. It is priced 1000,
            // with tax_mode exclusive, vat_rate_bp 1000 (10 %) and track_stock 0.
            await conn.ExecuteAsync("""
                INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
                VALUES (@Id, @TenantId, 'Simit', 'ADET', 1000, 1000, 'exclusive', 0, @Now, @Now)
                """, new { Id = simit, scope.TenantId, Now = DateTimeOffset.UtcNow });
        }
        // 3 × 12,50 − 0,50 = 37,00 with 20 % inside (6,17); 1 × 10,00 + 10 % (1,00) = 11,00.
        var request = new CreateSaleRequest(shiftId, null, 0, null,
            [new CreateSaleLineRequest(ayran, 3000, null, 50, null), new CreateSaleLineRequest(simit, 1000, null, 0, null)],
            [new CreateSalePaymentRequest("CASH", 5000, 200, "")]);

        // The service is called without HTTP, and ToCommand attaches a fresh ULID key and the
        // scope.
        var result = await host.Services.GetRequiredService<SalesService>()
            .CreateSaleAsync(request.ToCommand(Ulid.NewUlid(), scope, null, null), CancellationToken.None);

        // Net 3700 ÷ 1,20 = 3083,33 rounds to 3083, leaving 617 VAT, and the exclusive line adds
        // 100 VAT to its 1000. The grand total 3700 + 1100 = 4800 is paid as 5000 less 200 change,
        // and only the 50 line discount counts as discount.
        Assert.Equal((3083L + 1000L, 617L + 100L, 4800L, 50L),
            (result.SubtotalNet.Minor, result.TotalVat.Minor, result.GrandTotal.Minor, result.TotalDiscount.Minor));
    }

    [Fact]
    public async Task A_sale_whose_payments_do_not_cover_the_total_or_whose_key_is_not_a_ulid_is_refused_and_not_stored()
    {
        using var host = new LocalCoreHost();
        var (_, scope, shiftId, productId) = await ReadyAsync(host);
        var sales = host.Services.GetRequiredService<SalesService>();

        // 2 units cost 2500, so 2400 paid with no change falls 100 short.
        var shortPaid = await Assert.ThrowsAsync<SaleValidationException>(() =>
            sales.CreateSaleAsync(Cash(shiftId, productId, 2000, 2400, 0).ToCommand(Ulid.NewUlid(), scope, null, null), CancellationToken.None));
        // The amounts match here, so only the key, which is not a ULID, makes the call fail.
        var badKey = await Assert.ThrowsAsync<SaleValidationException>(() =>
            sales.CreateSaleAsync(Cash(shiftId, productId, 2000, 2500, 0).ToCommand("kasa-1-satis-7", scope, null, null), CancellationToken.None));

        Assert.Equal(("PAYMENT_TOTAL_MISMATCH", "INVALID_IDEMPOTENCY_KEY"), (shortPaid.Code, badKey.Code));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // Zero rows in sales show that neither refused call stored anything.
        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales"));
    }

    [Fact]
    public async Task A_repeated_request_with_the_same_key_returns_the_first_sale_without_a_second_one()
    {
        using var host = new LocalCoreHost();
        var (_, scope, shiftId, productId) = await ReadyAsync(host);
        var sales = host.Services.GetRequiredService<SalesService>();
        // Both calls share this key, so the second must find the first sale instead of creating
        // another.
        var key = Ulid.NewUlid();

        var first = await sales.CreateSaleAsync(Cash(shiftId, productId, 1000, 1250, 0).ToCommand(key, scope, null, null), CancellationToken.None);
        var again = await sales.CreateSaleAsync(Cash(shiftId, productId, 1000, 1250, 0).ToCommand(key, scope, null, null), CancellationToken.None);

        // Both calls return the same id and document number, with WasAlreadyCreated false on the
        // first call and true on the repeat.
        Assert.Equal((first.SaleId, first.DocumentNo, false, true), (again.SaleId, again.DocumentNo, first.WasAlreadyCreated, again.WasAlreadyCreated));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // One row in each table shows the repeat wrote neither a sale nor a payment.
        Assert.Equal((1L, 1L), (await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales"),
            await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sale_payments")));
    }

    [Fact]
    public async Task An_invoiced_sale_queues_an_e_archive_document_whose_model_matches_the_sale_total()
    {
        using var host = new LocalCoreHost();
        var (_, scope, shiftId, productId) = await ReadyAsync(host);
        // An individual customer plus an EARSIV plan make this sale invoiced. 3 units at 1250 give
        // 3750, paid exactly.
        var customer = new FiscalInvoiceCustomer(FiscalInvoiceCustomerKind.Individual, "11111111111", "Ayşe", "Kaya", null, null,
            "Türkiye", "İzmir", "Konak", "Alsancak Mah.", null, null);
        var plan = new SaleEInvoicePlan("EARSIV", 3, "EARSIVFATURA", null, "KAGIT", null, null);

        var result = await host.Services.GetRequiredService<SalesService>().CreateSaleAsync(
            Cash(shiftId, productId, 3000, 3750, 0).ToCommand(Ulid.NewUlid(), scope, null, null, invoiceCustomer: customer, eInvoice: plan),
            CancellationToken.None);

        var doc = await host.Services.GetRequiredService<SaleEInvoiceDocumentStore>().GetAsync(scope.TenantId, result.SaleId, CancellationToken.None);
        Assert.Equal(("Pending", "EARSIV", false), (doc!.Status, doc.Kind, doc.IsNumbered));
        // The queued payload is the serialized input invoice model, read back with
        // EConnectJson.Options.
        var model = JsonSerializer.Deserialize<InputInvoiceModel>(doc.PayloadJson, EConnectJson.Options)!;
        // Validate returns null when the model agrees with the given total and a non-null result
        // when it does not. Moving the total by only 2 minor units must already make it fail.
        Assert.Null(EInvoiceModelValidator.Validate(model, result.GrandTotal.Minor));
        Assert.NotNull(EInvoiceModelValidator.Validate(model, result.GrandTotal.Minor + 2));
        // Exactly one ISSUE job, still Pending, is queued for the sale.
        var job = Assert.Single(await host.Services.GetRequiredService<EInvoiceJobStore>().ListForSaleAsync(result.SaleId, CancellationToken.None));
        Assert.Equal(("ISSUE", "Pending"), (job.Kind, job.Status));
    }
}
