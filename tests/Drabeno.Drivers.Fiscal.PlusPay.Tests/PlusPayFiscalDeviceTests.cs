/*
 * Tests run PlusPayFiscalDevice against a PlusPay cloud stub that is started fresh for each test,
 * with a separate journal file per test. Each test checks the driver result against the orders and
 * end-of-day records the stub holds. SellAsync posts a 65.00 two-item card sale whose second VAT
 * rate can be changed, so that a zero rate can be refused. Terminal behaviour on the shared cloud
 * options is set before selling to produce timeouts and declines. The journal is then read back
 * directly to check the state each outcome leaves.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Drivers.Fiscal.PlusPay;
using Drabeno.Primitives;
using Drabeno.Stubs.PlusPayCloud;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.Drivers.Fiscal.PlusPay.Tests;

public sealed class PlusPayFiscalDeviceTests : IAsyncLifetime
{
    /// <summary>
    /// One factory for the whole class, built once.
    /// </summary>
    private static readonly IHttpClientFactory Http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    private readonly PlusPayCloudOptions _cloudOptions = new();
    /// <summary>
    /// A new Guid per test instance keeps journals apart, and DisposeAsync deletes the file.
    /// </summary>
    private readonly string _journal = Path.Combine(Path.GetTempPath(), "pluspay-tests", Guid.NewGuid() + ".jsonl");
    private PlusPayCloudServer _cloud = null!;

    public async Task InitializeAsync() => _cloud = await PlusPayCloudServer.StartAsync(_cloudOptions);

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        File.Delete(_journal);
    }

    /// <summary>
    /// Polling every 20 ms and giving up on the sale result after 1 s keeps the timeout tests
    /// short.
    /// </summary>
    private PlusPayConnectionOptions Options(string secret = "secret-key") =>
        new(_cloud.BaseUrl, false, false, "api-key", secret, "PP0000001", _journal)
        {
            PollInterval = TimeSpan.FromMilliseconds(20),
            SaleResultTimeout = TimeSpan.FromSeconds(1),
        };

    private PlusPayFiscalDevice Device(PlusPayConnectionOptions? options = null)
    {
        options ??= Options();
        // Every delay the device asks for is capped at 20 ms, and the cancellation token is still
        // passed on.
        return new PlusPayFiscalDevice(new HttpPlusPayApi(Http, options), options,
            delay: (span, ct) => Task.Delay(TimeSpan.FromMilliseconds(Math.Min(span.TotalMilliseconds, 20)), ct));
    }

    /// <summary>Two items (2 × 12.50 at %10, 1 × 40.00 at %20) paid by card: 65.00 TL.</summary>
    private static async Task<FiscalResult<FiscalReceipt>> SellAsync(PlusPayFiscalDevice device, string tx, int secondVat = 2000)
    {
        var handle = (await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("S-" + tx, tx, "T1", "Ayşe", "11111111111"), default)).Value!;
        await device.AddItemAsync(handle, new FiscalItem(1, "Çay", new QuantityScaled(2000), "adet", new MoneyMinor(1250), new VatRateBp(1000)), default);
        // secondVat defaults to 2000 bp, which is 20 %. Passing 0 without an exemption code makes
        // the sale fail before anything is sent.
        await device.AddItemAsync(handle, new FiscalItem(2, "Tost", new QuantityScaled(1000), "adet", new MoneyMinor(4000), new VatRateBp(secondVat)), default);
        await device.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(6500), null), default);
        return await device.CompleteSaleAsync(handle, default);
    }

    [Fact]
    public async Task Two_item_card_sale_is_sent_and_completed()
    {
        var result = await SellAsync(Device(), "FTX2#000001");

        Assert.True(result.IsSuccess, result.Error?.UserMessage);
        var order = Assert.Single(_cloud.Orders);
        // The order is fully paid: 2 × 12.50 + 40.00 = 6500 minor.
        Assert.Equal(("SUCCESS", 6500L), (order.Status, order.PaidMinor));
        Assert.Equal(order.InvoiceNumber, result.Value!.FiscalReceiptNo);
        Assert.Equal("MDY-FTX2-000001", result.Value.FiscalReference);
        Assert.Equal([new VatRateBp(1000), new VatRateBp(2000)], result.Value.VatBreakdown.Select(b => b.Rate));
    }

    [Fact]
    public async Task Completed_sale_payment_is_cancelled()
    {
        var device = Device();
        var sale = await SellAsync(device, "FTX2#000002");

        var cancel = await device.CancelCompletedSaleAsync("FTX2#000002", sale.Value!.FiscalReference, default);

        Assert.True(cancel.IsSuccess, cancel.Error?.UserMessage);
        // Cancelling leaves the order's single transaction in CANCEL.
        Assert.Equal("CANCEL", Assert.Single(_cloud.Orders[0].Transactions).Status);
    }

    [Fact]
    public async Task End_of_day_is_taken_and_closes_the_day_for_cancels()
    {
        var device = Device();
        var sale = await SellAsync(device, "FTX2#000003");

        // The Z report is recorded in the cloud as one end-of-day entry.
        var z = await device.PrintZReportAsync(default);

        Assert.True(z.IsSuccess, z.Error?.UserMessage);
        Assert.Single(_cloud.EndOfDays);
        // After the end of day, cancelling the same sale is rejected, so the day is closed for
        // cancels.
        var cancel = await device.CancelCompletedSaleAsync("FTX2#000003", sale.Value!.FiscalReference, default);
        Assert.Equal("PLUSPAY_CANCEL_REJECTED", cancel.Error!.Code);
    }

    [Fact]
    public async Task Interrupted_sale_is_found_in_the_journal_after_restart_and_resolved()
    {
        // With no terminal action the order is never paid, so the first sale times out and stays
        // in the journal.
        _cloudOptions.Terminal = TerminalAction.None;
        var first = await SellAsync(Device(), "FTX2#000004");
        Assert.Equal("PLUSPAY_RESULT_TIMEOUT", first.Error!.Code);

        // Pay settles the order late. The new device shares the journal path, which models a
        // restart.
        _cloud.Pay("MDY-FTX2-000004");
        var restarted = Device();
        var handle = await restarted.BeginFiscalSaleAsync(
            new BeginFiscalSaleRequest("S-2", "FTX2#000004", "T1", "Ayşe", "11111111111", ResumeDeviceDocumentId: "MDY-FTX2-000004"), default);
        var resumed = await restarted.CompleteSaleAsync(handle.Value!, default);

        Assert.True(resumed.IsSuccess, resumed.Error?.UserMessage);
        Assert.Equal(_cloud.Orders[0].InvoiceNumber, resumed.Value!.FiscalReceiptNo);
        // Only one transaction on the order means resuming did not collect payment a second time.
        Assert.Single(_cloud.Orders[0].Transactions);
    }

    [Fact]
    public async Task Refused_token_is_reported_as_an_auth_failure()
    {
        // A wrong secret must map to both the PLUSPAY_AUTH code and the AuthFailure condition.
        var result = await Device(Options(secret: "wrong-secret")).InitializeAsync(null!, default);

        Assert.Equal("PLUSPAY_AUTH", result.Error!.Code);
        Assert.Equal(FiscalCondition.AuthFailure, result.Error.Condition);
    }

    [Fact]
    public async Task Sale_whose_result_never_comes_times_out_and_stays_unresolved()
    {
        _cloudOptions.Terminal = TerminalAction.None;

        var result = await SellAsync(Device(), "FTX2#000005");

        Assert.Equal("PLUSPAY_RESULT_TIMEOUT", result.Error!.Code);
        // After a timeout, the journal keeps the order unresolved in the Collecting state.
        Assert.Equal(PlusPayRecordState.Collecting, Assert.Single(new PlusPayOrderJournal(_journal).Unresolved("PP0000001")).State);
    }

    [Fact]
    public async Task Declined_card_cancels_the_unpaid_order()
    {
        // The stub now declines the card at the terminal.
        _cloudOptions.Terminal = TerminalAction.Decline;

        var result = await SellAsync(Device(), "FTX2#000006");

        Assert.Equal("PLUSPAY_CARD_DECLINED", result.Error!.Code);
        // The unpaid order is cancelled in the cloud, and the journal records it as Declined.
        Assert.Equal("CANCEL", _cloud.Orders[0].Status);
        Assert.Equal(PlusPayRecordState.Declined, new PlusPayOrderJournal(_journal).Find("MDY-FTX2-000006")!.State);
    }

    [Fact]
    public async Task Zero_vat_without_exemption_code_is_refused_before_collecting()
    {
        // A 0 % rate on the second item is refused before any order reaches the cloud, and the
        // journal records the sale as NotSent.
        var result = await SellAsync(Device(), "FTX2#000007", secondVat: 0);

        Assert.Equal("PLUSPAY_VAT_UNSUPPORTED", result.Error!.Code);
        Assert.Empty(_cloud.Orders);
        Assert.Equal(PlusPayRecordState.NotSent, new PlusPayOrderJournal(_journal).Find("MDY-FTX2-000007")!.State);
    }
}
