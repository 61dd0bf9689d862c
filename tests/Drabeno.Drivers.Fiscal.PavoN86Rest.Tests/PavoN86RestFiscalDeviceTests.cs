/*
 * Tests run PavoN86RestFiscalDevice against a PavoDeviceServer stub on a loopback port, with
 * certificates checked by the same pin validator the host registers. Driver builds a fresh driver
 * whose pinned fingerprint defaults to the stub's own. PairedDriver pairs it first, because the
 * health check fails until pairing is done. SellAsync records a two-item 45.00 card sale under an
 * order number, which refund, cancel and recovery calls later use to find it. Stub switches such
 * as DropNextResponse and DeclineCards steer single tests toward lost replies and declined cards.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using Microsoft.Extensions.DependencyInjection;
using PavoN86Device;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest.Tests;

public sealed class PavoN86RestFiscalDeviceTests : IAsyncLifetime
{
    /// <summary>
    /// The stub reports this serial, and the connection options expect the same one.
    /// </summary>
    private const string Serial = "PAV0000004711";
    private static readonly CancellationToken Ct = CancellationToken.None;
    private PavoDeviceServer _device = null!;

    /// <summary>
    /// Port 0 is passed in, and the driver later reads the actual port from _device.Port.
    /// </summary>
    public async Task InitializeAsync() => _device = await PavoDeviceServer.StartAsync(0, Serial);

    public async Task DisposeAsync() => await _device.DisposeAsync();

    /// <summary>The named client as the host registers it: certificates go through the pin check.</summary>
    private PavoN86RestFiscalDevice Driver(string? pin = "", string host = "127.0.0.1")
    {
        var services = new ServiceCollection();
        // Registered under the driver's client name so that every server certificate goes through
        // PavoCertificateValidator.Validate.
        services.AddHttpClient(PavoN86RestFiscalDevice.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = PavoCertificateValidator.Validate
            });
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // For pin, an empty string means the stub's real fingerprint and null passes no pin, so
        // pairing trusts the first certificate. Any other text is used as given, for example 64
        // 'A' characters to force a mismatch.
        return new PavoN86RestFiscalDevice(factory, new PavoConnectionOptions(
            host, _device.Port, Serial, PavoConnectionOptions.DefaultFingerprint,
            pin == "" ? _device.CertificateFingerprint : pin, 10, false));
    }

    private async Task<PavoN86RestFiscalDevice> PairedDriver()
    {
        var driver = Driver();
        // Pairing must succeed here, because every caller of PairedDriver assumes it did.
        Assert.True((await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct)).IsSuccess);
        return driver;
    }

    private static async Task<FiscalResult<FiscalReceipt>> SellAsync(PavoN86RestFiscalDevice driver, string orderNo)
    {
        // The begin result is not checked: Value! assumes it succeeded.
        var handle = (await driver.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("SALE-" + orderNo, orderNo, "T1", "POS", ""), Ct)).Value!;
        await driver.AddItemAsync(handle, new FiscalItem(1, "Çay", new QuantityScaled(2000), "adet", new MoneyMinor(1250), new VatRateBp(1000)), Ct);
        // Two Çay at 12.50 plus one Simit at 20.00 give 45.00, matched by the single 4500 card
        // payment below.
        await driver.AddItemAsync(handle, new FiscalItem(2, "Simit", new QuantityScaled(1000), "adet", new MoneyMinor(2000), new VatRateBp(100)), Ct);
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(4500), null), Ct);
        return await driver.CompleteSaleAsync(handle, Ct);
    }

    [Fact]
    public async Task Pairing_trusts_the_certificate_on_first_use_and_reports_serial_and_fingerprint()
    {
        var driver = Driver(pin: null);

        // With no pin, pairing accepts the first certificate it sees and reports the serial and
        // fingerprint it observed, which must match the stub's.
        var paired = await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string> { ["expectedSerial"] = Serial }), Ct);

        Assert.True(paired.IsSuccess, paired.Error?.TechnicalDetailMasked);
        Assert.Equal(Serial, paired.Value!.ObservedSerialNumber);
        Assert.Equal(_device.CertificateFingerprint, paired.Value.ObservedCertificateFingerprint);
    }

    [Fact]
    public async Task Health_check_needs_pairing_first()
    {
        var driver = Driver();

        // Before pairing, the health check fails with the fingerprint-mismatch code even though
        // the pin is correct. After pairing, the same driver reports healthy.
        var before = await driver.HealthCheckAsync(Ct);
        await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct);
        var after = await driver.HealthCheckAsync(Ct);

        Assert.Equal("PAVO_74_FINGERPRINT_MISMATCH", before.Error?.Code);
        Assert.True(after.IsSuccess && after.Value!.IsHealthy);
    }

    [Fact]
    public async Task Card_sale_with_two_items_completes_with_the_device_receipt_number()
    {
        var driver = await PairedDriver();

        var receipt = await SellAsync(driver, "ORD-1");

        Assert.True(receipt.IsSuccess, receipt.Error?.TechnicalDetailMasked);
        // The first sale on a fresh stub is expected to get receipt number 0001-0001.
        Assert.Equal("0001-0001", receipt.Value!.FiscalReceiptNo);
        Assert.Equal(new MoneyMinor(4500), receipt.Value.Total);
        // Gross amounts per VAT group sum back to the total: 25.00 + 20.00 = 45.00.
        Assert.Equal(new MoneyMinor(4500), receipt.Value.VatBreakdown.Aggregate(MoneyMinor.Zero, (sum, b) => sum + b.Gross));
        Assert.Equal(new MoneyMinor(4500), Assert.Single(receipt.Value.CardPayments!).Amount);
    }

    [Fact]
    public async Task Completed_sale_is_cancelled_on_the_device()
    {
        var driver = await PairedDriver();
        await SellAsync(driver, "ORD-2");

        // The completed sale is looked up by order number alone, with no fiscal reference.
        var cancelled = await driver.CancelCompletedSaleAsync("ORD-2", null, Ct);

        Assert.True(cancelled.IsSuccess, cancelled.Error?.TechnicalDetailMasked);
        // The status text is the device's own wording, compared as returned.
        Assert.Equal("İptal edildi", cancelled.Value!.DocumentStatus);
    }

    [Fact]
    public async Task Refund_of_one_item_issues_a_return_document_for_its_amount()
    {
        var driver = await PairedDriver();
        await SellAsync(driver, "ORD-3");

        // Refunds only the 20.00 Simit to card, pointing at the sale by receipt number and by
        // order number through OriginalDeviceTransactionId.
        var refund = await driver.RefundSaleAsync(new RefundRequest("SALE-ORD-3", "0001-0001", "FRT-3",
            [new FiscalItem(1, "Simit", new QuantityScaled(1000), "adet", new MoneyMinor(2000), new VatRateBp(100))],
            [new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(2000), null)], OriginalDeviceTransactionId: "ORD-3"), Ct);

        Assert.True(refund.IsSuccess, refund.Error?.TechnicalDetailMasked);
        // The return document is expected to get its own number starting with IADE rather than the
        // sale's number.
        Assert.StartsWith("IADE", refund.Value!.FiscalReceiptNo);
        Assert.Equal(new MoneyMinor(2000), refund.Value.Total);
    }

    [Fact]
    public async Task Refund_paid_back_by_a_method_the_device_lacks_is_refused()
    {
        var driver = await PairedDriver();
        await SellAsync(driver, "ORD-5");

        // The same refund, paid back by meal card this time, is refused because that method is not
        // enabled on the device.
        var refund = await driver.RefundSaleAsync(new RefundRequest("SALE-ORD-5", "0001-0001", "FRT-5",
            [new FiscalItem(1, "Simit", new QuantityScaled(1000), "adet", new MoneyMinor(2000), new VatRateBp(100))],
            [new FiscalPayment(FiscalPaymentMethod.MealCard, new MoneyMinor(2000), null)], OriginalDeviceTransactionId: "ORD-5"), Ct);

        Assert.False(refund.IsSuccess);
        Assert.Equal("PAVO_PAYMENT_METHOD_NOT_ENABLED", refund.Error!.Code);
    }

    [Fact]
    public async Task X_and_Z_reports_are_created_and_read_back()
    {
        var driver = await PairedDriver();
        await SellAsync(driver, "ORD-4");

        // The X report is only checked for success. The Z report taken after it must cover the one
        // 45.00 sale as report 0001.
        var x = await driver.PrintXReportAsync(Ct);
        var z = await driver.PrintZReportAsync(Ct);

        Assert.True(x.IsSuccess, x.Error?.TechnicalDetailMasked);
        Assert.Equal("0001", z.Value!.ReportNo);
        Assert.Equal(new MoneyMinor(4500), z.Value.Total);
    }

    [Fact]
    public async Task Sale_whose_answer_was_lost_is_recovered_as_completed()
    {
        var driver = await PairedDriver();
        // The stub drops its reply to the next CompleteSale, so the driver never sees the outcome
        // of a sale that the device actually finished.
        _device.State.DropNextResponse("CompleteSale");

        var lost = await SellAsync(driver, "ORD-5");
        // Recovery by order number is expected to find the sale completed, with the same receipt
        // number a normal sale would get.
        var recovered = await driver.RecoverInterruptedTransactionAsync("ORD-5", null, Ct);

        Assert.True(lost.Error!.RequiresRecovery);
        Assert.Equal(FiscalSaleState.Completed, recovered.Value!.ResolvedState);
        Assert.Equal("0001-0001", recovered.Value.Receipt!.FiscalReceiptNo);
    }

    [Fact]
    public async Task Kiosk_mode_is_entered_and_left()
    {
        var driver = await PairedDriver();

        // The mode is read back in between, so the test checks the stored state and not just the
        // reply to enter.
        var entered = await driver.EnterUnattendedModeAsync(Ct);
        var read = await driver.GetUnattendedModeAsync(Ct);
        var left = await driver.ExitUnattendedModeAsync(Ct);

        Assert.True(entered.Value!.IsUnattended);
        Assert.True(read.Value!.IsUnattended);
        Assert.False(left.Value!.IsUnattended);
    }

    [Fact]
    public async Task Terminal_data_refresh_returns_the_device_answer()
    {
        var driver = await PairedDriver();

        var refreshed = await driver.RefreshTerminalDataAsync(Ct);

        // The driver returns the device's message text unchanged.
        Assert.Equal("Terminal parametreleri güncellendi (sürüm 1).", refreshed.Value);
    }

    [Fact]
    public async Task Certificate_with_another_fingerprint_is_refused()
    {
        // This pin cannot match the stub's certificate, so even the health check is refused.
        var driver = Driver(pin: new string('A', 64));

        var health = await driver.HealthCheckAsync(Ct);

        Assert.Equal("PAVO_CERT_MISMATCH", health.Error?.Code);
    }

    [Fact]
    public async Task Public_host_is_refused_before_any_call()
    {
        // No stub listens on this public address. The driver must reject the host itself, with a
        // host-specific code rather than a connection failure.
        var driver = Driver(host: "8.8.8.8");

        var paired = await driver.PairAsync(new PairingRequest("T1", "TEN1", new Dictionary<string, string>()), Ct);

        Assert.Equal("PAVO_HOST_NOT_PRIVATE", paired.Error?.Code);
    }

    [Fact]
    public async Task Declined_card_leaves_a_suspended_sale_that_cancelling_the_active_document_abandons()
    {
        var driver = await PairedDriver();
        // The stub now declines every card, so the sale stops with its document still open on the
        // device.
        _device.State.DeclineCards = true;

        var declined = await SellAsync(driver, "ORD-6");
        var cancelled = await driver.CancelActiveDocumentAsync(Ct);
        // After the sale is abandoned, no active document remains.
        var open = await driver.GetActiveDocumentAsync(Ct);

        Assert.Equal("PAVO_CARD_DECLINED", declined.Error?.Code);
        Assert.Equal("Satıştan vazgeçildi", cancelled.Value!.DocumentStatus);
        Assert.Null(open.Value);
    }

    [Fact]
    public async Task Payments_not_matching_the_total_are_refused_before_the_device_is_called()
    {
        var driver = await PairedDriver();
        var handle = (await driver.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("S7", "ORD-7", "T1", "POS", ""), Ct)).Value!;
        // One 12.50 item against 10.00 in cash. The driver refuses the mismatch itself, and
        // recovery then finds the order not completed on the device.
        await driver.AddItemAsync(handle, new FiscalItem(1, "Çay", new QuantityScaled(1000), "adet", new MoneyMinor(1250), new VatRateBp(1000)), Ct);
        await driver.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Cash, new MoneyMinor(1000), null), Ct);

        var result = await driver.CompleteSaleAsync(handle, Ct);
        var onDevice = await driver.RecoverInterruptedTransactionAsync("ORD-7", null, Ct);

        Assert.Equal("PAVO_PAYMENT_TOTAL_MISMATCH", result.Error?.Code);
        Assert.Equal(FiscalSaleState.NotCompleted, onDevice.Value!.ResolvedState);
    }
}
