/*
 * Drives the mock fiscal, scale and pole display drivers through their SDK interfaces and checks
 * the result model. A success carries Value, and a failure carries an Error with Code, Kind,
 * Condition and RequiresRecovery. The mock fiscal and scale drivers keep the options object they
 * were given, so a test can flip failure switches between calls and the next call obeys them. A
 * fiscal device is initialized and then paired before any sale starts, and a sale is begun before
 * items are added.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Scale;
using Drabeno.Drivers.Fiscal.Mock;
using Drabeno.Drivers.PoleDisplay.Mock;
using Drabeno.Drivers.Scale.Mock;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.DeviceSdk.Tests;

public class MockDeviceTests
{
    /// <summary>
    /// This token is never cancelled and is shared by every call.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Initializes and then pairs, asserting that both succeed, so every caller starts from a
    /// device that is ready for sales.
    /// </summary>
    private static async Task<IFiscalDevice> ReadyFiscal(MockFiscalOptions options)
    {
        IFiscalDevice device = new MockFiscalDevice(options);
        var config = new FiscalDeviceConfig("mock-fiscal", ConnectionKind.EthernetTcp, "", null, "127.0.0.1", 1, 1000, 0,
            new Dictionary<string, string>());
        Assert.True((await device.InitializeAsync(config, Ct)).IsSuccess);
        Assert.True((await device.PairAsync(new PairingRequest("T1", "tenant", new Dictionary<string, string>()), Ct)).IsSuccess);
        return device;
    }

    /// <summary>
    /// Opens a sale for tx with the external id "sale-" + tx. It adds 1.5 kg at 200.00 (300.00
    /// gross at 10%) and 1 × 120.00 at 20%, for 420.00 in all. The results of AddItemAsync are not
    /// checked.
    /// </summary>
    private static async Task<FiscalSaleHandle> SaleWithItems(IFiscalDevice device, string tx)
    {
        var handle = (await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("sale-" + tx, tx, "T1", "Ayşe", "11111111111"), Ct)).Value!;
        await device.AddItemAsync(handle, new FiscalItem(1, "Kaşar", new QuantityScaled(1500), "KG", new MoneyMinor(20000), new VatRateBp(1000)), Ct);
        await device.AddItemAsync(handle, new FiscalItem(2, "Kola", new QuantityScaled(1000), "ADET", new MoneyMinor(12000), new VatRateBp(2000)), Ct);
        return handle;
    }

    [Fact]
    public async Task Mock_fiscal_device_runs_a_whole_sale_a_cancel_and_the_reports()
    {
        var device = await ReadyFiscal(new MockFiscalOptions());

        var handle = await SaleWithItems(device, "tx-1");
        // 42000 pays the 420.00 from SaleWithItems exactly.
        Assert.True((await device.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Cash, new MoneyMinor(42000), null), Ct)).IsSuccess);
        var receipt = (await device.CompleteSaleAsync(handle, Ct)).Value!;

        Assert.Equal(new MoneyMinor(42000), receipt.Total);
        // VAT is taken from the gross amounts: 30000 × 1000 / 11000 = 2727.27 becomes 2727, and
        // 12000 × 2000 / 12000 = 2000. The buckets are sorted by rate, so their order on the
        // receipt does not matter.
        Assert.Equal([(1000, 2727L), (2000, 2000L)], receipt.VatBreakdown.Select(b => (b.Rate.BasisPoints, b.Vat.Minor)).OrderBy(x => x.Item1));
        Assert.Equal(FiscalSaleState.Completed, (await device.GetLastTransactionAsync(Ct)).Value!.State);
        // tx-1 has already completed, yet beginning it again is refused. Transaction ids stay
        // unique on the device even after a sale is finished.
        var duplicate = await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("sale-tx-1", "tx-1", "T1", "Ayşe", "1"), Ct);
        Assert.Equal("DUPLICATE_TX", duplicate.Error!.Code);

        var cancelled = await SaleWithItems(device, "tx-2");
        Assert.True((await device.CancelSaleAsync(cancelled, Ct)).IsSuccess);
        Assert.Equal(FiscalSaleState.Cancelled, (await device.GetLastTransactionAsync(Ct)).Value!.State);
        // Once a sale is cancelled, its handle is no longer an active transaction.
        Assert.Equal("NO_ACTIVE_TX", (await device.AddPaymentAsync(cancelled, new FiscalPayment(FiscalPaymentMethod.Card, new MoneyMinor(1), null), Ct)).Error!.Code);

        Assert.StartsWith("X-", (await device.PrintXReportAsync(Ct)).Value!.ReportNo);
        Assert.StartsWith("Z-", (await device.PrintZReportAsync(Ct)).Value!.ReportNo);
    }

    [Fact]
    public async Task Mock_fiscal_failure_switches_fail_the_call_and_recovery_finds_the_issued_receipt()
    {
        // The options instance is kept so the switches can be changed later in this test.
        var options = new MockFiscalOptions { TimeoutOnComplete = true };
        var device = await ReadyFiscal(options);

        // With TimeoutOnComplete set, the call reports a Timeout that needs recovery. Recovery by
        // transaction id still finds a completed sale with a receipt, so the receipt was issued
        // even though the call failed.
        var timedOut = await device.CompleteSaleAsync(await SaleWithItems(device, "tx-t"), Ct);
        Assert.Equal(FiscalErrorKind.Timeout, timedOut.Error!.Kind);
        Assert.True(timedOut.Error.RequiresRecovery);
        var recovered = (await device.RecoverInterruptedTransactionAsync("tx-t", null, Ct)).Value!;
        Assert.Equal(FiscalSaleState.Completed, recovered.ResolvedState);
        Assert.NotNull(recovered.Receipt);

        // The timeout is switched off first so that only the rejection path runs.
        options.TimeoutOnComplete = false;
        options.FailOnComplete = true;
        var rejected = await device.CompleteSaleAsync(await SaleWithItems(device, "tx-f"), Ct);
        Assert.Equal(("E_COMPLETE", FiscalErrorKind.DeviceRejected), (rejected.Error!.Code, rejected.Error.Kind));
        // A rejected completion resolves as Failed, not Completed.
        Assert.Equal(FiscalSaleState.Failed, (await device.RecoverInterruptedTransactionAsync("tx-f", null, Ct)).Value!.ResolvedState);

        options.SimulateDisconnected = true;
        // ClassifyStoredCode maps a saved error code to a condition without calling the device,
        // and it returns Unmapped for codes it does not know.
        Assert.Equal("E_CONN", (await device.HealthCheckAsync(Ct)).Error!.Code);
        Assert.Equal(FiscalCondition.Comms, device.ClassifyStoredCode("E_CONN"));
        Assert.Equal(FiscalCondition.Unmapped, device.ClassifyStoredCode("E_WHATEVER"));
    }

    [Fact]
    public async Task Optional_fiscal_members_a_driver_does_not_implement_report_unsupported()
    {
        var device = await ReadyFiscal(new MockFiscalOptions());

        // The mock leaves these optional members as they are. Two come back as unsupported errors,
        // while the VAT rate query succeeds with a null value.
        var active = await device.GetActiveDocumentAsync(Ct);
        var cancel = await device.CancelCompletedSaleAsync("tx", null, Ct);
        var rates = await device.GetSupportedVatRatesAsync(Ct);

        Assert.Equal(FiscalErrorKind.UnsupportedOperation, active.Error!.Kind);
        Assert.Equal(FiscalCondition.UnsupportedOperation, cancel.Error!.Condition);
        Assert.True(rates.IsSuccess);
        Assert.Null(rates.Value);
    }

    [Fact]
    public async Task Mock_scale_reads_a_weight_and_reports_instability()
    {
        // The fixed weight comes back unchanged and marked stable until SimulateUnstable is set.
        var options = new MockScaleOptions { FixedWeightKg = 1.234m };
        IScaleDevice scale = new MockScaleDevice(options);

        var reading = await scale.ReadWeightAsync(Ct);
        Assert.Equal((1.234m, true), (reading.Value!.WeightKg, reading.Value.Stable));

        options.SimulateUnstable = true;
        var unstable = await scale.ReadWeightAsync(Ct);
        Assert.Equal(ScaleErrorKind.Unstable, unstable.Error!.Kind);
        // An unstable reading is an error that the caller may retry.
        Assert.True(unstable.Error.IsRetryable);
    }

    [Fact]
    public async Task Mock_pole_display_shows_a_formatted_frame()
    {
        // The concrete type is kept because LastFrame is read from it rather than from the
        // interface.
        var display = new MockPoleDisplayDevice(NullLogger.Instance);
        IPoleDisplayDevice device = display;
        var frame = PoleDisplayFormatter.Format(
            new PoleDisplayContent { Kind = PoleDisplayContentKind.Paid, PaidMinor = 20000, ChangeMinor = 2500 }, new PoleDisplaySettings());

        await device.OpenAsync(Ct);
        await device.ShowAsync(frame, Ct);

        Assert.True(device.IsOpen);
        // The Paid content on default settings shows the amount paid and the change, 20000 →
        // 200,00 and 2500 → 25,00, under ASCII labels.
        Assert.Equal(["ODENEN        200,00", "PARA USTU      25,00"], display.LastFrame!.Rows);
        await device.ClearAsync(Ct);
        // Clearing the display also forgets the last frame.
        Assert.Null(display.LastFrame);
    }
}
