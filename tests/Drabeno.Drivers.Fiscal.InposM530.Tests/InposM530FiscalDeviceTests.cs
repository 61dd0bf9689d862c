/*
 * Tests the Inpos M530 driver against a sidecar HTTP service supplied by SidecarFixture.
 * IClassFixture shares one fixture, and so one sidecar, across every test in the class. Connected
 * builds a driver for a serial and initializes it, asserting success, and Begin opens a sale the
 * same way. The tests cover device info, a sale paid in cash and by card, a refund, isolation
 * after a cancel, X and Z report numbering, not-connected and serial-mismatch errors, a VAT rate
 * with no device section, and a sidecar that is not running.
 */
using System.Net;
using System.Net.Sockets;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.InposM530.Tests;

public sealed class InposM530FiscalDeviceTests(SidecarFixture fx) : IClassFixture<SidecarFixture>
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// The quantity is scaled by 1000 (1000 = one unit), every item is in ADET, and the last
    /// argument is left null.
    /// </summary>
    private static FiscalItem Item(int line, string name, long quantityScaled, long unitPriceMinor, int vatBp) =>
        new(line, name, new QuantityScaled(quantityScaled), "ADET", new MoneyMinor(unitPriceMinor), new VatRateBp(vatBp), null);

    private static FiscalPayment Pay(FiscalPaymentMethod method, long minor) => new(method, new MoneyMinor(minor), null);

    /// <summary>
    /// Projects each VAT bucket to (rate, VAT, gross) in minor units, sorted by rate so that
    /// comparisons do not depend on the device's order.
    /// </summary>
    private static (int, long, long)[] Vat(FiscalReceipt receipt) =>
        receipt.VatBreakdown.Select(v => (v.Rate.BasisPoints, v.Vat.Minor, v.Gross.Minor)).OrderBy(v => v.BasisPoints).ToArray();

    private async Task<InposM530FiscalDevice> Connected(string serial = SidecarFixture.DeviceSerial)
    {
        var driver = fx.Driver(serial);
        // The config argument is null, so these tests use only the options that fx.Driver builds
        // into the driver.
        var init = await driver.InitializeAsync(null!, Ct);
        Assert.True(init.IsSuccess, init.Error?.Code);
        return driver;
    }

    private static async Task<FiscalSaleHandle> Begin(InposM530FiscalDevice driver, string saleId)
    {
        var begin = await driver.BeginFiscalSaleAsync(new BeginFiscalSaleRequest(saleId, "tx-" + saleId, "T1", "Kasiyer", ""), Ct);
        Assert.True(begin.IsSuccess, begin.Error?.Code);
        return begin.Value!;
    }

    [Fact]
    public async Task Connect_reads_device_info_and_state()
    {
        var driver = await Connected();
        var info = await driver.GetDeviceInfoAsync(Ct);
        var health = await driver.HealthCheckAsync(Ct);

        Assert.Equal(SidecarFixture.DeviceSerial, info.Value!.SerialNumber);
        Assert.Equal("inposext 1.0.0-stub", info.Value.FirmwareVersion);
        Assert.Equal("MainMenu", health.Value!.State);
    }

    [Fact]
    public async Task Sale_of_two_items_paid_in_cash_and_by_card_gets_a_receipt()
    {
        var driver = await Connected();
        var sale = await Begin(driver, "s1");
        // The items are 2 × 25.00 = 50.00 at 10% and 1 × 10.00 at 20%, paid with 20.00 cash and
        // 40.00 card. The expected VAT is gross × rate / (100% + rate) rounded: 5000 × 10 / 110 =
        // 454.5 gives 455, and 1000 × 20 / 120 = 166.7 gives 167.
        await driver.AddItemAsync(sale, Item(1, "Çay", 2000, 2500, 1000), Ct);
        await driver.AddItemAsync(sale, Item(2, "Kek", 1000, 1000, 2000), Ct);
        await driver.AddPaymentAsync(sale, Pay(FiscalPaymentMethod.Cash, 2000), Ct);
        await driver.AddPaymentAsync(sale, Pay(FiscalPaymentMethod.Card, 4000), Ct);

        var receipt = await driver.CompleteSaleAsync(sale, Ct);

        Assert.True(receipt.IsSuccess, receipt.Error?.Code);
        // The device assigns a receipt number other than "0".
        Assert.NotEqual("0", receipt.Value!.FiscalReceiptNo);
        Assert.Equal(6000, receipt.Value.Total.Minor);
        // The VAT split is the device's: 50.00 at 10 % and 10.00 at 20 %.
        Assert.Equal([(1000, 455L, 5000L), (2000, 167L, 1000L)], Vat(receipt.Value));
    }

    [Fact]
    public async Task Refund_gets_a_returned_items_slip()
    {
        var driver = await Connected();

        // The refund is one Kek for 10.00 at 20%, paid back in cash and referring to sale s1 and
        // receipt 1. Its single bucket is 167 VAT on 1000 gross.
        var refund = await driver.RefundSaleAsync(new RefundRequest("s1", "1", "tx-r1",
            [Item(1, "Kek", 1000, 1000, 2000)], [Pay(FiscalPaymentMethod.Cash, 1000)]), Ct);

        Assert.True(refund.IsSuccess, refund.Error?.Code);
        Assert.NotEqual("0", refund.Value!.FiscalReceiptNo);
        Assert.Equal([(2000, 167L, 1000L)], Vat(refund.Value));
    }

    [Fact]
    public async Task Cancelled_sale_leaves_nothing_behind_for_the_next_sale()
    {
        var driver = await Connected();
        var cancelled = await Begin(driver, "c1");
        await driver.AddItemAsync(cancelled, Item(1, "Çay", 1000, 2500, 1000), Ct);
        // After the cancel, the next sale must carry only its own item, so its receipt has just
        // the 20% bucket and no trace of the cancelled Çay.
        await driver.CancelSaleAsync(cancelled, Ct);

        var next = await Begin(driver, "c2");
        await driver.AddItemAsync(next, Item(1, "Kek", 1000, 1000, 2000), Ct);
        await driver.AddPaymentAsync(next, Pay(FiscalPaymentMethod.Cash, 1000), Ct);
        var receipt = await driver.CompleteSaleAsync(next, Ct);

        Assert.Equal(1000, receipt.Value!.Total.Minor);
        Assert.Equal([(2000, 167L, 1000L)], Vat(receipt.Value));
    }

    [Fact]
    public async Task Z_report_closes_the_period_the_X_report_shows()
    {
        var driver = await Connected();

        var x = await driver.PrintXReportAsync(Ct);
        var z = await driver.PrintZReportAsync(Ct);
        var xAfter = await driver.PrintXReportAsync(Ct);

        Assert.True(z.IsSuccess, z.Error?.Code);
        // The X report taken before the Z report carries the number of the period that the Z
        // report then closes. The next X report moves on by one.
        Assert.Equal(x.Value!.ReportNo, z.Value!.ReportNo);
        Assert.Equal(int.Parse(z.Value.ReportNo) + 1, int.Parse(xAfter.Value!.ReportNo));
    }

    [Fact]
    public async Task Call_while_not_connected_is_refused_with_the_sidecars_error()
    {
        // This call changes the shared sidecar. The other tests initialize through Connected
        // before they use it.
        using var sidecar = fx.Sidecar.CreateClient();
        (await sidecar.PostAsync("/disconnect", null)).EnsureSuccessStatusCode();

        // A new driver that has not been initialized gets the sidecar's not-initialized code
        // passed through as the error.
        var report = await fx.Driver().PrintXReportAsync(Ct);

        Assert.False(report.IsSuccess);
        Assert.Equal("INPOS_NOT_INITIALIZED", report.Error!.Code);
    }

    [Fact]
    public async Task Device_with_another_serial_is_refused()
    {
        // The driver expects a serial that differs from the device's, so initialization fails on
        // the mismatch.
        var init = await fx.Driver("IN5399999999").InitializeAsync(null!, Ct);

        Assert.Equal("INPOS_SERIAL_MISMATCH", init.Error!.Code);
    }

    [Fact]
    public async Task Vat_rate_without_a_device_section_fails_the_sale_and_frees_the_device()
    {
        var driver = await Connected();
        var sale = await Begin(driver, "v1");
        // No device section exists for an 8% rate, so completion fails with a no-section code. The
        // device is then back in MainMenu, and Begin asserts that a new sale can still start.
        await driver.AddItemAsync(sale, Item(1, "Ekmek", 1000, 1000, 800), Ct);
        await driver.AddPaymentAsync(sale, Pay(FiscalPaymentMethod.Cash, 1000), Ct);

        var receipt = await driver.CompleteSaleAsync(sale, Ct);

        Assert.Equal("INPOS_NO_SECTION_FOR_VAT", receipt.Error!.Code);
        Assert.Equal("MainMenu", (await driver.HealthCheckAsync(Ct)).Value!.State);
        await Begin(driver, "v2");
    }

    [Fact]
    public async Task Sidecar_not_running_is_reported_as_down()
    {
        // Binding to port 0 and stopping at once yields a local port that nothing is listening on,
        // so the driver's connection fails as sidecar down.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var driver = new InposM530FiscalDevice(new PlainClients(), SidecarFixture.Options($"http://127.0.0.1:{port}", SidecarFixture.DeviceSerial));

        var init = await driver.InitializeAsync(null!, Ct);

        Assert.Equal("INPOS_SIDECAR_DOWN", init.Error!.Code);
    }

    /// <summary>
    /// Hands out a new HttpClient with no handlers for any name, for the test where only the
    /// connection failure matters.
    /// </summary>
    private sealed class PlainClients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }
}
