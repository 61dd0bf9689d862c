/*
 * Integration tests for the Hugin S1 PC-link driver against an in-process HuginDeviceServer.
 * Through IAsyncLifetime, a fresh server is started before each test and disposed after it, so the
 * device counters start over and the first receipt is always 0001. Driver builds the named
 * HttpClient with HuginCertificateValidator as the certificate check and pins the server's
 * fingerprint or a given one. Faults are injected through the server's State. Most tests pair
 * first, because the driver refuses calls before pairing.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using HuginS1Device;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink.Tests;

public sealed class HuginS1PcLinkFiscalDeviceTests : IAsyncLifetime
{
    /// <summary>
    /// The serial the server reports, which the driver is configured to expect.
    /// </summary>
    private const string Serial = "HGN00004711";
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Assigned in InitializeAsync before each test runs.
    /// </summary>
    private HuginDeviceServer _device = null!;

    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back through _device.Port.
    /// </summary>
    public async Task InitializeAsync() => _device = await HuginDeviceServer.StartAsync(0, Serial);

    public async Task DisposeAsync() => await _device.DisposeAsync();

    /// <summary>The named client as the host registers it: certificates go through the pin check.</summary>
    private HuginS1PcLinkFiscalDevice Driver(string? pin = "", string host = "127.0.0.1")
    {
        // With the default pin argument the driver pins the server's real fingerprint. A null pin
        // is passed through, which the first-use trust test relies on, and any other string is
        // pinned as it is.
        var services = new ServiceCollection();
        services.AddHttpClient(HuginS1PcLinkFiscalDevice.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HuginCertificateValidator.Validate
            });
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new HuginS1PcLinkFiscalDevice(factory, new HuginConnectionOptions(
            host, _device.Port, "1234567890", "KASA-01", Serial,
            pin == "" ? _device.CertificateFingerprint : pin, 10, true));
    }

    /// <summary>
    /// Pairs a default driver and asserts that it succeeded. Sale, report and recovery tests need
    /// this first.
    /// </summary>
    private async Task<HuginS1PcLinkFiscalDevice> PairedDriver()
    {
        var driver = Driver();
        Assert.True((await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct)).IsSuccess);
        return driver;
    }

    /// <summary>
    /// Adds 2 × 12.50 = 25.00 at 10% and 1 × 20.00 at 1%, for 45.00 in all.
    /// </summary>
    private static async Task<FiscalSaleHandle> BeginTwoItemsAsync(HuginS1PcLinkFiscalDevice driver, string transactionId)
    {
        var handle = (await driver.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("SALE-" + transactionId, transactionId, "T1", "POS", ""), Ct)).Value!;
        await driver.AddItemAsync(handle, new FiscalItem(1, "Çay", new QuantityScaled(2000), "adet", new MoneyMinor(1250), new VatRateBp(1000)), Ct);
        await driver.AddItemAsync(handle, new FiscalItem(2, "Simit", new QuantityScaled(1000), "adet", new MoneyMinor(2000), new VatRateBp(100)), Ct);
        return handle;
    }

    /// <summary>
    /// A single card payment covers the full 45.00 before the sale is completed.
    /// </summary>
    private static async Task<FiscalResult<FiscalReceipt>> SellByCardAsync(HuginS1PcLinkFiscalDevice driver, string transactionId)
    {
        var handle = await BeginTwoItemsAsync(driver, transactionId);
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(4500), null), Ct);
        return await driver.CompleteSaleAsync(handle, Ct);
    }

    [Fact]
    public async Task Pairing_trusts_the_certificate_on_first_use_and_reports_serial_and_fingerprint()
    {
        // With no pin, pairing accepts the certificate it sees. It returns the serial and
        // fingerprint it observed, and the expectedSerial entry is sent along for comparison.
        var driver = Driver(pin: null);

        var paired = await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string> { ["expectedSerial"] = Serial }), Ct);

        Assert.True(paired.IsSuccess, paired.Error?.TechnicalDetailMasked);
        Assert.Equal(Serial, paired.Value!.ObservedSerialNumber);
        Assert.Equal(_device.CertificateFingerprint, paired.Value.ObservedCertificateFingerprint);
    }

    [Fact]
    public async Task Health_check_needs_pairing_first()
    {
        var driver = Driver();

        var before = await driver.HealthCheckAsync(Ct);
        await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct);
        var after = await driver.HealthCheckAsync(Ct);

        // A health check before pairing fails with a not-paired code. The same driver is healthy
        // once it has paired.
        Assert.Equal("ERR_NOT_PAIRED", before.Error?.Code);
        Assert.True(after.IsSuccess && after.Value!.IsHealthy);
    }

    [Fact]
    public async Task Card_sale_with_two_items_completes_with_the_device_receipt_number()
    {
        var driver = await PairedDriver();

        var receipt = await SellByCardAsync(driver, "TX-1");

        Assert.True(receipt.IsSuccess, receipt.Error?.TechnicalDetailMasked);
        Assert.Equal("0001", receipt.Value!.FiscalReceiptNo);
        Assert.Equal(new MoneyMinor(4500), receipt.Value.Total);
        // The receipt returns the card charge that the device terminal made for the whole amount.
        Assert.Equal(new MoneyMinor(4500), Assert.Single(receipt.Value.CardPayments!).Amount);
    }

    [Fact]
    public async Task Open_sale_is_cancelled_on_the_device()
    {
        var driver = await PairedDriver();
        // The sale is left open with no payment, so there is an active document on the device to
        // cancel.
        await BeginTwoItemsAsync(driver, "TX-2");

        var cancelled = await driver.CancelActiveDocumentAsync(Ct);
        var open = await driver.GetActiveDocumentAsync(Ct);

        Assert.Equal("CANCELLED", cancelled.Value!.DocumentStatus);
        Assert.Equal("0001", cancelled.Value.CancelDocumentNo);
        // After the cancel there is no open document left.
        Assert.Null(open.Value);
    }

    [Fact]
    public async Task Card_refund_goes_back_through_the_device_terminal()
    {
        var driver = await PairedDriver();
        // The acquirer id and bank reference come from the original card charge, so the refund is
        // sent back to that card.
        var card = (await SellByCardAsync(driver, "TX-3")).Value!.CardPayments![0];

        var refund = await driver.RefundSaleAsync(new RefundRequest("SALE-TX-3", "0001", "FRF-3", [], [],
            [new CardRefundDetail(card.AcquirerId, card.BankReferenceNo, new MoneyMinor(2000))]), Ct);
        // The same refund reference with a larger card amount is refused with an amount-exceeded
        // code.
        var tooMuch = await driver.RefundSaleAsync(new RefundRequest("SALE-TX-3", "0001", "FRF-3", [], [],
            [new CardRefundDetail(card.AcquirerId, card.BankReferenceNo, new MoneyMinor(2600))]), Ct);

        Assert.True(refund.IsSuccess, refund.Error?.TechnicalDetailMasked);
        Assert.Equal(new MoneyMinor(2000), refund.Value!.Total);
        Assert.Equal("ERR_REFUND_AMOUNT_EXCEEDED", tooMuch.Error?.Code);
    }

    [Fact]
    public async Task X_and_Z_reports_are_printed()
    {
        var driver = await PairedDriver();
        await SellByCardAsync(driver, "TX-4");

        var x = await driver.PrintXReportAsync(Ct);
        var z = await driver.PrintZReportAsync(Ct);

        Assert.Equal("0002", x.Value!.ReportNo);
        Assert.Equal("0001", z.Value!.ReportNo);
    }

    [Fact]
    public async Task Sale_whose_answer_was_lost_is_recovered_as_completed_by_its_document_id()
    {
        var driver = await PairedDriver();
        var handle = await BeginTwoItemsAsync(driver, "TX-5");
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Cash, new MoneyMinor(4500), null), Ct);
        // The server carries out the next finalize but drops its reply, so the driver sees a lost
        // answer instead of a receipt.
        _device.State.DropNextResponse("setDocumentFinalize");

        var lost = await driver.CompleteSaleAsync(handle, Ct);
        // Recovery looks the sale up by the device document id that was kept on the handle, and it
        // finds the completed receipt 0001.
        var recovered = await driver.RecoverInterruptedTransactionAsync("TX-5", handle.DeviceDocumentId, Ct);

        Assert.True(lost.Error!.RequiresRecovery);
        Assert.Equal(FiscalSaleState.Completed, recovered.Value!.ResolvedState);
        Assert.Equal("0001", recovered.Value.Receipt!.FiscalReceiptNo);
    }

    [Fact]
    public async Task Document_gone_from_the_device_window_needs_an_operator_decision()
    {
        var driver = await PairedDriver();

        // The server has no document with this id, so recovery returns the out-of-window code and
        // does not guess a state.
        var recovered = await driver.RecoverInterruptedTransactionAsync("TX-6", "0001-99999", Ct);

        Assert.Equal(HuginS1PcLinkFiscalDevice.RecoverOutOfWindowCode, recovered.Error?.Code);
    }

    [Fact]
    public async Task Two_cards_are_charged_one_by_one_before_the_receipt_is_printed()
    {
        var driver = await PairedDriver();
        var handle = await BeginTwoItemsAsync(driver, "TX-7");
        // Two card payments of 30.00 and 15.00 make up the 45.00. The receipt lists them in the
        // order they were added.
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(3000), null), Ct);
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(1500), null), Ct);

        var receipt = await driver.CompleteSaleAsync(handle, Ct);

        Assert.True(receipt.IsSuccess, receipt.Error?.TechnicalDetailMasked);
        Assert.Equal([3000L, 1500L], receipt.Value!.CardPayments!.Select(c => c.Amount.Minor));
    }

    [Fact]
    public async Task Declined_card_is_reported_with_its_condition()
    {
        var driver = await PairedDriver();
        // From now on the server declines every card charge.
        _device.State.DeclineCards = true;

        var declined = await SellByCardAsync(driver, "TX-8");

        Assert.Equal("ERR_EFT_DECLINED", declined.Error?.Code);
        // The decline is reported both as a device code and as the CardDeclined condition.
        Assert.Equal(FiscalCondition.CardDeclined, declined.Error!.Condition);
    }

    [Fact]
    public async Task Certificate_with_another_fingerprint_is_refused()
    {
        // A pin that is not the server's fingerprint makes the certificate check fail, and the
        // failure surfaces as a driver error code.
        var driver = Driver(pin: new string('A', 64));

        var health = await driver.HealthCheckAsync(Ct);

        Assert.Equal("HUGIN_CERT_MISMATCH", health.Error?.Code);
    }

    [Fact]
    public async Task Public_host_is_refused_before_any_call()
    {
        // A public address is refused with a host-not-private code rather than a connection error.
        var driver = Driver(host: "8.8.8.8");

        var paired = await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct);

        Assert.Equal("HUGIN_HOST_NOT_PRIVATE", paired.Error?.Code);
    }
}
