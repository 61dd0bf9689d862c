/*
 * Integration tests drive OdealFiscalDevice over HTTP against an in-process Odeal cloud stub that
 * is started fresh for every test. Each test checks both what the driver returns and what the stub
 * recorded. Each test also gets its own journal file, so recovery tests can build a second device
 * on the same path to model a restart. SellAsync is the shared sale path: begin, two items, one
 * card payment, complete. Tests that need a stuck terminal set Terminal on the shared cloud
 * options before selling, and the last test calls OdealResultEvaluator directly on hand-built
 * report rows.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Drivers.Fiscal.OdealD2D;
using Drabeno.Primitives;
using Drabeno.Stubs.OdealCloud;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.Drivers.Fiscal.OdealD2D.Tests;

public sealed class OdealFiscalDeviceTests : IAsyncLifetime
{
    /// <summary>
    /// One factory serves every test in the class, so it is built once instead of once per test.
    /// </summary>
    private static readonly IHttpClientFactory Http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    /// <summary>
    /// The stub is started with this same instance, and some tests change Terminal on it after
    /// start-up. Their assertions expect the running stub to follow that change.
    /// </summary>
    private readonly OdealCloudOptions _cloudOptions = new();
    /// <summary>
    /// xUnit builds a new class instance per test, so the Guid gives each test its own journal
    /// file, which DisposeAsync deletes.
    /// </summary>
    private readonly string _journal = Path.Combine(Path.GetTempPath(), "odeal-tests", Guid.NewGuid() + ".jsonl");
    private OdealCloudServer _cloud = null!;

    /// <summary>
    /// Runs before each test, so _cloud.BaseUrl is available by the time Options reads it.
    /// </summary>
    public async Task InitializeAsync() => _cloud = await OdealCloudServer.StartAsync(_cloudOptions);

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        File.Delete(_journal);
    }

    /// <summary>
    /// The secret is a parameter so the auth test can send a wrong one. The 20 ms poll and 1 s
    /// result timeout keep timeout tests to about a second, and the address callback always yields
    /// the same city and district.
    /// </summary>
    private OdealConnectionOptions Options(string secret = "secret-key") =>
        new(_cloud.BaseUrl, false, false, "merchant-key", secret, "DEVICE-1", _journal)
        {
            PollInterval = TimeSpan.FromMilliseconds(20),
            SaleResultTimeout = TimeSpan.FromSeconds(1),
            CustomerAddress = _ => Task.FromResult<OdealCustomerAddress?>(new("İstanbul", "Kadıköy")),
        };

    private OdealFiscalDevice Device(OdealConnectionOptions? options = null)
    {
        options ??= Options();
        // The injected delay caps every wait the device asks for at 20 ms, so a 5 s backoff
        // becomes 20 ms, while still honouring the cancellation token.
        return new OdealFiscalDevice(new HttpOdealApi(Http, options), options,
            delay: (span, ct) => Task.Delay(TimeSpan.FromMilliseconds(Math.Min(span.TotalMilliseconds, 20)), ct));
    }

    /// <summary>Two items (2 × 12.50 at %10, 1 × 40.00 at %20) paid by card: 65.00 TL.</summary>
    private static async Task<(FiscalSaleHandle Handle, FiscalResult<FiscalReceipt> Result)> SellAsync(OdealFiscalDevice device, string tx, long payMinor = 6500)
    {
        // Value! assumes begin succeeded. The item and payment results are ignored, so any failure
        // shows up only in the result of CompleteSaleAsync.
        var handle = (await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("S-" + tx, tx, "T1", "Ayşe", "11111111111"), default)).Value!;
        // QuantityScaled(2000) is two units and 1250 is 12.50, giving 25.00 at 10 %. Together with
        // the 40.00 item below, the basket totals 6500 minor.
        await device.AddItemAsync(handle, new FiscalItem(1, "Çay", new QuantityScaled(2000), "adet", new MoneyMinor(1250), new VatRateBp(1000)), default);
        await device.AddItemAsync(handle, new FiscalItem(2, "Tost", new QuantityScaled(1000), "adet", new MoneyMinor(4000), new VatRateBp(2000)), default);
        // payMinor lets a test underpay: 6000 against the 6500 total drives the mismatch test.
        await device.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(payMinor), null), default);
        return (handle, await device.CompleteSaleAsync(handle, default));
    }

    [Fact]
    public async Task Two_item_card_sale_is_sent_and_completed()
    {
        var (_, result) = await SellAsync(Device(), "FTX1#000001");

        Assert.True(result.IsSuccess, result.Error?.UserMessage);
        var basket = Assert.Single(_cloud.Baskets);
        // The whole 6500 is expected on the basket as one CREDITCARD payment.
        Assert.Equal(("CREDITCARD", 6500L), Assert.Single(basket.Payments));
        Assert.Equal(basket.InvoiceNumber, result.Value!.FiscalReceiptNo);
        // The reference is derived from the transaction id, so FTX1#000001 becomes
        // MDY-FTX1-000001.
        Assert.Equal("MDY-FTX1-000001", result.Value.FiscalReference);
        Assert.Equal(6500, result.Value.Total.Minor);
        // The order of the breakdown is asserted: the 10 % group comes before the 20 % group.
        Assert.Equal([new VatRateBp(1000), new VatRateBp(2000)], result.Value.VatBreakdown.Select(b => b.Rate));
    }

    [Fact]
    public async Task Completed_sale_payment_is_cancelled()
    {
        var device = Device();
        var (_, sale) = await SellAsync(device, "FTX1#000002");

        // The cancel identifies the sale by both the transaction id and the fiscal reference
        // returned by the sale.
        var cancel = await device.CancelCompletedSaleAsync("FTX1#000002", sale.Value!.FiscalReference, default);

        Assert.True(cancel.IsSuccess, cancel.Error?.UserMessage);
        Assert.Equal(BasketStatus.PaymentCancelled, Assert.Single(_cloud.Baskets).Status);
    }

    [Fact]
    public async Task Transactions_report_lists_the_paid_basket()
    {
        await SellAsync(Device(), "FTX1#000003");
        // The date is taken at UTC+3, and the query spans one day on either side, so a run near
        // midnight still covers the sale.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3));

        // The report is read straight from HttpOdealApi rather than through the device.
        var report = await new HttpOdealApi(Http, Options()).GetTransactionsAsync("MDY-FTX1-000003", today.AddDays(-1), today.AddDays(1), default);

        var row = Assert.Single(report.Value!);
        Assert.Equal(("SUCCESS", 6500L, "COMPLETED"), (row.CurrentStatus, row.AmountMinor, row.BasketStatus));
        Assert.Equal(_cloud.Baskets[0].InvoiceNumber, row.InvoiceNumber);
    }

    [Fact]
    public async Task Interrupted_sale_is_found_in_the_journal_after_restart_and_resolved()
    {
        // With no terminal action the stub never pays the basket, so this first sale runs into
        // SaleResultTimeout.
        _cloudOptions.Terminal = TerminalAction.None;
        var (_, first) = await SellAsync(Device(), "FTX1#000004");
        Assert.Equal("ODEAL_RESULT_TIMEOUT", first.Error!.Code);

        // Pay settles the basket after the timeout. The new device below uses the same journal
        // path, which models a restart.
        _cloud.Pay("MDY-FTX1-000004");
        var restarted = Device();
        // ResumeDeviceDocumentId points the begin at the journalled basket, and Assert.Single
        // below checks that no second basket was posted.
        var handle = await restarted.BeginFiscalSaleAsync(
            new BeginFiscalSaleRequest("S-2", "FTX1#000004", "T1", "Ayşe", "11111111111", ResumeDeviceDocumentId: "MDY-FTX1-000004"), default);
        var resumed = await restarted.CompleteSaleAsync(handle.Value!, default);

        Assert.True(resumed.IsSuccess, resumed.Error?.UserMessage);
        Assert.Equal(6500, resumed.Value!.Total.Minor);
        Assert.Single(_cloud.Baskets);
    }

    [Fact]
    public async Task Refused_token_is_reported_as_an_auth_failure()
    {
        // A wrong secret makes the stub refuse the token, and InitializeAsync is expected to
        // report ODEAL_AUTH.
        var result = await Device(Options(secret: "wrong-secret")).InitializeAsync(null!, default);

        Assert.Equal("ODEAL_AUTH", result.Error!.Code);
    }

    [Fact]
    public async Task Sale_whose_result_never_comes_times_out_and_stays_unresolved()
    {
        _cloudOptions.Terminal = TerminalAction.None;

        var (_, result) = await SellAsync(Device(), "FTX1#000005");

        Assert.Equal("ODEAL_RESULT_TIMEOUT", result.Error!.Code);
        // The outcome is reported as unknown rather than failed, and the journal keeps the basket
        // as Posted so it stays among the unresolved entries for DEVICE-1.
        Assert.Equal(FiscalCondition.SaleOutcomeUnknown, result.Error.Condition);
        Assert.Equal(OdealBasketState.Posted, Assert.Single(new OdealBasketJournal(_journal).Unresolved("DEVICE-1")).State);
    }

    [Fact]
    public async Task Payments_short_of_the_total_are_refused_and_recovery_reports_not_created()
    {
        var device = Device();
        var (_, result) = await SellAsync(device, "FTX1#000006", payMinor: 6000);

        Assert.Equal("ODEAL_TOTAL_MISMATCH", result.Error!.Code);
        // Recovery for the refused transaction is expected to report that no sale was created.
        var recovery = await device.RecoverInterruptedTransactionAsync("FTX1#000006", null, default);
        Assert.Equal(FiscalSaleState.NotCreated, recovery.Value!.ResolvedState);
    }

    [Fact]
    public async Task Cashier_cancel_deletes_the_open_basket_and_ends_the_wait()
    {
        _cloudOptions.Terminal = TerminalAction.None;
        // The 10 s result timeout keeps the sale waiting long enough for the cancel to reach it.
        var device = Device(Options() with { SaleResultTimeout = TimeSpan.FromSeconds(10) });
        // Deliberately not awaited: the sale runs while the loop waits up to 500 × 10 ms = 5 s for
        // the stub to receive the basket.
        var sale = SellAsync(device, "FTX1#000007");
        for (int i = 0; i < 500 && _cloud.Baskets.Count == 0; i++) await Task.Delay(10);

        // Cancelling the active document is expected to delete the open basket in the cloud.
        var cancel = await device.CancelActiveDocumentAsync(default);

        Assert.True(cancel.IsSuccess, cancel.Error?.UserMessage);
        Assert.Equal(BasketStatus.Deleted, _cloud.Baskets[0].Status);
        // Awaiting the sale only now shows that the cancel ended its wait with the cashier-cancel
        // code.
        Assert.Equal("ODEAL_CANCELLED_BY_CASHIER", (await sale).Result.Error!.Code);
    }

    [Theory]
    [InlineData("SUCCESS", 6500, "CANCELLED", 6500, OdealVerdictKind.Conflict)]   // success beside a cancellation
    [InlineData("SUCCESS", 4000, "SUCCESS", 2500, OdealVerdictKind.Completed)]    // paid in two parts
    [InlineData("SUCCESS", 4000, "FAILED", 2500, OdealVerdictKind.Pending)]       // partial so far
    [InlineData("SUCCESS", 6500, "SUCCESS", 100, OdealVerdictKind.Conflict)]      // more than the basket
    public void Evaluator_settles_report_rows(string s1, long a1, string s2, long a2, OdealVerdictKind expected)
    {
        // Rows differ only in status and amount, and their document id matches the one being
        // evaluated.
        OdealTransactionRow Row(string status, long amount) => new("MDY-X", "P", status, amount, null, null, null);

        // Against a 6500 total: two successful rows of 4000 + 2500 are Completed. A failed 2500
        // leaves only 4000 paid, which stays Pending. 6500 + 100 = 6600 exceeds the basket and is
        // a Conflict, as is a success beside a cancellation.
        var verdict = OdealResultEvaluator.Evaluate([Row(s1, a1), Row(s2, a2)], "MDY-X", 6500, false, OdealStatusVocabulary.Default);

        Assert.Equal(expected, verdict.Kind);
    }
}
