/*
 * Drives a fiscal cash register through its HTTP API, and every device request goes through
 * PostAsync. PostAsync wraps the payload with a transaction handle that carries the serial, the
 * fingerprint and a per-device sequence number, and it resends once with a bumped sequence on a
 * sequence error. A sale is built up locally: BeginFiscalSaleAsync resets the active-sale fields
 * under _lock, then AddItemAsync, ApplyTotalDiscountAsync and AddPaymentAsync validate and
 * accumulate. CompleteSaleAsync then either sends one CompleteSale request or pays into a sale
 * already suspended on the device. Device replies are mapped into receipts, cancel info or
 * recovery outcomes, and states the device leaves undecided are returned as errors that require
 * recovery rather than as success.
 */
using System.Globalization;
using Drabeno.DeviceSdk;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed partial class PavoN86RestFiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Returned as DriverKey and written into every reject sample, so changing it changes the key
    /// under which this driver and its rejects are reported.
    /// </summary>
    public const string ProviderCode = "pavo-n86-rest";
    public const string HttpClientName = "pavo-n86-rest";

    /// <summary>
    /// Sent with AppVersion as the referring application in every sale, payment, resume, cancel and
    /// return request built here.
    /// </summary>
    private const string RefererAppName = "DrabenoPOS";
    private static readonly string AppVersion = typeof(PavoN86RestFiscalDevice).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// These two fixed values open every CompleteSale request, so no other sale type or main
    /// document type is ever sent from this class.
    /// </summary>
    private const int IntegrationSaleTypeStandard = 1;
    private const int MainDocumentTypeDefault = 1;

    /// <summary>
    /// Floor for sale, payment, resume, cancel and return calls: each passes Math.Max of the
    /// configured timeout and this value, so a configured 30 still waits 180 seconds while a
    /// configured 240 waits 240.
    /// </summary>
    private const int SaleOperationTimeoutSeconds = 180;
    /// <summary>
    /// Default card-read window, sent only when a card payment is present; CompleteSaleAsync lets
    /// FiscalSaleOptions replace it, while the resume, cancel and refund requests always use this
    /// value.
    /// </summary>
    private const int CardReadTimeoutSeconds = 90;
    /// <summary>
    /// Polling of an ongoing cancellation waits CancellationPollSeconds before each of
    /// CancellationPollAttempts queries, so 6 × 5 gives 30 seconds of waiting before the result is
    /// reported as uncertain.
    /// </summary>
    private const int CancellationPollAttempts = 6;
    private const int CancellationPollSeconds = 5;

    /// <summary>
    /// Used instead of the sale timeout when abandoning a suspended sale that already holds
    /// collected cash; it replaces rather than raises the timeout, so a configured value above 150
    /// is not applied in that case.
    /// </summary>
    public const int CashRefundConfirmationTimeoutSeconds = 150;
    /// <summary>
    /// Report creation waits for the larger of the configured timeout and this value.
    /// </summary>
    private const int ReportTimeoutSeconds = 120;
    /// <summary>
    /// The freshness window for a created report starts this many seconds before the CreateReport
    /// call, so a report stamped up to 90 seconds earlier than the host clock still matches.
    /// </summary>
    private const int ReportFreshnessToleranceSeconds = 90;
    /// <summary>
    /// Pairing uses exactly this timeout whatever is configured; RefreshTerminalDataAsync uses the
    /// larger of the configured timeout and this value.
    /// </summary>
    private const int PairingTimeoutSeconds = 120;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PavoConnectionOptions _options;
    private readonly IFiscalRejectSink _rejectSink;
    /// <summary>
    /// Computed once in the constructor; most device-facing methods return the HostRejected error
    /// before building any request when it is set.
    /// </summary>
    private readonly bool _hostRejected;
    /// <summary>
    /// Selects this device's entries in PavoTransactionSequence and PavoPaymentInFlight; it is
    /// built from the configured serial, so a pairing that changes _serialNumber does not change
    /// the key.
    /// </summary>
    private readonly string _deviceKey;

    /// <summary>
    /// Guards only the active-sale fields; no request is sent while it is held, and
    /// CompleteSaleAsync works from copies taken under it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Serial used first in each transaction handle and in reject samples; it starts from the
    /// options, is replaced by pairing and device-info reads, and is cleared by UnpairAsync.
    /// </summary>
    private string? _serialNumber;
    /// <summary>
    /// Active-sale state, set together by BeginFiscalSaleAsync and reset together by ClearActive;
    /// nothing stored here reaches the device before CompleteSaleAsync.
    /// </summary>
    private string? _activeDeviceTransactionId;
    private string? _activeSaleId;
    /// <summary>
    /// When non-null, CompleteSaleAsync pays into the device sale with this number instead of
    /// creating a new sale.
    /// </summary>
    private string? _resumeSaleNumber;
    private readonly List<FiscalItem> _activeItems = [];
    private readonly List<FiscalPayment> _activePayments = [];
    private MoneyMinor _activeTotalDiscount = MoneyMinor.Zero;
    private FiscalSaleOptions? _activeOptions;
    private FiscalInvoiceCustomer? _activeInvoiceCustomer;

    public PavoN86RestFiscalDevice(
        IHttpClientFactory httpClientFactory,
        PavoConnectionOptions options,
        IFiscalRejectSink? rejectSink = null)
    {
        // Only stores settings and precomputes the device key and host check; the constructor
        // makes no network call.
        _httpClientFactory = httpClientFactory;
        _options = options;
        // A missing sink becomes the no-op instance, so CaptureReject can call it without a null
        // check.
        _rejectSink = rejectSink ?? NullFiscalRejectSink.Instance;
        _serialNumber = options.SerialNumber;
        _deviceKey = $"{options.Host}:{options.Port}|{options.SerialNumber}|{options.Fingerprint}";
        // The host is checked only here; a host that PavoPrivateNetworkGuard does not accept as
        // private LAN keeps the driver refusing requests for this instance's lifetime.
        _hostRejected = !PavoPrivateNetworkGuard.IsPrivateLanHost(options.Host);
    }

    public string DriverKey => ProviderCode;

    /// <summary>
    /// Capability flags come from a fixed numeric constant and do not change with pairing or device
    /// state.
    /// </summary>
    public FiscalDeviceCapabilities Capabilities => (FiscalDeviceCapabilities)28383;

    /// <summary>
    /// Classifies stored device codes through PavoCodeMap alone, with no request and no host check.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => PavoCodeMap.Classify(code);

    public Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
    {
        // The config argument is not read, and the device time reported below is the host clock.
        if (_hostRejected)
        {
            return Task.FromResult(FiscalResult<DeviceInfo>.Fail(HostRejected()));
        }

        // Pavo, başlatma sırasında cihazı sorgulamaz — yalnız eşleştirilmiş bilgiyi döndürür;
        // serial yoksa "eşleşmedi" olarak bildirilir ki servis akışı eşleştirmeyi teklif etsin.
        var info = new DeviceInfo(
            "PAVO_N86",
            _serialNumber ?? "EŞLEŞME BEKLENİYOR",
            "REST-507",
            _serialNumber is not null,
            DateTimeOffset.Now);
        // Succeeds even when unpaired; the paired flag in DeviceInfo is the only sign of that.
        return Task.FromResult(FiscalResult<DeviceInfo>.Ok(info));
    }

    /// <summary>
    /// Pairing sends only a transaction handle, and it succeeds only if the device echoes a serial
    /// that also matches an optional "expectedSerial" credential, ignoring case.
    /// </summary>
    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<PairingInfo>.Fail(HostRejected());
        }

        if (string.IsNullOrWhiteSpace(_options.SerialNumber))
        {
            return FiscalResult<PairingInfo>.Fail(new FiscalError(
                FiscalErrorKind.DeviceError,
                "PAVO_SERIAL_REQUIRED",
                "Eşleştirme için cihaz seri numarası zorunludur. Ayarlar > Mali Cihaz ekranından girin.",
                "TransactionHandle.SerialNumber boş — cihaz 71 (serialNumberMisMatch) ile reddeder",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        // Unlike Ping and GetDeviceInfo, which keep the default, this call passes
        // timeoutMeansPairing false, as every other request in this class does.
        var result = await PostAsync<PavoErrorData>(
            "Pairing",
            inputKey: null,
            payload: null,
            ct,
            timeoutSecondsOverride: PairingTimeoutSeconds,
            timeoutMeansPairing: false);

        if (!result.IsSuccess)
        {
            return FiscalResult<PairingInfo>.Fail(result.Error);
        }

        // The serial is taken from the reply's transaction handle, because the data part is read
        // only as an error-shaped body.
        var reportedSerial = result.Value.Envelope.TransactionHandle?.SerialNumber;
        if (string.IsNullOrWhiteSpace(reportedSerial))
        {
            return FiscalResult<PairingInfo>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_NO_SERIAL",
                "Cihaz seri numarası döndürmedi. Eşleşme tamamlanamadı.",
                "POST /Pairing yanıtında TransactionHandle.SerialNumber boş",
                IsRetryable: true,
                RequiresRecovery: false));
        }

        // The comparison runs only for a non-blank expectedSerial; both values are masked in the
        // detail, so "ABC12345" appears as "••••2345".
        if (request.Credentials.TryGetValue("expectedSerial", out var expectedSerial)
            && !string.IsNullOrWhiteSpace(expectedSerial)
            && !string.Equals(expectedSerial, reportedSerial, StringComparison.OrdinalIgnoreCase))
        {
            return FiscalResult<PairingInfo>.Fail(new FiscalError(
                FiscalErrorKind.PairingFailed,
                "PAVO_SERIAL_MISMATCH",
                "Cihazın döndürdüğü seri numarası, girdiğiniz seri numarasıyla uyuşmuyor. Eşleşme başarısız sayıldı.",
                "expected=" + Mask(expectedSerial) + " actual=" + Mask(reportedSerial),
                IsRetryable: false,
                RequiresRecovery: false));
        }

        // Only a successful, matching pairing replaces the serial; every failure above leaves the
        // previous value in place.
        _serialNumber = reportedSerial;
        // The pairing id is the serial with a fixed prefix, and the fingerprint falls back to the
        // one the certificate validator last observed for this host when the call result carries
        // none.
        return FiscalResult<PairingInfo>.Ok(
            new PairingInfo(
                $"PAVO-PAIR-{reportedSerial}",
                DateTimeOffset.UtcNow,
                reportedSerial,
                result.Value.ObservedCertificateFingerprint ?? PavoCertificateValidator.GetLastObserved(_options.Host)));
    }

    public async Task<FiscalResult<string>> RefreshTerminalDataAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<string>.Fail(HostRejected());
        }

        // Waits for the larger of the configured timeout and the pairing timeout.
        var result = await PostAsync<PavoRefreshData>(
            "UpdateTerminalData",
            inputKey: null,
            payload: null,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, PairingTimeoutSeconds),
            timeoutMeansPairing: false);

        if (!result.IsSuccess)
        {
            return FiscalResult<string>.Fail(result.Error);
        }

        // A reply without Data or Response still succeeds, with a fixed confirmation text.
        return FiscalResult<string>.Ok(result.Value.Envelope.Data?.Response ?? "Terminal verileri güncellendi.");
    }

    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct)
    {
        // This is a local change only: no request is sent, and BeginFiscalSaleAsync then reports
        // not paired, while NewHandle falls back to the configured serial for any later request.
        _serialNumber = null;
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<HealthStatus>.Fail(HostRejected());
        }

        // Any successful Ping yields a ready status; the reply content is not inspected.
        var result = await PostAsync<PavoErrorData>("Ping", null, null, ct);

        if (!result.IsSuccess)
        {
            return FiscalResult<HealthStatus>.Fail(result.Error);
        }

        return FiscalResult<HealthStatus>.Ok(new HealthStatus(true, "Ready", null, DateTimeOffset.UtcNow));
    }

    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<DeviceInfo>.Fail(HostRejected());
        }

        // Requests device info with the first four flags set and the last cleared;
        // GetUnattendedModeAsync sends the same request.
        var result = await PostAsync<PavoDeviceInfoData>(
            "GetDeviceInfo",
            "DeviceInfo",
            new PavoDeviceInfoRequest(new PavoDeviceInfoFlags(true, true, true, true, false)),
            ct);

        if (!result.IsSuccess)
        {
            return FiscalResult<DeviceInfo>.Fail(result.Error);
        }

        var data = result.Value.Envelope.Data;
        var settings = data?.TerminalSettings;
        // Resolution order is data serial, terminal-settings serial, current serial, then "?";
        // whichever wins, "?" included, becomes the serial used in later handles.
        var serialAndı = data?.SerialNumber ?? settings?.SerialNumber ?? _serialNumber ?? "?";

        _serialNumber = serialAndı;
        // Active is true only when IsActive equals "Aktif" ignoring case, and a null or any other
        // text gives false; the device time falls back to the host clock when the handle's date is
        // missing or unparsable.
        return FiscalResult<DeviceInfo>.Ok(
            new DeviceInfo(
                settings?.Model ?? "PAVO_N86",
                serialAndı,
                settings?.ApplicationVersion ?? "?",
                string.Equals(settings?.IsActive, "Aktif", StringComparison.OrdinalIgnoreCase),
                ParseDeviceTime(result.Value.Envelope.TransactionHandle?.TransactionDate)));
    }

    public async Task<FiscalResult<UnattendedModeState>> GetUnattendedModeAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<UnattendedModeState>.Fail(HostRejected());
        }

        var result = await PostAsync<PavoDeviceInfoData>(
            "GetDeviceInfo",
            "DeviceInfo",
            new PavoDeviceInfoRequest(new PavoDeviceInfoFlags(true, true, true, true, false)),
            ct);

        if (!result.IsSuccess)
        {
            return FiscalResult<UnattendedModeState>.Fail(result.Error);
        }

        // Only the unattended flag is read from the device-info reply.
        var unattended = result.Value.Envelope.Data?.TerminalSettings?.IsUnattendedMode;
        if (unattended is null)
        {
            // A missing flag is a retryable protocol error rather than being taken as attended.
            return FiscalResult<UnattendedModeState>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_UNATTENDED_MODE_UNKNOWN",
                "Mali cihaz kiosk modu bilgisini bildirmedi.",
                "GetDeviceInfo.terminalSettings.isUnattendedMode yok",
                IsRetryable: true,
                RequiresRecovery: false));
        }

        return FiscalResult<UnattendedModeState>.Ok(new UnattendedModeState(unattended.Value, "device_info"));
    }

    /// <summary>
    /// Both directions share SwitchUnattendedModeAsync and differ only in endpoint name and target
    /// state.
    /// </summary>
    public Task<FiscalResult<UnattendedModeState>> EnterUnattendedModeAsync(CancellationToken ct)
        => SwitchUnattendedModeAsync("EnterKioskMode", wantUnattended: true, ct);

    public Task<FiscalResult<UnattendedModeState>> ExitUnattendedModeAsync(CancellationToken ct)
        => SwitchUnattendedModeAsync("ExitKioskMode", wantUnattended: false, ct);

    private async Task<FiscalResult<UnattendedModeState>> SwitchUnattendedModeAsync(
        string method,
        bool wantUnattended,
        CancellationToken ct)
    {
        // The flow reads the current state and returns early if it already matches, then calls the
        // mode endpoint; on failure it re-reads and accepts the result if the device reached the
        // target anyway.
        if (_hostRejected)
        {
            return FiscalResult<UnattendedModeState>.Fail(HostRejected());
        }

        var current = await GetUnattendedModeAsync(ct);
        // A failed read does not stop the switch; it only means the early return is skipped.
        if (current.IsSuccess && current.Value.IsUnattended == wantUnattended)
        {
            return FiscalResult<UnattendedModeState>.Ok(current.Value);
        }

        var switched = await PostAsync<PavoKioskModeData>(
            method,
            null,
            null,
            ct,
            timeoutMeansPairing: false);
        if (!switched.IsSuccess)
        {
            // The device may have switched even though the call failed, so the real state decides
            // before the original error is returned.
            var after = await GetUnattendedModeAsync(ct);
            if (after.IsSuccess && after.Value.IsUnattended == wantUnattended)
            {
                return FiscalResult<UnattendedModeState>.Ok(after.Value);
            }

            return FiscalResult<UnattendedModeState>.Fail(switched.Error);
        }

        var isAttended = switched.Value.Envelope.Data?.IsAttended;
        if (isAttended is null)
        {
            return FiscalResult<UnattendedModeState>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_KIOSK_MODE_NO_STATE",
                "Mali cihaz kiosk modu değişikliğini teyit etmedi.",
                $"{method}: Data.isAttended yok",
                IsRetryable: true,
                RequiresRecovery: false));
        }

        // The device reports attended, so the value is inverted: entering kiosk mode wants
        // unattended true, and a reply of isAttended true yields false and fails with the mismatch
        // error.
        var actualUnattended = !isAttended.Value;
        if (actualUnattended != wantUnattended)
        {
            return FiscalResult<UnattendedModeState>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_KIOSK_MODE_MISMATCH",
                "Mali cihaz kiosk modu beklenen duruma geçmedi.",
                $"{method}: Data.isAttended={isAttended} beklenen={!wantUnattended}",
                IsRetryable: true,
                RequiresRecovery: false));
        }

        // The source "mode_call" marks a state confirmed by the switch reply, while "device_info"
        // marks one read from GetDeviceInfo.
        return FiscalResult<UnattendedModeState>.Ok(new UnattendedModeState(actualUnattended, "mode_call"));
    }

    // ----------------------------------------------------------------- satış

    public Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        // No request is made here; the method checks only the host and the local pairing, so a
        // sale already open on the device is not detected at this point.
        if (_hostRejected)
        {
            return Task.FromResult(FiscalResult<FiscalSaleHandle>.Fail(HostRejected()));
        }

        if (string.IsNullOrWhiteSpace(_serialNumber))
        {
            return Task.FromResult(FiscalResult<FiscalSaleHandle>.Fail(new FiscalError(
                FiscalErrorKind.DeviceError,
                "PAVO_NOT_PAIRED",
                "Mali cihaz eslestirilmemis. Ayarlar > Mali Cihaz ekranindan eslestirin.",
                "serialNumber bos",
                IsRetryable: false,
                RequiresRecovery: false)));
        }

        // Every field is reset in one locked block, so items, payments, discount, options or
        // customer from an earlier sale cannot carry into this one.
        lock (_lock)
        {
            _activeDeviceTransactionId = request.DeviceTransactionId;
            _activeSaleId = request.SaleId;
            // A blank resume id means a fresh sale; any other value is the device sale number that
            // CompleteSaleAsync resumes.
            _resumeSaleNumber = string.IsNullOrWhiteSpace(request.ResumeDeviceDocumentId)
                ? null
                : request.ResumeDeviceDocumentId;
            _activeItems.Clear();
            _activePayments.Clear();
            _activeTotalDiscount = MoneyMinor.Zero;
            _activeOptions = request.Options;
            _activeInvoiceCustomer = request.InvoiceCustomer;
        }

        // The handle's start time is host UTC, and the resume id is passed back as given, blank
        // included.
        return Task.FromResult(FiscalResult<FiscalSaleHandle>.Ok(
            new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, DateTimeOffset.UtcNow, request.ResumeDeviceDocumentId)));
    }

    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        // The handle must match the transaction id stored by BeginFiscalSaleAsync; see
        // GuardActive.
        var guard = GuardActive(handle);
        if (guard is not null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        }

        // TaxGroupCode returns null for a rate that has no device tax group, so the item is
        // refused here, not stored, and the failure appears at item time rather than at
        // completion.
        if (PavoSaleMapper.TaxGroupCode(item.VatRate) is null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_VAT_RATE_NOT_SUPPORTED",
                $"\"{item.Name}\" urununun KDV orani ({item.VatRate}) Pavo cihazina gonderilemiyor. Desteklenen oranlar: %1, %10, %20.",
                $"vatBp={item.VatRate.BasisPoints} — %0 icin istisna kodu (KDV0-351/335/805/808) gerekir, urun kartinda tutulmuyor",
                IsRetryable: false,
                RequiresRecovery: false)));
        }

        lock (_lock)
        {
            // Items keep their call order, and CompleteSaleAsync sends them in that order.
            _activeItems.Add(item);
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// Always fails, and no request or state change occurs.
    /// </summary>
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
        => Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
            FiscalErrorKind.SaleRejected,
            "PAVO_NO_DEPARTMENT_SALE",
            "Pavo N86 kisim (daire) satisini desteklemiyor.",
            "AddDepartmentItemAsync — Pavo sozlesmesinde karsiligi yok",
            IsRetryable: false,
            RequiresRecovery: false)));

    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(
        FiscalSaleHandle handle,
        int lineNo,
        MoneyMinor amount,
        CancellationToken ct)
    {
        // Always fails with the not-enabled error and leaves the active sale unchanged.
        return Task.FromResult(FiscalResult<Unit>.Fail(
            NotEnabledYet(nameof(ApplyLineDiscountAsync))));
    }

    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(
        FiscalSaleHandle handle,
        MoneyMinor amount,
        CancellationToken ct)
    {
        // Only the handle is checked; the amount is not checked for sign or against the gross.
        var guard = GuardActive(handle);
        if (guard is not null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        }

        lock (_lock)
        {
            // Discounts accumulate, so 1.00 followed by 0.50 gives 1.50, which CompleteSaleAsync
            // subtracts from the gross once.
            _activeTotalDiscount += amount;
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        var guard = GuardActive(handle);
        if (guard is not null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(guard));
        }

        // The method must map to a device payment mediator; CompleteSaleAsync relies on this when
        // it dereferences MediatorFor without a check.
        if (PavoSaleMapper.MediatorFor(payment.Method) is null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_PAYMENT_METHOD_NOT_ENABLED",
                "Bu odeme turu (" + payment.Method + ") Pavo cihazinda tanimli degil; mali belge olusturulamaz.",
                "method=" + payment.Method + " — terminalde tanimli araclar PaymentMediators ile gorulur",
                IsRetryable: false,
                RequiresRecovery: false)));
        }

        // A card payment must be collected on the device itself; a card already charged elsewhere
        // is refused.
        if (payment.Method == FiscalPaymentMethod.Card && !payment.CollectOnDevice)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_EXTERNAL_PAYMENT_NOT_DEFINED",
                "Cihaz disinda cekilen kart, bu Pavo terminaline harici odeme araci tanimli olmadigi icin mali belgeye yazilamiyor. Pavo yetkilinizden terminale harici odeme araci tanimlamasini isteyin.",
                "CollectOnDevice=false — PaymentMediators yanitinda IsExternal=true arac yok",
                IsRetryable: false,
                RequiresRecovery: false)));
        }

        lock (_lock)
        {
            // Payments are only stored; at completion their sum must equal the gross minus the
            // discount.
            _activePayments.Add(payment);
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // Completion checks the handle, snapshots the state, then either resumes a device sale or
        // builds one CompleteSale request from the snapshot.
        var guard = GuardActive(handle);
        if (guard is not null)
        {
            return FiscalResult<FiscalReceipt>.Fail(guard);
        }

        List<FiscalItem> items;
        List<FiscalPayment> payments;
        MoneyMinor discount;
        string? resumeSaleNumber;
        FiscalSaleOptions? options;
        FiscalInvoiceCustomer? invoiceCustomer;
        // Copies are taken under the lock so the long request below runs on a consistent snapshot
        // while the live lists stay free for other calls.
        lock (_lock)
        {
            items = new List<FiscalItem>(_activeItems);
            payments = new List<FiscalPayment>(_activePayments);
            discount = _activeTotalDiscount;
            resumeSaleNumber = _resumeSaleNumber;
            options = _activeOptions;
            invoiceCustomer = _activeInvoiceCustomer;
        }

        // A resume skips the empty-item and payment-total checks below; the resume path builds its
        // own requests.
        if (resumeSaleNumber is not null)
        {
            return await ResumeSaleOnDeviceAsync(handle, resumeSaleNumber, items, payments, discount, ct);
        }

        if (items.Count == 0)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_NO_ITEMS",
                "Satista urun yok; mali belge olusturulamaz.",
                "AddedSaleItems bos (cihaz 28 doner)",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        var saleItems = new List<PavoSaleItem>(items.Count);
        var gross = MoneyMinor.Zero;
        foreach (var item in items)
        {
            var taxGroup = PavoSaleMapper.TaxGroupCode(item.VatRate);
            // Each line total is unit price times quantity, rounded half up, and it fills both
            // price fields of the line; 2 × 10.00 gives 20.00.
            var lineTotal = MoneyMath.MultiplyByQuantity(item.UnitPrice, item.Quantity, RoundingMode.HalfUp);
            gross += lineTotal;
            saleItems.Add(new PavoSaleItem(
                item.Name,
                false,
                PavoSaleMapper.UnitCode(item.Unit),
                taxGroup,
                PavoSaleMapper.Quantity(item.Quantity),
                PavoSaleMapper.Money(item.UnitPrice),
                PavoSaleMapper.Money(lineTotal),
                PavoSaleMapper.Money(lineTotal)));
        }

        // Total is gross minus the accumulated discount: lines of 2 × 10.00 and 1 × 5.00 give a
        // gross of 25.00, and a 2.00 discount leaves 23.00.
        var total = new MoneyMinor(gross.Minor - discount.Minor);
        var hasCard = payments.Any(p => p.Method == FiscalPaymentMethod.Card);
        var paymentTotal = MoneyMinor.Zero;
        var paymentInfos = new List<PavoPaymentInformation>(payments.Count);
        foreach (var payment in payments)
        {
            paymentTotal += payment.Amount;
            paymentInfos.Add(new PavoPaymentInformation(
                PavoSaleMapper.MediatorFor(payment.Method)!.Value,
                PavoSaleMapper.Money(payment.Amount),
                null,
                null,
                null));
        }

        // Payments must match that total exactly; 20.00 card plus 3.00 cash passes, while 22.99
        // fails before anything is sent.
        if (paymentTotal != total)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_PAYMENT_TOTAL_MISMATCH",
                "Odeme toplami satis toplamiyla eslesmiyor; mali belge olusturulamaz.",
                $"total={total} paymentTotal={paymentTotal} discount={discount}",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        var saleRequest = new PavoSaleRequest(
            IntegrationSaleTypeStandard,
            MainDocumentTypeDefault,
            RefererAppName,
            AppVersion,
            handle.DeviceTransactionId,
            PavoSaleMapper.Money(gross),
            PavoSaleMapper.Money(total),
            saleItems,
            paymentInfos,
            discount.Minor <= 0 ? null : new PavoPriceEffect(2, PavoSaleMapper.Money(discount), null),
            new PavoReceiptInformation(true, _options.CustomerCopyEnabled, true, "58mm"),
            null,
            paymentInfos.Select(p => p.Mediator).Distinct().Select(m => new PavoAllowedMediator(m)).ToList(),
            hasCard ? options?.CardReadTimeoutSeconds ?? CardReadTimeoutSeconds : (int?)null,
            false,
            false,
            false,
            true,
            new PavoAbandonOptions(true, true),
            "TRY",
            1m,
            options is not null && hasCard ? options.AllowCustomerDismissCardRead : (bool?)null,
            options is null || !hasCard ? null : PavoSaleMapper.SelectedSlots(options.CardSlots),
            options is not null && hasCard ? options.ContinueWithCardInserted : (bool?)null,
            true,
            false,
            PavoSaleMapper.CustomerParty(invoiceCustomer));

        // Uses the sale timeout floor and sets unknownOutcomeRequiresRecovery, as every
        // sale-changing call in this class does.
        var result = await PostAsync<PavoSaleData>(
            "CompleteSale",
            "Sale",
            saleRequest,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds),
            timeoutMeansPairing: false,
            unknownOutcomeRequiresRecovery: true);
        if (!result.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(result.Error);
        }

        // The active sale is cleared only when a receipt is produced; after any failure the state
        // stays, so the same handle still passes GuardActive for a retry or a cancel.
        var receipt = BuildReceipt(result.Value.Envelope.Data, "CompleteSale");
        if (receipt.IsSuccess)
        {
            ClearActive();
        }

        return receipt;
    }

    private async Task<FiscalResult<FiscalReceipt>> ResumeSaleOnDeviceAsync(
        FiscalSaleHandle handle,
        string saleNumber,
        IReadOnlyList<FiscalItem> items,
        IReadOnlyList<FiscalPayment> payments,
        MoneyMinor discount,
        CancellationToken ct)
    {
        // The sale is first confirmed as still suspended on the device and free of taken payments,
        // and only then paid into.
        var pending = await ListPendingSalesAsync(ct);
        if (!pending.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(pending.Error);
        }

        // The match is exact and case-sensitive on the device sale number.
        var sale = pending.Value.FirstOrDefault(s => string.Equals(s.SaleNumber, saleNumber, StringComparison.Ordinal));
        if (sale is null)
        {
            // This path sets Condition ResumeSaleGone, while the same code raised from
            // CompleteUncompletedSaleAsync carries no condition.
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.DeviceStateConflict,
                "PAVO_RESUME_SALE_GONE",
                "Devam ettirilecek satış cihazda bulunamadı; sonucu kontrol ediliyor.",
                $"resume saleNumber={saleNumber} orderNo={handle.DeviceTransactionId} askıdaki satışlar arasında yok",
                IsRetryable: false,
                RequiresRecovery: true,
                Condition: FiscalCondition.ResumeSaleGone));
        }

        // Any payment the device already shows as taken stops the resume before a payment is sent.
        if (PavoSaleMapper.TakenPaymentsOf(sale.AddedPayments).Count > 0)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.DeviceStateConflict,
                "PAVO_RESUME_PARTIALLY_PAID",
                "Bu satışın ödemesinin bir kısmı yazarkasada zaten alınmış. Çift tahsilat olmaması için ödeme yeniden gönderilmedi. Satışı yazarkasa ekranından tamamlayın, ardından mali işlemi kontrol edin.",
                $"resume saleNumber={saleNumber} orderNo={handle.DeviceTransactionId} askıdaki satışta alınmış ödeme var",
                IsRetryable: false,
                RequiresRecovery: false,
                Condition: FiscalCondition.DeviceActionRequired));
        }

        // With no POS payments, no payment lines are sent and the device is asked to complete the
        // sale itself.
        if (payments.Count == 0)
        {
            return await CompleteUncompletedSaleAsync(handle, saleNumber, payments, ct);
        }

        var paid = await AddPaymentAndFinalizeAsync(handle, saleNumber, items, payments, discount, ct);
        if (paid.IsSuccess)
        {
            return paid;
        }

        var code = paid.Error.Code;
        // The fallback to CompleteUncompletedSale runs only for these four codes and only when the
        // error does not require recovery; every other failure is returned as it is.
        var fallBackToComplete = !paid.Error.RequiresRecovery
            && code is "PAVO_185" or "PAVO_186" or "PAVO_PAYMENT_186" or "PAVO_1_SALE_NOT_FOUND";
        if (!fallBackToComplete)
        {
            return paid;
        }

        return await CompleteUncompletedSaleAsync(handle, saleNumber, payments, ct);
    }

    private async Task<FiscalResult<FiscalReceipt>> AddPaymentAndFinalizeAsync(
        FiscalSaleHandle handle,
        string saleNumber,
        IReadOnlyList<FiscalItem> items,
        IReadOnlyList<FiscalPayment> payments,
        MoneyMinor discount,
        CancellationToken ct)
    {
        // The gross is recomputed from the items with the same half-up rule as CompleteSaleAsync
        // and sent with every payment request.
        var gross = MoneyMinor.Zero;
        foreach (var item in items)
        {
            gross += MoneyMath.MultiplyByQuantity(item.UnitPrice, item.Quantity, RoundingMode.HalfUp);
        }

        // All payment mediators are sent as allowed with each request, not just the one being
        // paid.
        var mediators = payments
            .Select(p => PavoSaleMapper.MediatorFor(p.Method))
            .Where(m => m.HasValue)
            .Select(m => new PavoAllowedMediator(m!.Value))
            .Distinct()
            .ToList();

        FiscalResult<PavoCall<PavoSaleData>>? call = null;
        // Payments go one per request, in order; the caller guarantees at least one, so call is
        // set when the loop ends. With card 15.00 and then cash 8.00, the card goes through
        // AddPayment and the cash through AddPaymentAndFinalizeSale.
        for (var i = 0; i < payments.Count; i++)
        {
            var payment = payments[i];
            var mediator = PavoSaleMapper.MediatorFor(payment.Method);
            if (mediator is null)
            {
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                    FiscalErrorKind.SaleRejected,
                    "PAVO_PAYMENT_METHOD_NOT_ENABLED",
                    $"Bu ödeme türü ({payment.Method}) Pavo cihazında tanımlı değil.",
                    $"resume method={payment.Method}",
                    IsRetryable: false,
                    RequiresRecovery: false));
            }

            // Only the last request finalizes and carries receipt settings; earlier requests send
            // false in the final field and the last sends null.
            var isLast = i == payments.Count - 1;
            var paymentRequest = new PavoAddPaymentRequest(
                RefererAppName,
                AppVersion,
                saleNumber,
                handle.DeviceTransactionId,
                PavoSaleMapper.Money(gross),
                new[] { new PavoPaymentInformation(mediator.Value, PavoSaleMapper.Money(payment.Amount), null, null, null) },
                mediators.Count > 0 ? mediators : null,
                payment.Method == FiscalPaymentMethod.Card ? CardReadTimeoutSeconds : (int?)null,
                isLast ? new PavoReceiptInformation(true, _options.CustomerCopyEnabled, true, "58mm") : null,
                false,
                false,
                false,
                false,
                true,
                false,
                isLast ? null : (bool?)false);

            call = await PostAsync<PavoSaleData>(
                isLast ? "AddPaymentAndFinalizeSale" : "AddPayment",
                "Sale",
                paymentRequest,
                ct,
                timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds),
                timeoutMeansPairing: false,
                unknownOutcomeRequiresRecovery: true);
            // The first failure stops the loop; earlier payments may already be taken on the
            // device, and ExplainAddPaymentErrorAsync may turn code 187 into a card decline.
            if (!call.IsSuccess)
            {
                return FiscalResult<FiscalReceipt>.Fail(
                    await ExplainAddPaymentErrorAsync(call.Error, handle.DeviceTransactionId, ct));
            }
        }

        var receipt = BuildReceipt(call!.Value.Envelope.Data, "AddPaymentAndFinalizeSale");
        if (receipt.IsSuccess)
        {
            ClearActive();
        }

        return receipt;
    }

    private async Task TryAbortCurrentPaymentAsync(CancellationToken ct)
    {
        try
        {
            // The abort gets its own 10-second limit, linked to the caller's token, so it ends at
            // whichever comes first.
            using var abortTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, abortTimeout.Token);
            // The sequence retry is disabled and every exception is swallowed below, so this
            // method never fails its caller.
            await PostAsync<PavoErrorData>(
                "AbortCurrentPayment",
                null,
                null,
                linked.Token,
                timeoutSecondsOverride: 10,
                timeoutMeansPairing: false,
                allowSequenceRetry: false);
        }
        catch
        {
        }
    }

    private async Task<FiscalResult<FiscalReceipt>> CompleteUncompletedSaleAsync(
        FiscalSaleHandle handle,
        string saleNumber,
        IReadOnlyList<FiscalPayment> payments,
        CancellationToken ct)
    {
        // Allowed mediators and the card-read timeout are derived from the POS payments, but no
        // payment amounts are sent.
        var mediators = payments
            .Select(p => PavoSaleMapper.MediatorFor(p.Method))
            .Where(m => m.HasValue)
            .Select(m => new PavoAllowedMediator(m!.Value))
            .Distinct()
            .ToList();

        var resumeRequest = new PavoResumeRequest(
            RefererAppName,
            AppVersion,
            saleNumber,
            handle.DeviceTransactionId,
            mediators.Count > 0 ? mediators : null,
            payments.Any(p => p.Method == FiscalPaymentMethod.Card) ? CardReadTimeoutSeconds : (int?)null,
            new PavoReceiptInformation(true, _options.CustomerCopyEnabled, true, "58mm"),
            null,
            null);

        var result = await PostAsync<PavoSaleData>(
            "CompleteUncompletedSale",
            "Sale",
            resumeRequest,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds),
            timeoutMeansPairing: false,
            unknownOutcomeRequiresRecovery: true);
        if (!result.IsSuccess)
        {
            // Not-found becomes resume-gone with recovery required, because a vanished sale may
            // have been completed or closed on the device.
            if (result.Error.Code == "PAVO_1_SALE_NOT_FOUND")
            {
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceStateConflict,
                    "PAVO_RESUME_SALE_GONE",
                    "Devam ettirilecek satış cihazda bulunamadı; sonucu kontrol ediliyor.",
                    $"CompleteUncompletedSale saleNumber={saleNumber} orderNo={handle.DeviceTransactionId} → cihaz kod 1",
                    IsRetryable: false,
                    RequiresRecovery: true));
            }

            return FiscalResult<FiscalReceipt>.Fail(result.Error);
        }

        var receipt = BuildReceipt(result.Value.Envelope.Data, "CompleteUncompletedSale");
        if (receipt.IsSuccess)
        {
            ClearActive();
        }

        return receipt;
    }

    public async Task<FiscalResult<FiscalCancelInfo>> CancelCompletedSaleAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(HostRejected());
        }

        // The sale is referenced by order number and, when it is non-blank, by document id.
        var cancelRequest = new PavoCancelRequest(
            RefererAppName,
            AppVersion,
            string.IsNullOrWhiteSpace(deviceDocumentId) ? null : deviceDocumentId,
            deviceTransactionId,
            "POS üzerinden satış iptali.",
            true,
            true,
            true,
            new PavoReceiptInformation(true, _options.CustomerCopyEnabled, true, "58mm"),
            CardReadTimeoutSeconds,
            false,
            false);

        var result = await PostAsync<PavoSaleData>(
            "CancelSale",
            "Sale",
            cancelRequest,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds),
            timeoutMeansPairing: false,
            unknownOutcomeRequiresRecovery: true);
        if (!result.IsSuccess)
        {
            // A cancellation already running on the device is not treated as a failure; its result
            // is polled instead.
            if (result.Error.Code == "PAVO_145_ONGOING_CANCELLATION")
            {
                return await PollCancellationResultAsync(deviceTransactionId, deviceDocumentId, ct);
            }

            return FiscalResult<FiscalCancelInfo>.Fail(result.Error);
        }

        return BuildCancelInfo(result.Value.Envelope.Data, "CancelSale");
    }

    private async Task<FiscalResult<FiscalCancelInfo>> PollCancellationResultAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        var query = new PavoSaleQuery(
            deviceTransactionId,
            string.IsNullOrWhiteSpace(deviceDocumentId) ? null : deviceDocumentId,
            null);

        // Each attempt waits before querying, so the first query comes 5 seconds after the
        // CancelSale reply; a cancelled token makes Task.Delay throw instead of returning an
        // error.
        for (var attempt = 0; attempt < CancellationPollAttempts; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(CancellationPollSeconds), ct);
            var result = await PostAsync<PavoSaleData>(
                "GetCancellationResult",
                "Sale",
                query,
                ct,
                timeoutMeansPairing: false);
            if (result.IsSuccess)
            {
                return BuildCancelInfo(result.Value.Envelope.Data, "GetCancellationResult");
            }

            // Any error other than "still ongoing" ends polling and is returned as it is.
            if (result.Error.Code != "PAVO_145_ONGOING_CANCELLATION")
            {
                return FiscalResult<FiscalCancelInfo>.Fail(result.Error);
            }
        }

        // Running out of attempts reports an uncertain outcome that requires recovery, not a
        // failed cancellation.
        return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
            FiscalErrorKind.OutcomeUncertain,
            "PAVO_CANCEL_UNCERTAIN",
            "Mali cihazdaki iptal işlemi sürüyor; sonucu henüz kesin değil. Cihazı kontrol edin, satışı geri almadan önce iptalin tamamlandığını doğrulayın.",
            $"GetCancellationResult {CancellationPollAttempts} denemede sonuçlanmadı orderNo={deviceTransactionId}",
            IsRetryable: true,
            RequiresRecovery: true));
    }

    private static FiscalResult<FiscalCancelInfo> BuildCancelInfo(PavoSaleData? data, string endpoint)
    {
        if (data is null)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_CANCEL_EMPTY",
                "Mali cihaz iptal sonucunu döndürmedi; sonuç belirsiz.",
                endpoint + " Data=null",
                IsRetryable: true,
                RequiresRecovery: true));
        }

        // Only status 11 or 13 counts as cancelled; any other status, including a completed sale,
        // returns an uncertain error that requires recovery.
        if (data.StatusId is not (11 or 13))
        {
            return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                FiscalErrorKind.OutcomeUncertain,
                $"PAVO_CANCEL_STATUS_{data.StatusId}",
                "Mali cihaz iptali tamamlamadı; sonucu kesin değil. Satışı geri almadan önce cihazı kontrol edin.",
                endpoint + " " + PavoSaleMapper.DescribeUncertainty(data),
                IsRetryable: false,
                RequiresRecovery: true));
        }

        var status = PavoSaleMapper.StatusName(data.StatusId);
        // The document number is the first non-blank invoice number, or the sale number when there
        // is none.
        var documentNo = data.FinancialDocuments?
            .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.InvoiceNo))?.InvoiceNo
            ?? data.SaleNumber;
        return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo(status, documentNo));
    }

    public async Task<FiscalResult<ActiveFiscalDocument>> GetActiveDocumentAsync(CancellationToken ct)
    {
        var pending = await ListPendingSalesAsync(ct);
        if (!pending.IsSuccess)
        {
            return FiscalResult<ActiveFiscalDocument>.Fail(pending.Error);
        }

        // Sales without a number are skipped, and suspended sales sort before those the device is
        // still processing; OrderBy is stable, so device order holds within each group.
        var sale = pending.Value
            .Where(s => s.SaleNumber is not null)
            .OrderBy(s => IsDeviceProcessing(s) ? 1 : 0)
            .FirstOrDefault();
        // No matching sale is reported as success with a null value, not as an error.
        return FiscalResult<ActiveFiscalDocument>.Ok(sale is null ? null! : ToActiveDocument(sale));
    }

    public async Task<FiscalResult<ActiveFiscalDocument>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct)
    {
        var pending = await ListPendingSalesAsync(ct);
        if (!pending.IsSuccess)
        {
            return FiscalResult<ActiveFiscalDocument>.Fail(pending.Error);
        }

        // The match is exact on order number and requires a sale number.
        var sale = pending.Value.FirstOrDefault(s =>
            s.SaleNumber is not null && string.Equals(s.OrderNo, deviceTransactionId, StringComparison.Ordinal));
        return FiscalResult<ActiveFiscalDocument>.Ok(sale is null ? null! : ToActiveDocument(sale));
    }

    private async Task<FiscalResult<IReadOnlyList<PavoPendingSale>>> ListPendingSalesAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<IReadOnlyList<PavoPendingSale>>.Fail(HostRejected());
        }

        var result = await PostAsync<PavoPendingSalesData>(
            "ListPendingSaleWithDetail",
            null,
            null,
            ct,
            timeoutMeansPairing: false);
        if (!result.IsSuccess)
        {
            // The no-pending-sales codes become an empty list, so an empty device and an empty
            // Sales payload look the same to callers.
            if (result.Error.Code is "PAVO_228" or "PAVO_228_NO_PENDING_SALES")
            {
                return FiscalResult<IReadOnlyList<PavoPendingSale>>.Ok(Array.Empty<PavoPendingSale>());
            }

            return FiscalResult<IReadOnlyList<PavoPendingSale>>.Fail(result.Error);
        }

        return FiscalResult<IReadOnlyList<PavoPendingSale>>.Ok(
            result.Value.Envelope.Data?.Sales ?? Array.Empty<PavoPendingSale>());
    }

    private static ActiveFiscalDocument ToActiveDocument(PavoPendingSale pending)
    {
        // Card and cash amounts come from the payments collected on the device, and a blank order
        // number becomes null.
        return new ActiveFiscalDocument(
            pending.SaleNumber,
            false,
            null,
            PavoSaleMapper.CollectedCardAmounts(pending.AddedPayments),
            string.IsNullOrWhiteSpace(pending.OrderNo) ? null : pending.OrderNo,
            PavoSaleMapper.CollectedCashAmounts(pending.AddedPayments),
            IsDeviceProcessing(pending),
            ParseDeviceLocalTime(pending.SaleDate));
    }

    internal static DateTimeOffset? ParseDeviceLocalTime(string? value)
    {
        // Returns null instead of the host time when the value is blank or unparsable; a string
        // without an offset is read as host local time.
        if (string.IsNullOrWhiteSpace(value)
            || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return null;
        }

        return parsed;
    }

    private static bool IsDeviceProcessing(PavoPendingSale pending)
    {
        // A sale counts as processing when the device explicitly says it is not suspended (null
        // does not count) or reports status 2.
        return pending.IsSuspendedSale == false || pending.StatusId == 2;
    }

    public async Task<FiscalResult<FiscalCancelInfo>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(HostRejected());
        }

        // A payment screen that this process opened for this device key is closed first, without
        // reading pending sales.
        if (PavoPaymentInFlight.IsActive(_deviceKey))
        {
            return await AbortInFlightPaymentAsync(ct);
        }

        var pending = await GetActiveDocumentAsync(ct);
        if (!pending.IsSuccess)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(pending.Error);
        }

        if (pending.Value is null)
        {
            return FiscalResult<FiscalCancelInfo>.Ok(null!);
        }

        // A sale the device is still processing cannot be abandoned, so the caller is told to
        // wait.
        if (pending.Value.DeviceProcessing)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                FiscalErrorKind.DeviceStateConflict,
                "PAVO_SALE_IN_PROGRESS",
                "Yazarkasa önceki satışı hâlâ işliyor (fiş yazdırılıyor ya da belge hazırlanıyor); iptal edilecek askıda satış yok. Cihazın işi bitirmesini bekleyin.",
                $"saleNumber={pending.Value.DocumentId} orderNo={pending.Value.DeviceTransactionId ?? "-"} askıda değil, cihaz işliyor",
                IsRetryable: true,
                RequiresRecovery: false,
                Condition: FiscalCondition.DeviceActionRequired));
        }

        // The abandon request carries only the sale number, the cancel flag and the reason; order
        // number, mediators and receipt settings stay null.
        var abandonRequest = new PavoResumeRequest(
            RefererAppName,
            AppVersion,
            pending.Value.DocumentId,
            null,
            null,
            null,
            null,
            true,
            "POS üzerinden iptal edildi.");
        // Collected cash switches the timeout to the fixed cash-refund confirmation value;
        // otherwise the usual sale floor applies.
        var timeoutSeconds = pending.Value.HasCollectedCash
            ? CashRefundConfirmationTimeoutSeconds
            : Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds);

        var abandoned = await PostAsync<PavoSaleData>(
            "AbandonSuspendedSale",
            "Sale",
            abandonRequest,
            ct,
            timeoutSecondsOverride: timeoutSeconds,
            timeoutMeansPairing: false,
            unknownOutcomeRequiresRecovery: true);

        // These codes mean the sale is already off the device; they are accepted for now and
        // confirmed by the re-list below.
        var alreadyGone = !abandoned.IsSuccess
            && abandoned.Error.Code is "PAVO_1_SALE_NOT_FOUND" or "PAVO_228" or "PAVO_228_NO_PENDING_SALES";
        if (!abandoned.IsSuccess && !alreadyGone)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(abandoned.Error);
        }

        // The pending list is re-read so the result rests on the device's list, not on the abandon
        // reply alone.
        var afterList = await ListPendingSalesAsync(ct);
        if (!afterList.IsSuccess)
        {
            return FiscalResult<FiscalCancelInfo>.Fail(afterList.Error);
        }

        var documentId = pending.Value.DocumentId;
        var stillListed = afterList.Value.FirstOrDefault(s =>
            string.Equals(s.SaleNumber, documentId, StringComparison.Ordinal));
        // Status 7, 11 or 13 in a successful abandon reply counts as closed even while the sale is
        // still listed.
        var closedOnDevice = abandoned.IsSuccess
            && abandoned.Value.Envelope.Data?.StatusId is 7 or 11 or 13;

        // For example, a successful reply with status 7 while still listed is accepted, but a
        // successful reply with any other status while listed is a conflict the operator must
        // resolve.
        if (stillListed is not null && !closedOnDevice)
        {
            var outcome = abandoned.IsSuccess
                ? "durum=" + (abandoned.Value.Envelope.Data?.StatusId.ToString() ?? "-")
                : "hata=" + abandoned.Error.Code;
            return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                FiscalErrorKind.DeviceStateConflict,
                "PAVO_PENDING_NOT_ABANDONED",
                "Yazarkasadaki satış iptal edilemedi; cihaz bu satışı hâlâ işliyor olabilir. Yazarkasa ekranını kontrol edin: satış tamamlandıysa \"Mali Fiş Bekliyor\" listesinden fişi yeniden kesin, aksi halde satışı yazarkasa ekranından iptal edin.",
                $"AbandonSuspendedSale {outcome}; satış listede kaldı saleNumber={stillListed.SaleNumber} "
                    + $"orderNo={stillListed.OrderNo ?? "-"} statusId={stillListed.StatusId}",
                IsRetryable: false,
                RequiresRecovery: false,
                Condition: FiscalCondition.DeviceActionRequired));
        }

        // Local active-sale state is cleared only once the device sale is confirmed gone or
        // closed.
        ClearActive();
        if (alreadyGone)
        {
            // An already-gone sale succeeds with null info because there is no abandon reply to
            // describe.
            return FiscalResult<FiscalCancelInfo>.Ok(null!);
        }

        var data = abandoned.Value.Envelope.Data;
        // A status the mapper cannot name falls back to its number as text.
        var status = PavoSaleMapper.StatusName(data?.StatusId ?? 0) ?? data?.StatusId.ToString();
        return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo(status, data?.SaleNumber));
    }

    private async Task<FiscalResult<FiscalCancelInfo>> AbortInFlightPaymentAsync(CancellationToken ct)
    {
        // Uses a fixed 10-second timeout and keeps the sequence retry; a failure keeps the
        // original error but prefixes the user and technical texts.
        var result = await PostAsync<PavoErrorData>(
            "AbortCurrentPayment",
            null,
            null,
            ct,
            timeoutSecondsOverride: 10,
            timeoutMeansPairing: false);
        if (result.IsSuccess)
        {
            return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo("PaymentAborted", null));
        }

        var error = result.Error;
        return FiscalResult<FiscalCancelInfo>.Fail(error with
        {
            UserMessage = "Yazarkasadaki kart ekranı kapatılamadı (" + error.UserMessage + "). İşlemi yazarkasa ekranından iptal edin.",
            TechnicalDetailMasked = "AbortCurrentPayment (süren satış) " + error.TechnicalDetailMasked
        });
    }

    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // Local only: the active sale is dropped and nothing is sent to the device.
        ClearActive();
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<RecoveryOutcome>.Fail(HostRejected());
        }

        // A whitespace-only document id is treated as absent.
        var query = string.IsNullOrWhiteSpace(deviceDocumentId)
            ? new PavoSaleQuery(deviceTransactionId, null, null)
            : new PavoSaleQuery(deviceTransactionId, deviceDocumentId, null);
        var result = await PostAsync<PavoSaleData>(
            "GetSaleResult",
            "Sale",
            query,
            ct,
            timeoutMeansPairing: false);
        if (!result.IsSuccess)
        {
            // Not-found is a definite "not completed" result, not an error.
            if (result.Error.Code == "PAVO_1_SALE_NOT_FOUND")
            {
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                    FiscalSaleState.NotCompleted,
                    null,
                    "Cihazda bu satis bulunamadi — mali belge olusmamis. Satis mali olarak tamamlanmadi."));
            }

            return FiscalResult<RecoveryOutcome>.Fail(result.Error);
        }

        var data = result.Value.Envelope.Data;
        if (data is null)
        {
            return FiscalResult<RecoveryOutcome>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_RECOVERY_EMPTY",
                "Cihazin satis sorgusu bos dondu; sonuc belirsiz.",
                "GetSaleResult Data=null",
                IsRetryable: true,
                RequiresRecovery: true));
        }

        var outcome = PavoSaleMapper.Classify(data);
        // Status 7, 11 or 13 among not-completed sales is reported as closed on the device,
        // separately from other not-completed states.
        if (outcome == PavoSaleMapper.SaleOutcome.NotCompleted && data.StatusId is 7 or 11 or 13)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.ClosedOnDevice,
                null,
                "Cihazdaki satış durumu: " + (PavoSaleMapper.StatusName(data.StatusId) ?? data.StatusId.ToString())
                    + " — satış cihazda kapandı, mali belge oluşmadı, tahsilat yapılmadı."));
        }

        if (outcome == PavoSaleMapper.SaleOutcome.NotCompleted)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.NotCompleted,
                null,
                "Cihazdaki satis durumu: " + (PavoSaleMapper.StatusName(data.StatusId) ?? data.StatusId.ToString())
                    + " — mali belge olusmadi, tahsilat yapilmadi."));
        }

        // An uncertain sale is returned as a successful call with state Uncertain, leaving the
        // caller to decide how to handle it.
        if (outcome == PavoSaleMapper.SaleOutcome.Uncertain)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.Uncertain,
                null,
                "Mali cihazdaki satışın sonucu kesin değil: belge tamamlanmamış olabilir ama tahsilat yapılmış olabilir. Satışı GERİ ALMADAN önce cihazı/işyeri kayıtlarını kontrol edin. ("
                    + PavoSaleMapper.DescribeUncertainty(data) + ")"));
        }

        // Completed requires a full receipt, so a BuildReceipt failure, such as a missing document
        // number, fails the recovery.
        var receipt = BuildReceipt(data, "GetSaleResult");
        if (!receipt.IsSuccess)
        {
            return FiscalResult<RecoveryOutcome>.Fail(receipt.Error);
        }

        return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
            FiscalSaleState.Completed,
            receipt.Value,
            "Cihazda mali belge kesilmis (durum: " + (PavoSaleMapper.StatusName(data.StatusId) ?? data.StatusId.ToString()) + ")."));
    }

    private static string? LowerFirstTr(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Lowercases only the first character using Turkish casing, so "İptal" becomes "iptal" and
        // "Iade" becomes "ıade".
        return char.ToLower(text[0], CultureInfo.GetCultureInfo("tr-TR")) + text.Substring(1);
    }

    private static FiscalResult<FiscalReceipt> BuildReceipt(PavoSaleData? data, string endpoint)
    {
        // Missing data is not a retryable error and requires recovery, because the device may have
        // completed the sale.
        if (data is null)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_EMPTY_SALE_DATA",
                "Mali cihaz satis sonucunu dondurmedi; sonuc belirsiz.",
                endpoint + " Data=null",
                IsRetryable: false,
                RequiresRecovery: true));
        }

        // A card decline is checked first so its specific message wins over the generic status
        // error.
        var outcome = PavoSaleMapper.Classify(data);
        if (outcome == PavoSaleMapper.SaleOutcome.NotCompleted)
        {
            var declined = CardDeclined(data, endpoint, false);
            if (declined is not null)
            {
                return FiscalResult<FiscalReceipt>.Fail(declined);
            }
        }

        if (outcome == PavoSaleMapper.SaleOutcome.NotCompleted)
        {
            var statusText = LowerFirstTr(PavoSaleMapper.StatusName(data.StatusId)) ?? "durum " + data.StatusId;
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                $"PAVO_SALE_STATUS_{data.StatusId}",
                "Mali cihaz satışı tamamlamadı (" + statusText + ").",
                endpoint + " " + PavoSaleMapper.DescribeUncertainty(data),
                IsRetryable: false,
                RequiresRecovery: false));
        }

        if (outcome == PavoSaleMapper.SaleOutcome.Uncertain)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.OutcomeUncertain,
                $"PAVO_SALE_UNCERTAIN_{data.StatusId}",
                "Mali cihazdaki satışın sonucu kesin değil: belge tamamlanmamış olabilir ama tahsilat yapılmış olabilir. Satışı GERİ ALMADAN önce cihazı kontrol edin.",
                endpoint + " " + PavoSaleMapper.DescribeUncertainty(data),
                IsRetryable: false,
                RequiresRecovery: true));
        }

        // The receipt number is the first non-blank invoice number, otherwise the sale number;
        // when both are blank the sale is not treated as fiscally completed.
        var receiptNo = data.FinancialDocuments?
            .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.InvoiceNo))?.InvoiceNo
            ?? data.SaleNumber;
        if (string.IsNullOrWhiteSpace(receiptNo))
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_NO_RECEIPT_NO",
                "Mali cihaz belge numarasi dondurmedi; satis mali olarak tamamlandi SAYILMAZ.",
                $"{endpoint} statusId={data.StatusId} invoiceNo/saleNumber bos",
                IsRetryable: false,
                RequiresRecovery: true));
        }

        // Card references come only from payments that carry online payment data, and an empty
        // result becomes null.
        var cardRefs = data.AddedPayments?
            .Where(payment => payment.OnlinePayment is not null)
            .Select(PavoSaleMapper.CardRef)
            .Where(reference => reference is not null)
            .Select(reference => reference!)
            .ToList();

        // The secondary id falls back from sale number to sale UID to receipt number, and an
        // unparsable sale date falls back to the host clock.
        return FiscalResult<FiscalReceipt>.Ok(new FiscalReceipt(
            receiptNo,
            data.SaleNumber ?? data.SaleUid ?? receiptNo,
            PavoSaleMapper.FromDecimal(data.TotalPrice),
            PavoSaleMapper.VatBuckets(data.Taxes),
            DateTimeOffset.TryParse(data.SaleDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var saleDate)
                ? saleDate
                : DateTimeOffset.Now,
            null,
            cardRefs is { Count: > 0 } ? cardRefs : null));
    }

    private static FiscalError? CardDeclined(PavoSaleData data, string endpoint, bool stillSuspended)
    {
        // Returns null when FindCardDecline finds nothing; Item1 is the response code and Item2
        // the text shown to the user.
        if (PavoSaleMapper.FindCardDecline(data.AddedPayments) is not { } decline)
        {
            return null;
        }

        return new FiscalError(
            FiscalErrorKind.SaleRejected,
            "PAVO_CARD_DECLINED",
            $"Banka kartı onaylamadı: {decline.Item2} (yanıt kodu {decline.Item1}). Para çekilmedi, mali fiş kesilmedi."
                + (stillSuspended ? " Satış yazarkasada askıda duruyor; başka kartla ya da nakitle tekrar deneyin." : ""),
            $"{endpoint} {PavoSaleMapper.DescribeUncertainty(data)} bankaYanıtKodu={decline.Item1}",
            IsRetryable: false,
            RequiresRecovery: false,
            Condition: FiscalCondition.CardDeclined);
    }

    private async Task<FiscalError> ExplainAddPaymentErrorAsync(FiscalError original, string orderNo, CancellationToken ct)
    {
        // Only code 187 is examined; any other error is returned unchanged.
        if (original.Code != "PAVO_187")
        {
            return original;
        }

        // The sale is queried by order number alone to see whether the failure was a declined
        // card.
        var result = await PostAsync<PavoSaleData>(
            "GetSaleResult",
            "Sale",
            new PavoSaleQuery(orderNo, null, null),
            ct,
            timeoutMeansPairing: false);
        if (!result.IsSuccess || result.Value.Envelope.Data is not { } data)
        {
            return original;
        }

        if (PavoSaleMapper.Classify(data) != PavoSaleMapper.SaleOutcome.NotCompleted)
        {
            return original;
        }

        // Payments already taken mean a decline message would mislead, so the original error is
        // kept.
        if (PavoSaleMapper.TakenPaymentsOf(data.AddedPayments).Count > 0)
        {
            return original;
        }

        // Status 1 or 23 adds the still-suspended hint; when no decline is found the original
        // error is returned.
        return CardDeclined(data, "AddPayment", data.StatusId is 1 or 23) ?? original;
    }

    private FiscalError? GuardActive(FiscalSaleHandle handle)
    {
        lock (_lock)
        {
            // Begin must have run; the sale id is checked only for presence, and only the
            // transaction id is compared with the handle.
            if (_activeDeviceTransactionId is null || _activeSaleId is null)
            {
                return new FiscalError(
                    FiscalErrorKind.ProtocolError,
                    "PAVO_NO_ACTIVE_SALE",
                    "Mali cihazda acik bir satis yok.",
                    "BeginFiscalSaleAsync cagrilmadan kalem/odeme/sonlandirma istendi",
                    IsRetryable: false,
                    RequiresRecovery: false);
            }

            if (!string.Equals(_activeDeviceTransactionId, handle.DeviceTransactionId, StringComparison.Ordinal))
            {
                return new FiscalError(
                    FiscalErrorKind.ProtocolError,
                    "PAVO_HANDLE_MISMATCH",
                    "Mali cihazdaki islem, gonderilen satisla eslesmiyor.",
                    "active=" + _activeDeviceTransactionId + " handle=" + handle.DeviceTransactionId,
                    IsRetryable: false,
                    RequiresRecovery: false);
            }
        }

        return null;
    }

    private void ClearActive()
    {
        // Resets every active-sale field in one lock, matching what BeginFiscalSaleAsync sets.
        lock (_lock)
        {
            _activeDeviceTransactionId = null;
            _activeSaleId = null;
            _resumeSaleNumber = null;
            _activeItems.Clear();
            _activePayments.Clear();
            _activeTotalDiscount = MoneyMinor.Zero;
            _activeOptions = null;
            _activeInvoiceCustomer = null;
        }
    }

    public async Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<FiscalReceipt>.Fail(HostRejected());
        }

        // Whitespace-only references count as absent, and at least one of order number or fiscal
        // receipt number is required.
        var orderNo = string.IsNullOrWhiteSpace(request.OriginalDeviceTransactionId) ? null : request.OriginalDeviceTransactionId;
        var invoiceNo = string.IsNullOrWhiteSpace(request.OriginalFiscalReceiptNo) ? null : request.OriginalFiscalReceiptNo;
        if (orderNo is null && invoiceNo is null)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_REFUND_NO_ORIGINAL_REF",
                "İade için orijinal satışın cihaz kaydı (sipariş no ya da mali belge no) gerekiyor; kayıtta yok.",
                "RefundRequest.OriginalDeviceTransactionId ve OriginalFiscalReceiptNo boş",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        // The returnable-sale query sends whichever references exist.
        var query = new PavoSaleQuery(orderNo, null, invoiceNo);
        var returnable = await PostAsync<PavoReturnableSaleData>(
            "GetReturnableSale",
            "Sale",
            query,
            ct,
            timeoutMeansPairing: false);
        if (!returnable.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(returnable.Error);
        }

        var sale = returnable.Value.Envelope.Data;
        // A null sale, null items or zero items all end the refund before any return is built.
        if (sale is null || sale.AddedSaleItems is null || sale.AddedSaleItems.Count == 0)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_REFUND_SALE_NOT_RETURNABLE",
                "Cihaz bu satış için iade edilebilir kalem bildirmedi.",
                $"GetReturnableSale orderNo={orderNo} invoiceNo={invoiceNo} boş döndü",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        var returnItems = BuildReturnItems(request.Items, sale.AddedSaleItems);
        if (!returnItems.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(returnItems.Error);
        }

        // BuildRefundPayments returns an empty list on the first unsupported method, so a count
        // mismatch means an unsupported method; an empty refund list passes and sends no payment
        // information.
        var refundPayments = BuildRefundPayments(request.Refunds, sale.AddedPayments);
        if (refundPayments.Count != request.Refunds.Count)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.SaleRejected,
                "PAVO_PAYMENT_METHOD_NOT_ENABLED",
                "İade ödeme türlerinden biri Pavo cihazında tanımlı değil; mali iade belgesi oluşturulamaz.",
                "refund methods=" + string.Join(",", request.Refunds.Select(r => r.Method)),
                IsRetryable: false,
                RequiresRecovery: false));
        }

        // The return references the device's own sale id, not the POS identifiers.
        var returnRequest = new PavoPartialReturnRequest(
            sale.Id,
            RefererAppName,
            AppVersion,
            returnItems.Value,
            refundPayments.Count > 0 ? refundPayments : null,
            new PavoReceiptInformation(true, _options.CustomerCopyEnabled, true, "58mm"),
            null,
            null,
            request.Refunds.Any(p => p.Method == FiscalPaymentMethod.Card) ? CardReadTimeoutSeconds : (int?)null,
            false,
            false);

        var result = await PostAsync<PavoSaleData>(
            "PartialReturn",
            "Sale",
            returnRequest,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, SaleOperationTimeoutSeconds),
            timeoutMeansPairing: false,
            unknownOutcomeRequiresRecovery: true);
        if (!result.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(result.Error);
        }

        // A refund does not touch the active-sale state.
        return BuildReceipt(result.Value.Envelope.Data, "PartialReturn");
    }

    private static FiscalResult<List<PavoReturnItem>> BuildReturnItems(
        IReadOnlyList<FiscalItem> requested,
        IReadOnlyList<PavoReturnableItem> deviceItems)
    {
        // Only device lines with a returnable quantity above zero can be matched, and each can be
        // used once, so two requested lines with the same name go to two different device lines.
        var available = deviceItems.Where(i => i.ReturnableQuantity > 0m).ToList();
        var used = new HashSet<long>();
        var returnItems = new List<PavoReturnItem>();
        // An empty item list is refused rather than treated as a full return.
        if (requested.Count == 0)
        {
            return FiscalResult<List<PavoReturnItem>>.Fail(new FiscalError(
                FiscalErrorKind.OutcomeUncertain,
                "PAVO_REFUND_ITEMS_REQUIRED",
                "İade edilen ürünler bildirilmediği için mali iade belgesi kesilemedi; kart parasını elle iade edin.",
                "RefundRequest.Items boş — Pavo PartialReturn kalem bazlıdır (RelatedSaleItemId), tam iade varsayımı yapılmaz",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        foreach (var line in requested)
        {
            var quantity = PavoSaleMapper.Quantity(line.Quantity);
            var unitPrice = PavoSaleMapper.Money(line.UnitPrice);
            // A line matches by name ignoring case, by unit price within half a cent, and by
            // returnable quantity at least the requested quantity, allowing a 0.0005 tolerance.
            var match = available.FirstOrDefault(i =>
                !used.Contains(i.Id)
                && string.Equals(i.Name, line.Name, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(i.UnitPriceAmount - unitPrice) < 0.005m
                && i.ReturnableQuantity >= quantity - 0.0005m);
            if (match is null)
            {
                return FiscalResult<List<PavoReturnItem>>.Fail(new FiscalError(
                    FiscalErrorKind.SaleRejected,
                    "PAVO_REFUND_ITEM_NOT_MATCHED",
                    "\"" + line.Name + "\" kalemi cihazdaki satışın iade edilebilir kalemleriyle eşleşmedi; iade cihaz üzerinden yapılmalı.",
                    $"ad={line.Name} birimFiyat={unitPrice} miktar={quantity} eşleşme yok/miktar yetersiz",
                    IsRetryable: false,
                    RequiresRecovery: false));
            }

            used.Add(match.Id);
            // A full-quantity return takes the device's returnable amount as it is; otherwise the
            // amount is prorated and rounded away from zero, so 1 of 3 units returnable for 30.00
            // gives 10.00.
            var amount = Math.Abs(quantity - match.ReturnableQuantity) < 0.0005m || match.ReturnableQuantity <= 0m
                ? match.ReturnableAmount
                : Math.Round(match.ReturnableAmount * (quantity / match.ReturnableQuantity), 2, MidpointRounding.AwayFromZero);
            returnItems.Add(new PavoReturnItem(
                match.Id,
                amount,
                match.Name,
                quantity,
                match.UnitPriceAmount,
                match.GrossPriceAmount,
                match.TotalPriceAmount,
                match.VATAmount,
                match.VATRate,
                match.UnitName,
                match.TaxGroupId,
                match.IsGeneric));
        }

        return FiscalResult<List<PavoReturnItem>>.Ok(returnItems);
    }

    private static List<PavoPaymentInformation> BuildRefundPayments(
        IReadOnlyList<FiscalPayment> refunds,
        IReadOnlyList<PavoAddedPayment>? originalPayments)
    {
        // Each refund is linked to the first not-yet-used taken original payment with the same
        // mediator; when there is none the link is null and the refund is still sent.
        var refundPayments = new List<PavoPaymentInformation>();
        var used = new HashSet<long>();
        foreach (var refund in refunds)
        {
            var mediator = PavoSaleMapper.MediatorFor(refund.Method);
            if (mediator is null)
            {
                return new List<PavoPaymentInformation>();
            }

            var original = PavoSaleMapper.TakenPaymentsOf(originalPayments)
                .FirstOrDefault(p => p.PaymentMediatorId == mediator.Value && !used.Contains(p.Id));
            if (original is not null)
            {
                used.Add(original.Id);
            }

            refundPayments.Add(new PavoPaymentInformation(
                mediator.Value,
                PavoSaleMapper.Money(refund.Amount),
                null,
                null,
                original?.Id));
        }

        return refundPayments;
    }

    /// <summary>
    /// Always fails with the not-enabled error and sends no request.
    /// </summary>
    public Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt>.Fail(NotEnabledYet(nameof(GetLastReceiptAsync))));

    /// <summary>
    /// Always fails with the not-enabled error and sends no request.
    /// </summary>
    public Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalTransactionSnapshot>.Fail(NotEnabledYet(nameof(GetLastTransactionAsync))));

    /// <summary>
    /// X and Z reports share one create-then-list path and differ only in the type names.
    /// </summary>
    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct)
        => CreateAndReadReportAsync("XReport", "X", ct);

    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct)
        => CreateAndReadReportAsync("ZReport", "Z", ct);

    private async Task<FiscalResult<ReportResult>> CreateAndReadReportAsync(string createType, string listType, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<ReportResult>.Fail(HostRejected());
        }

        // The freshness start is taken before the create call and moved back by the tolerance; see
        // ReportFreshnessToleranceSeconds.
        var requestedAt = DateTime.Now.AddSeconds(-ReportFreshnessToleranceSeconds);
        var created = await PostAsync<PavoErrorData>(
            "CreateReport",
            "ReportType",
            createType,
            ct,
            timeoutSecondsOverride: Math.Max(_options.TimeoutSeconds, ReportTimeoutSeconds),
            timeoutMeansPairing: false);
        if (!created.IsSuccess)
        {
            return FiscalResult<ReportResult>.Fail(created.Error);
        }

        // Lists only reports for the host's local date, in the invariant culture.
        var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var listed = await PostAsync<PavoReportsData>(
            "ListReports",
            "ReportData",
            new PavoReportQuery(today, today, listType),
            ct,
            timeoutMeansPairing: false);

        // Picks the newest report at or after the freshness start; a failed list call is treated
        // the same as no report found.
        var report = listed.IsSuccess
            ? listed.Value.Envelope.Data?.Reports?
                .Where(r => ParseReportDate(r.CreateDate) >= requestedAt)
                .OrderByDescending(r => ParseReportDate(r.CreateDate))
                .FirstOrDefault()
            : null;
        if (report is null)
        {
            return FiscalResult<ReportResult>.Fail(new FiscalError(
                FiscalErrorKind.ProtocolError,
                "PAVO_REPORT_NOT_CREATED",
                (listType == "Z" ? "Z" : "X") + " raporu cihazda oluşturulamadı ya da numarası okunamadı. Cihaz ekranından/çıktısından kontrol edin; körlemesine tekrar denemeyin.",
                $"CreateReport {createType} yanıtı başarılıydı ancak {requestedAt:HH:mm:ss} sonrasında {listType} raporu listelenmedi",
                IsRetryable: false,
                RequiresRecovery: false));
        }

        // The report number is ZReportNo, or BatchId when ZReportNo is blank; an unparsable
        // creation date falls back to the host clock.
        return FiscalResult<ReportResult>.Ok(new ReportResult(
            string.IsNullOrWhiteSpace(report.ZReportNo)
                ? report.BatchId.ToString(CultureInfo.InvariantCulture)
                : report.ZReportNo,
            DateTimeOffset.TryParse(report.CreateDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var createdAt)
                ? createdAt
                : DateTimeOffset.Now,
            PavoSaleMapper.FromDecimal(report.TotalPaymentAmount)));
    }

    private static DateTime ParseReportDate(string? value)
    {
        // An unparsable date becomes DateTime.MinValue, which never passes the freshness filter.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return DateTime.MinValue;
        }

        return parsed;
    }

    private async Task<FiscalResult<PavoCall<T>>> PostAsync<T>(
        string method,
        string? inputKey,
        object? payload,
        CancellationToken ct,
        int? timeoutSecondsOverride = null,
        bool timeoutMeansPairing = true,
        bool allowSequenceRetry = true,
        bool unknownOutcomeRequiresRecovery = false)
    {
        // Every request body holds a fresh transaction handle with the next sequence number for
        // this device key, plus the payload under inputKey when one is given.
        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["TransactionHandle"] = NewHandle(PavoTransactionSequence.Next(_deviceKey))
        };
        if (inputKey is not null)
        {
            body[inputKey] = payload!;
        }

        // Endpoints that open the device's payment screen are marked in flight for this device key
        // for the call's duration, which CancelActiveDocumentAsync checks.
        IDisposable? paymentInFlight = PavoPaymentInFlight.OpensPaymentScreen(method)
            ? PavoPaymentInFlight.Enter(_deviceKey)
            : null;
        try
        {
            var result = await SendOnceAsync<T>(method, body, ct, timeoutSecondsOverride, timeoutMeansPairing, unknownOutcomeRequiresRecovery);
            // On a sequence error the handle is rebuilt once with a bumped sequence and the same
            // body is resent; a second failure is returned as it is.
            if (!result.IsSuccess && allowSequenceRetry && result.Error.Code == "PAVO_73_SEQUENCE")
            {
                body["TransactionHandle"] = NewHandle(PavoTransactionSequence.Bump(_deviceKey));
                result = await SendOnceAsync<T>(method, body, ct, timeoutSecondsOverride, timeoutMeansPairing, unknownOutcomeRequiresRecovery);
            }

            return result;
        }
        finally
        {
            // The in-flight mark is released in finally, so exceptions and cancellation clear it
            // too.
            paymentInFlight?.Dispose();
        }
    }

    private static bool RequestCertainlyNotDelivered(HttpRequestException ex)
    {
        // True only for name resolution, connection, TLS and proxy-tunnel failures, which happen
        // while the connection is being set up; every other HttpRequestError returns false.
        return ex.HttpRequestError is HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError
            or HttpRequestError.SecureConnectionError
            or HttpRequestError.ProxyTunnelError;
    }

    private PavoTransactionHandle NewHandle(long sequence)
    {
        // Serial falls back from paired to configured to empty, and the timestamp is host local
        // time with six fractional-second digits.
        return new PavoTransactionHandle(
            _serialNumber ?? _options.SerialNumber ?? string.Empty,
            _options.Fingerprint,
            sequence,
            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture));
    }

    private static DateTimeOffset ParseDeviceTime(string? value)
    {
        // Missing or unparsable device time falls back to the host clock; a string without an
        // offset is read as local time.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return DateTimeOffset.Now;
        }

        return parsed;
    }

    private void CaptureReject(string endpoint, string code, string? responseBody, string? requestBody)
    {
        // Exceptions from the sink are swallowed, so capturing a reject cannot change the result
        // of a device call.
        try
        {
            _rejectSink.CaptureReject(new FiscalRejectSample(
                ProviderCode,
                endpoint,
                code,
                null,
                null,
                responseBody,
                requestBody,
                _serialNumber));
        }
        catch
        {
        }
    }

    private FiscalError HostRejected()
    {
        // The technical detail includes the configured host so the rejected address can be seen.
        return new FiscalError(
            FiscalErrorKind.ConfigurationError,
            "PAVO_HOST_NOT_PRIVATE",
            "Bu IP adresi yerel ağ dışında görünüyor. Pavo N86 yalnızca aynı yerel ağdaki (Wi-Fi/Ethernet) bir IP ile kullanılabilir.",
            "host=" + _options.Host + " özel LAN aralığında değil",
            IsRetryable: false,
            RequiresRecovery: false);
    }

    private static FiscalError NotEnabledYet(string operation)
    {
        // Returned by the operations that have no device request here.
        return new FiscalError(
            FiscalErrorKind.ProtocolError,
            "PAVO_PHASE_NOT_ENABLED",
            "Pavo N86 satış/iade akışı bu sürümde henüz etkin değil. Mali cihaz olarak Hugin S1 kullanın.",
            operation + " çağrıldı — sürücü F1 (taşıma katmanı) fazında; satış yolları F2+ ile gelir.",
            IsRetryable: false,
            RequiresRecovery: false);
    }

    private static string Mask(string value)
    {
        // Keeps the last four characters, so "ABC12345" becomes "••••2345"; a value of four
        // characters or fewer is masked entirely.
        if (value.Length > 4)
        {
            return new string('•', value.Length - 4) + value.Substring(value.Length - 4);
        }

        return new string('•', value.Length);
    }

    private static string Truncate(string? value)
    {
        // Null or empty becomes ""; anything over 400 characters keeps its first 400 followed by
        // an ellipsis.
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return value.Length > 400 ? value.Substring(0, 400) + "…" : value;
    }

    /// <summary>
    /// Pairs the parsed reply envelope with the certificate fingerprint seen on the connection,
    /// which PairAsync reports.
    /// </summary>
    private sealed record PavoCall<T>(PavoEnvelope<T> Envelope, string? ObservedCertificateFingerprint);
}
