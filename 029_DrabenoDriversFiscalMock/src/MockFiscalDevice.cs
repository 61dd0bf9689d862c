/*
 * Simulates a fiscal device in memory, with option flags that inject disconnects, latency, failed
 * or timed-out completion, and fixed recovery answers. A sale runs in a set order. InitializeAsync
 * and PairAsync must both succeed before BeginFiscalSaleAsync opens one active handle. Item,
 * discount and payment calls then accumulate onto that handle, and CompleteSaleAsync or a cancel
 * call closes it. Every closing path writes a single last-transaction snapshot, and
 * GetLastReceiptAsync, GetLastTransactionAsync, RecoverInterruptedTransactionAsync and the
 * duplicate check all read that snapshot. Mutable state changes under one lock, and sale receipts
 * and refunds draw numbers from one shared counter.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.Mock;

public sealed class MockFiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Read on every call rather than copied, so later changes to these flags take effect on the
    /// next call.
    /// </summary>
    private readonly MockFiscalOptions _options;
    private bool _initialized;
    private bool _paired;
    /// <summary>
    /// Shared by sale receipts and refunds, so the two numbering streams interleave: a sale, then a
    /// refund, then a sale give MOCK-000001, MOCK-REF-000002 and MOCK-000003.
    /// </summary>
    private int _receiptCounter;

    /// <summary>
    /// Non-null exactly while a sale is open. The three fields after the lock belong to this handle
    /// and are reset together with it.
    /// </summary>
    private FiscalSaleHandle? _activeHandle;
    private readonly object _lock = new();
    private readonly List<FiscalItem> _activeItems = [];
    private readonly List<FiscalPayment> _activePayments = [];
    private MoneyMinor _activeTotalDiscount = MoneyMinor.Zero;

    /// <summary>
    /// Holds only the most recent closed sale. It starts with no transaction id, Unknown state and
    /// no receipt, so lookups before the first sale find nothing.
    /// </summary>
    private FiscalTransactionSnapshot _lastTransaction = new(null, FiscalSaleState.Unknown, null);

    public MockFiscalDevice(MockFiscalOptions options) => _options = options;

    public string DriverKey => "mock-fiscal";

    /// <summary>
    /// Covers the codes this class emits itself (E_CONN, E_TIMEOUT, NO_ACTIVE_TX, NO_RECEIPT, BUSY,
    /// E_PAIR). E_COMPLETE, E_UNKNOWN_CODE, DUPLICATE_TX and any other string fall through to
    /// Unmapped.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => code switch
    {
        "80" => FiscalCondition.RestartRequired,
        "81" => FiscalCondition.TxToFinalize,
        "ERR_NO_PAPER" or "ERR_PRINTER_BATTERY_LOW_POWER" => FiscalCondition.OutOfPaper,
        "ERR_INVALID_STATE" => FiscalCondition.InvalidState,
        "ERR_DOCUMENT_NOT_CANCELLABLE_AFTER_PRINT_STARTED" => FiscalCondition.NotCancellableAfterPrint,
        "E_CONN" => FiscalCondition.Comms,
        "NO_ACTIVE_TX" or "E_TIMEOUT" or "NO_RECEIPT" => FiscalCondition.Timeout,
        "BUSY" => FiscalCondition.Busy,
        "E_PAIR" => FiscalCondition.AuthFailed,
        _ => FiscalCondition.Unmapped
    };

    /// <summary>
    /// The last flag is OR-ed in only when the option is set. Otherwise the zero operand adds
    /// nothing to the flag set.
    /// </summary>
    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.SupportsXReport |
        FiscalDeviceCapabilities.SupportsZReport |
        FiscalDeviceCapabilities.SupportsReceiptLookup |
        FiscalDeviceCapabilities.SupportsTransactionLookup |
        FiscalDeviceCapabilities.SupportsRefund |
        FiscalDeviceCapabilities.SupportsLineDiscount |
        FiscalDeviceCapabilities.SupportsTotalDiscount |
        FiscalDeviceCapabilities.SupportsMultipleTenders |
        FiscalDeviceCapabilities.SupportsCardPaymentRef
        | (_options.DeclareDocumentIdBeforeCompletion ? FiscalDeviceCapabilities.DocumentIdDeclaredBeforeCompletion : 0);

    /// <summary>
    /// Only sets the flag; the config is not inspected. BeginFiscalSaleAsync needs both this flag
    /// and the pairing flag.
    /// </summary>
    public Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
    {
        lock (_lock) { _initialized = true; }
        return Task.FromResult(FiscalResult<DeviceInfo>.Ok(DeviceInfoValue()));
    }

    /// <summary>
    /// The pairing id is derived from the terminal id, for example terminal T1 gives MOCK-PAIR-T1.
    /// </summary>
    public Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        lock (_lock) { _paired = true; }
        return Task.FromResult(FiscalResult<PairingInfo>.Ok(new PairingInfo($"MOCK-PAIR-{request.TerminalId}", DateTimeOffset.UtcNow, null, null)));
    }

    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct)
    {
        lock (_lock) { _paired = false; }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// Depends only on the disconnect option, so it reports Ready even before initialization or
    /// pairing.
    /// </summary>
    public Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        if (_options.SimulateDisconnected)
            return Task.FromResult(FiscalResult<HealthStatus>.Fail(NotConnected()));

        return Task.FromResult(FiscalResult<HealthStatus>.Ok(new HealthStatus(true, "Ready", null, DateTimeOffset.UtcNow)));
    }

    public Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<DeviceInfo>.Ok(DeviceInfoValue()));

    /// <summary>
    /// Checks in order: not initialized or not paired, then disconnected, then duplicate, then
    /// busy. The first failure found is returned.
    /// </summary>
    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        if (!_initialized || !_paired)
            return FiscalResult<FiscalSaleHandle>.Fail(NotPaired());

        if (_options.SimulateDisconnected)
            return FiscalResult<FiscalSaleHandle>.Fail(NotConnected());

        lock (_lock)
        {
            // Rejects a retry only when it repeats the last snapshot's id and that sale completed.
            // Older completed sales, and failed or cancelled ones, can be reopened with the same
            // id.
            if (_lastTransaction.DeviceTransactionId == request.DeviceTransactionId &&
                _lastTransaction.State == FiscalSaleState.Completed)
            {
                return FiscalResult<FiscalSaleHandle>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceRejected, "DUPLICATE_TX",
                    "Bu satış cihazda zaten tamamlanmış.",
                    $"deviceTransactionId={request.DeviceTransactionId} zaten Completed"));
            }

            // Only one sale may be open. The caller must complete or cancel the current one, or
            // use CancelActiveDocumentAsync, before a new one can begin.
            if (_activeHandle is not null)
            {
                return FiscalResult<FiscalSaleHandle>.Fail(new FiscalError(
                    FiscalErrorKind.Busy, "BUSY",
                    "Mali cihazda yarım kalmış bir işlem var.",
                    $"active={_activeHandle.DeviceTransactionId}",
                    true, true));
            }

            _activeHandle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, DateTimeOffset.UtcNow, null);
            // Clears leftovers so the new handle starts with no items, no payments and a zero
            // total discount.
            _activeItems.Clear();
            _activePayments.Clear();
            _activeTotalDiscount = MoneyMinor.Zero;
        }

        await SimulateLatencyAsync(ct);
        return FiscalResult<FiscalSaleHandle>.Ok(_activeHandle);
    }

    /// <summary>
    /// The guard is checked before the simulated delay. The item is appended only after the delay,
    /// so a cancelled delay adds nothing.
    /// </summary>
    public async Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null) return FiscalResult<Unit>.Fail(guard);
        await SimulateLatencyAsync(ct);
        lock (_lock) { _activeItems.Add(item); }
        return FiscalResult<Unit>.Ok(Unit.Value);
    }

    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null) return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        lock (_lock)
        {
            _activeItems.Add(new FiscalItem(
                _activeItems.Count + 1,
                $"DEPT-{item.DepartmentNo}",
                new QuantityScaled(1000),
                "ADET",
                item.Amount,
                item.VatRate,
                item.DepartmentNo));
        }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// Succeeds whenever the guard passes, and records nothing in the active state that
    /// BuildReceipt reads.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        return guard is not null
            ? Task.FromResult(FiscalResult<Unit>.Fail(guard))
            : Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null) return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        // Replaces rather than adds, so calling this twice keeps only the second amount.
        lock (_lock) { _activeTotalDiscount = amount; }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null) return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        // Payments are only collected. BuildReceipt never reads them, so the receipt total does
        // not depend on the tenders.
        lock (_lock) { _activePayments.Add(payment); }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null) return FiscalResult<FiscalReceipt>.Fail(guard);

        // The delay runs before any outcome is chosen. If the token cancels here, the delay's
        // cancellation propagates and the sale stays active.
        await SimulateLatencyAsync(ct);

        // Checked before the timeout option, so FailOnComplete wins when both are set.
        if (_options.FailOnComplete)
        {
            // When both unmapped flags are set, a receipt is still built, which uses up a counter
            // number, and the snapshot says Completed even though the caller gets a failure.
            // Recovery then reports the sale as completed.
            FiscalReceipt? issued = _options.FailUnmapped && _options.UnmappedAfterIssuing
                ? BuildReceipt(handle)
                : null;
            lock (_lock)
            {
                // Without an issued receipt the snapshot is Failed, so a later GetLastReceiptAsync
                // returns NO_RECEIPT.
                _lastTransaction = new FiscalTransactionSnapshot(handle.DeviceTransactionId,
                    issued is not null ? FiscalSaleState.Completed : FiscalSaleState.Failed, issued);
                ClearActive();
            }
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.DeviceRejected,
                _options.FailUnmapped ? "E_UNKNOWN_CODE" : "E_COMPLETE",
                "Mali cihaz fişi tamamlayamadı. Satış mali olarak kaydedilmedi.",
                "Simüle edilmiş cihaz reddi",
                true,
                false,
                _options.FailUnmapped));
        }

        // The device side finishes normally, with a receipt and a Completed snapshot, but the
        // caller receives a Timeout error. The outcome can then be found through
        // GetLastTransactionAsync or RecoverInterruptedTransactionAsync.
        if (_options.TimeoutOnComplete)
        {
            var issued = BuildReceipt(handle);
            lock (_lock)
            {
                _lastTransaction = new FiscalTransactionSnapshot(handle.DeviceTransactionId, FiscalSaleState.Completed, issued);
                ClearActive();
            }
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.Timeout,
                "E_TIMEOUT",
                "Mali cihazdan cevap alınamadı. İşlemin durumu kontrol ediliyor.",
                "Simüle edilmiş timeout; cihaz sonucu bilinmiyor",
                false,
                true));
        }

        var receipt = BuildReceipt(handle);
        lock (_lock)
        {
            _lastTransaction = new FiscalTransactionSnapshot(handle.DeviceTransactionId, FiscalSaleState.Completed, receipt);
            ClearActive();
        }

        return FiscalResult<FiscalReceipt>.Ok(receipt);
    }

    /// <summary>
    /// A handle that does not match the active sale changes nothing, yet the call still reports
    /// success.
    /// </summary>
    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        lock (_lock)
        {
            if (_activeHandle?.DeviceTransactionId == handle.DeviceTransactionId)
            {
                _lastTransaction = new FiscalTransactionSnapshot(handle.DeviceTransactionId, FiscalSaleState.Cancelled, null);
                ClearActive();
            }
        }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// Closes whatever sale is open, whichever handle it has, and returns success with no cancel
    /// info even when nothing was open.
    /// </summary>
    public Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            if (_activeHandle is not null)
            {
                _lastTransaction = new FiscalTransactionSnapshot(
                    _activeHandle.DeviceTransactionId, FiscalSaleState.Cancelled, null);
                ClearActive();
            }
        }
        return Task.FromResult(FiscalResult<FiscalCancelInfo?>.Ok(null));
    }

    /// <summary>
    /// Has no initialization, pairing or disconnect check, and leaves the last-transaction snapshot
    /// untouched.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
    {
        await SimulateLatencyAsync(ct);

        // Sums every refund line's amount. An empty refund list gives a zero total.
        var totalRefund = request.Refunds.Aggregate(MoneyMinor.Zero, (a, p) => a + p.Amount);
        int receiptNo;

        lock (_lock)
        {
            receiptNo = ++_receiptCounter;
        }

        return FiscalResult<FiscalReceipt>.Ok(new FiscalReceipt(
            $"MOCK-REF-{receiptNo:D6}",
            "MOCKREF" + request.DeviceTransactionId,
            totalRefund,
            Array.Empty<VatBucket>(),
            DateTimeOffset.UtcNow,
            null,
            null));
    }

    public Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // Cancelled and Failed snapshots carry no receipt, and neither does the initial one.
            if (_lastTransaction.Receipt is null)
                return Task.FromResult(FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceRejected, "NO_RECEIPT",
                    "Cihazda kayıtlı fiş yok.",
                    "lastTransaction.Receipt == null")));

            return Task.FromResult(FiscalResult<FiscalReceipt>.Ok(_lastTransaction.Receipt));
        }
    }

    public Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            return Task.FromResult(FiscalResult<FiscalTransactionSnapshot>.Ok(_lastTransaction));
        }
    }

    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<ReportResult>.Ok(new ReportResult(
            $"X-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}", DateTimeOffset.UtcNow, MoneyMinor.Zero)));

    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<ReportResult>.Ok(new ReportResult(
            $"Z-{DateTimeOffset.UtcNow:yyyyMMdd}", DateTimeOffset.UtcNow, MoneyMinor.Zero)));

    /// <summary>
    /// The options take precedence in order: RecoverUncertain returns a connection failure,
    /// RecoverReportsCancelled reports Cancelled, and only otherwise is the snapshot consulted.
    /// </summary>
    public Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        if (_options.RecoverUncertain)
            return Task.FromResult(FiscalResult<RecoveryOutcome>.Fail(NotConnected()));

        if (_options.RecoverReportsCancelled)
            return Task.FromResult(FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.Cancelled, null,
                "Cihazda belge İPTAL edilmiş (CANCELLED); satış gerçekleşmedi, mali fiş kesilmedi.")));

        lock (_lock)
        {
            // A match needs the same id, Completed state and a stored receipt. Any other case,
            // including an id older than the last sale, is reported as Failed.
            if (_lastTransaction.DeviceTransactionId == deviceTransactionId &&
                _lastTransaction.State == FiscalSaleState.Completed &&
                _lastTransaction.Receipt is not null)
            {
                return Task.FromResult(FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                    FiscalSaleState.Completed,
                    _lastTransaction.Receipt,
                    "Cihazda işlem tamamlanmış. Mali fiş numarası alındı; yeniden fiş KESİLMEDİ.")));
            }

            return Task.FromResult(FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.Failed, null,
                "Cihazda bu işleme ait tamamlanmış kayıt yok. Satış mali olarak başarısız sayıldı.")));
        }
    }

    /// <summary>
    /// Every caller already holds the lock, so this method takes none itself.
    /// </summary>
    private void ClearActive()
    {
        _activeHandle = null;
        _activeItems.Clear();
        _activePayments.Clear();
        _activeTotalDiscount = MoneyMinor.Zero;
    }

    private FiscalReceipt BuildReceipt(FiscalSaleHandle handle)
    {
        List<FiscalItem> items;
        MoneyMinor discount;
        int no;
        lock (_lock)
        {
            // Copies the items and takes the receipt number under the lock. The VAT arithmetic
            // after it then runs on the copy, outside the lock.
            items = _activeItems.ToList();
            discount = _activeTotalDiscount;
            no = ++_receiptCounter;
        }

        var buckets = items
            .GroupBy(i => i.VatRate.BasisPoints)
            .Select(g =>
            {
                // Quantity is in thousandths: unit price 1250 minor units times scaled quantity
                // 2000, divided by 1000, gives 2500.
                var gross = g.Aggregate(MoneyMinor.Zero, (a, i) => a + new MoneyMinor(i.UnitPrice.Minor * i.Quantity.Scaled / 1000));
                var rate = new VatRateBp(g.Key);
                // Prices include VAT, so tax is gross times rate over 10000 plus rate. At 2000
                // basis points, gross 12000 gives vat 2000 and net 10000. Integer division
                // truncates, and the remainder stays in net.
                var vat = new MoneyMinor(gross.Minor * rate.BasisPoints / (10000 + rate.BasisPoints));
                var net = new MoneyMinor(gross.Minor - vat.Minor);
                return new VatBucket(rate, net, vat, gross);
            })
            .ToList();

        // The total discount is subtracted once from the sum of the bucket gross amounts.
        var total = buckets.Aggregate(MoneyMinor.Zero, (a, b) => a + b.Gross) - discount;

        return new FiscalReceipt(
            $"MOCK-{no:D6}",
            "MOCKREF" + handle.DeviceTransactionId,
            total,
            buckets,
            DateTimeOffset.UtcNow,
            null,
            null);
    }

    /// <summary>
    /// Returns null when the call may proceed. A disconnect is reported before any handle check.
    /// </summary>
    private FiscalError? GuardActive(FiscalSaleHandle handle)
    {
        if (_options.SimulateDisconnected)
            return NotConnected();

        lock (_lock)
        {
            // A stale handle from an earlier sale fails here even while a different sale is open.
            // The detail text shows both ids.
            if (_activeHandle is null || _activeHandle.DeviceTransactionId != handle.DeviceTransactionId)
            {
                return new FiscalError(
                    FiscalErrorKind.InvalidState, "NO_ACTIVE_TX",
                    "Mali cihazda açık bir satış yok.",
                    $"expected={handle.DeviceTransactionId} active={_activeHandle?.DeviceTransactionId ?? "null"}",
                    false, true);
            }
        }

        return null;
    }

    private async Task SimulateLatencyAsync(CancellationToken ct)
    {
        // Zero or negative latency skips the delay entirely.
        if (_options.LatencyMs > 0)
            await Task.Delay(_options.LatencyMs, ct);
    }

    private DeviceInfo DeviceInfoValue() => new(
        "MOCK-FISCAL",
        _options.SerialNumber,
        "1.0.0-mock",
        true,
        DateTimeOffset.UtcNow);

    private static FiscalError NotConnected() => new(
        FiscalErrorKind.NotConnected, "E_CONN",
        "Mali cihaza ulaşılamıyor. Kabloyu ve cihazı kontrol edin.",
        "Simüle edilmiş bağlantı kesintisi",
        true);

    private static FiscalError NotPaired() => new(
        FiscalErrorKind.NotPaired, "E_PAIR",
        "Mali cihaz eşleştirilmemiş.",
        "Initialize/Pair çağrılmadı");
}
