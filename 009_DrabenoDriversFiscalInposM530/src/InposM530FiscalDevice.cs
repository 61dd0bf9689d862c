/*
 * Drives an Inpos M530 fiscal cash register by sending JSON requests over HTTP to a bridge service
 * at the configured base address, and turns the bridge's numeric error codes into FiscalError
 * values. A sale is held in memory. BeginFiscalSaleAsync connects and records a single active
 * handle, the Add and Apply methods add items, payments and a total discount under a shared lock,
 * and CompleteSaleAsync posts the whole sale in one request and then clears the buffer. One
 * instance can have only one sale open at a time. If the transport fails during completion, the
 * sale stays open and is marked RequiresRecovery, so RecoverInterruptedTransactionAsync or a
 * cancel can resolve it. Refunds, reports, health checks and device-info reads are each a single
 * request that does not touch the sale buffer.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.InposM530;

/// <summary>
/// Inpos M530 yazarkasa sürücüsü.
/// İletişim, loopback HTTP üstünden çalışan inposext köprüsüyle (sidecar) yapılır.
/// </summary>
public sealed class InposM530FiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Serves both as DriverKey and as the name of the HttpClient requested from the factory, so
    /// changing it also changes which named client configuration CreateClient receives.
    /// </summary>
    public const string ProviderCode = "inpos-m530";

    // inposext hata kodları.
    private const int InposNoError = 0;
    /// <summary>
    /// Values of the Error field in bridge responses, where InposNoError (0) means success;
    /// MapInposError gives each of these codes a specific FiscalError, and any code not listed
    /// falls back to an Uncertain error.
    /// </summary>
    private const int InposNotInitialized = 1;
    private const int InposConnectionError = 2;
    private const int InposNoPrinterPaper = 9;
    private const int InposGmp3Pairing = 10;

    /// <summary>
    /// Asked for a new named client on every call through CreateClient; each method disposes that
    /// client with a using declaration before it returns.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Supplies the bridge base URL, the expected serial number, the device number, the UDP listen
    /// address and port, and TimeoutSeconds; TimeoutSeconds is clamped to 1–120 before use in both
    /// CreateClient and ConnectTimeoutMs.
    /// </summary>
    private readonly InposM530ConnectionOptions _options;

    // Süreçte açık tek mali satış.
    private readonly object _lock = new();
    /// <summary>
    /// Lines buffered for the open sale; read and written only under _lock, and copied out in
    /// CompleteSaleAsync so the lock is never held across an awaited HTTP call.
    /// </summary>
    private readonly List<FiscalItem> _activeItems = [];
    private readonly List<FiscalPayment> _activePayments = [];
    /// <summary>
    /// Non-null exactly while a sale is open; GuardActive compares its DeviceTransactionId with the
    /// caller's handle, and BeginFiscalSaleAsync refuses a new sale while it is set.
    /// </summary>
    private FiscalSaleHandle? _activeHandle;
    /// <summary>
    /// Replaced rather than added to by ApplyTotalDiscountAsync; reset to zero when a sale begins
    /// and in ClearActive.
    /// </summary>
    private MoneyMinor _activeTotalDiscount = MoneyMinor.Zero;

    // Kartlı satışta cihaz onayı için beklenecek süre (ms).
    private const int CardSaleTimeoutMs = 120_000;

    /// <summary>
    /// Stores its dependencies only; no connection is attempted until a method calls the bridge.
    /// </summary>
    public InposM530FiscalDevice(IHttpClientFactory httpClientFactory, InposM530ConnectionOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public string DriverKey => ProviderCode;

    /// <summary>
    /// Delegates classification of a previously stored error code to InposCodeMap without
    /// contacting the device.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => InposCodeMap.Classify(code);

    /// <summary>
    /// A constant flag set; it is not derived from the connected device or from the options.
    /// </summary>
    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.FiscalReceipt
        | FiscalDeviceCapabilities.Refund
        | FiscalDeviceCapabilities.CashPayment
        | FiscalDeviceCapabilities.CardPayment
        | FiscalDeviceCapabilities.ItemLevelDiscount
        | FiscalDeviceCapabilities.TotalLevelDiscount
        | FiscalDeviceCapabilities.MultipleVat
        | FiscalDeviceCapabilities.XReport
        | FiscalDeviceCapabilities.ZReport
        | FiscalDeviceCapabilities.RecoveryAfterCrash;

    /// <summary>
    /// Runs three steps in order: /connect, then /device-info, then an optional serial-number
    /// check. Any step that fails returns at once with its mapped error.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            // A null result here means /connect returned a non-success HTTP status (see
            // ConnectAsync), which is reported as an empty response.
            var connect = await ConnectAsync(client, ct);
            if (connect is null)
                return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable("/connect boş yanıt"));
            if (connect.Error != InposNoError)
                return FiscalResult<DeviceInfo>.Fail(MapInposError(connect.Error, connect.ErrorName, connect.Detail));

            // Sends the fixed 3000 ms device timeout as a query parameter; the HTTP client timeout
            // from CreateClient is at least 6 s, so the bridge answers before the client gives up.
            using var infoResponse = await client.GetAsync($"/device-info?timeoutMs={DeviceTimeoutMs}", ct);
            if (!infoResponse.IsSuccessStatusCode)
                return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable($"/device-info HTTP {(int)infoResponse.StatusCode}"));

            var info = await infoResponse.Content.ReadFromJsonAsync<SidecarDeviceInfoResult>(ct);
            if (info is null)
                return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable("/device-info boş yanıt"));
            if (info.Error != InposNoError)
                return FiscalResult<DeviceInfo>.Fail(MapInposError(info.Error, info.ErrorName));

            // The check runs only when a serial is configured, and the comparison ignores case.
            // Both values are masked in the detail text, so a configured "AB1234CD" appears as
            // "AB••••CD".
            if (!string.IsNullOrWhiteSpace(_options.SerialNumber)
                && !string.Equals(info.SerialNo, _options.SerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                return FiscalResult<DeviceInfo>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceBusyOrMismatch,
                    "INPOS_SERIAL_MISMATCH",
                    "Bağlanan yazarkasanın sicil numarası, ayarlarda kayıtlı numarayla uyuşmuyor.",
                    $"beklenen={Mask(_options.SerialNumber)} cihaz={Mask(info.SerialNo)}"));
            }

            // IsFiscalized is inferred only from a non-blank serial. A device clock value of zero
            // or less falls back to the local UTC time.
            return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
                Model: "Inpos M530",
                SerialNumber: info.SerialNo,
                FirmwareVersion: $"inposext {info.InposextVersion}",
                IsFiscalized: !string.IsNullOrWhiteSpace(info.SerialNo),
                DeviceTimeUtc: info.EcrDateTimeUnix > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(info.EcrDateTimeUnix)
                    : DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation of ct and HTTP timeouts, becomes a retryable
            // sidecar-down error that carries only the exception type name.
            return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable(ex.GetType().Name));
        }
    }

    /// <summary>
    /// Calls /health, then /connect, then /state. Only the first two can fail the check, so a
    /// reachable, connectable device reports healthy even when its mode cannot be read.
    /// </summary>
    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            using var response = await client.GetAsync("/health", ct);
            if (!response.IsSuccessStatusCode)
                return FiscalResult<HealthStatus>.Fail(SidecarUnavailable($"/health HTTP {(int)response.StatusCode}"));

            var connect = await ConnectAsync(client, ct);
            if (connect is null)
                return FiscalResult<HealthStatus>.Fail(SidecarUnavailable("/connect boş yanıt"));
            if (connect.Error != InposNoError)
                return FiscalResult<HealthStatus>.Fail(MapInposError(connect.Error, connect.ErrorName, connect.Detail));

            // /state ile yalnız ECR'nin bulunduğu mod okunuyor.
            var state = "Connected";
            // A /state call that fails or returns an error leaves the state as "Connected", and
            // IsHealthy is still true.
            using var stateResponse = await client.GetAsync($"/state?timeoutMs={DeviceTimeoutMs}", ct);
            if (stateResponse.IsSuccessStatusCode)
            {
                var stateResult = await stateResponse.Content.ReadFromJsonAsync<SidecarStateResult>(ct);
                if (stateResult is not null && stateResult.Error == InposNoError)
                    state = stateResult.EcrStateName;
            }

            return FiscalResult<HealthStatus>.Ok(new HealthStatus(
                IsHealthy: true,
                State: state,
                Detail: connect.AlreadyConnected ? "Zaten bağlı." : "Bağlantı kuruldu.",
                CheckedAtUtc: DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            return FiscalResult<HealthStatus>.Fail(SidecarUnavailable(ex.GetType().Name));
        }
    }

    /// <summary>
    /// Performs the same device-info read and mapping as InitializeAsync, but without /connect or
    /// the serial-number check, so a device that is not connected shows up as whatever error code
    /// /device-info returns.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            using var infoResponse = await client.GetAsync($"/device-info?timeoutMs={DeviceTimeoutMs}", ct);
            if (!infoResponse.IsSuccessStatusCode)
                return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable($"/device-info HTTP {(int)infoResponse.StatusCode}"));

            var info = await infoResponse.Content.ReadFromJsonAsync<SidecarDeviceInfoResult>(ct);
            if (info is null)
                return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable("/device-info boş yanıt"));
            if (info.Error != InposNoError)
                return FiscalResult<DeviceInfo>.Fail(MapInposError(info.Error, info.ErrorName));

            return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
                Model: "Inpos M530",
                SerialNumber: info.SerialNo,
                FirmwareVersion: $"inposext {info.InposextVersion}",
                IsFiscalized: !string.IsNullOrWhiteSpace(info.SerialNo),
                DeviceTimeUtc: info.EcrDateTimeUnix > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(info.EcrDateTimeUnix)
                    : DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            return FiscalResult<DeviceInfo>.Fail(SidecarUnavailable(ex.GetType().Name));
        }
    }

    /// <summary>
    /// Makes no HTTP call and always succeeds; the observed serial is the configured one, not one
    /// read from the device.
    /// </summary>
    public Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        // Eşleme cihaz tarafında harici olarak yapılır; bridge'den eşleme yok.
        return Task.FromResult(FiscalResult<PairingInfo>.Ok(new PairingInfo(
            PairingToken: "inpos-external-gmp3",
            PairedAtUtc: DateTimeOffset.UtcNow,
            ObservedSerialNumber: _options.SerialNumber)));
    }

    /// <summary>
    /// Also a local no-op that always succeeds, because pairing is never set up through the bridge.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));

    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        // The first check rejects a second sale while one is open. The lock is released before the
        // awaited connect because a lock statement cannot contain an await.
        lock (_lock)
        {
            if (_activeHandle is not null)
            {
                return FiscalResult<FiscalSaleHandle>.Fail(new FiscalError(
                    FiscalErrorKind.CommunicationError,
                    "INPOS_BUSY",
                    "Mali cihazda yarım kalmış bir işlem var.",
                    $"active={_activeHandle.DeviceTransactionId}",
                    IsRetryable: true,
                    RequiresRecovery: true));
            }
        }

        try
        {
            using var client = CreateClient();
            var connect = await ConnectAsync(client, ct);
            if (connect is null)
                return FiscalResult<FiscalSaleHandle>.Fail(SidecarUnavailable("/connect boş yanıt"));
            if (connect.Error != InposNoError)
                return FiscalResult<FiscalSaleHandle>.Fail(MapInposError(connect.Error, connect.ErrorName, connect.Detail));
        }
        catch (Exception ex)
        {
            return FiscalResult<FiscalSaleHandle>.Fail(SidecarUnavailable(ex.GetType().Name));
        }

        // The handle is stored only after a successful connect, and all buffers are reset so that
        // nothing from an earlier sale carries into this one.
        var handle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, DateTimeOffset.UtcNow);
        lock (_lock)
        {
            _activeHandle = handle;
            _activeItems.Clear();
            _activePayments.Clear();
            _activeTotalDiscount = MoneyMinor.Zero;
        }

        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        // Items are only buffered here; nothing reaches the device until CompleteSaleAsync, and
        // the item's own LineNo is kept as given.
        if (GuardActive(handle) is { } error)
            return Task.FromResult(FiscalResult<Unit>.Fail(error));

        lock (_lock) _activeItems.Add(item);
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
    {
        if (GuardActive(handle) is { } error)
            return Task.FromResult(FiscalResult<Unit>.Fail(error));

        lock (_lock)
        {
            // A department sale becomes an ordinary item. Its line number is the next position in
            // the buffer, so with two lines already present it gets 3. Its name is built from the
            // department number, it has a fixed scaled quantity of 1000, and the department amount
            // becomes the unit price.
            _activeItems.Add(new FiscalItem(
                LineNo: _activeItems.Count + 1,
                Name: $"KISIM-{item.DepartmentNo}",
                Quantity: new QuantityScaled(1000),
                Unit: "ADET",
                UnitPrice: item.Amount,
                VatRate: item.VatRate,
                DepartmentNo: item.DepartmentNo));
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct) =>
        Task.FromResult(GuardActive(handle) is { } error
            ? FiscalResult<Unit>.Fail(error)
            // Satır indirimi cihaza gönderilmiyor; bu metod no-op kalır.
            : FiscalResult<Unit>.Ok(Unit.Value));

    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
    {
        if (GuardActive(handle) is { } error)
            return Task.FromResult(FiscalResult<Unit>.Fail(error));

        // A later call overwrites an earlier one: applying 500 and then 300 leaves a total
        // discount of 300.
        lock (_lock) _activeTotalDiscount = amount;
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        if (GuardActive(handle) is { } error)
            return Task.FromResult(FiscalResult<Unit>.Fail(error));

        // Cihaz dışında çekilen kart için GMP3 eşlemesinde banka turu açmayan bir
        // tender yok; bu yüzden böyle bir ödeme mali fişe yazılmaz.
        if (payment.Method == FiscalPaymentMethod.Card && !payment.CollectOnDevice)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.PaymentRejected,
                "INPOS_EXTERNAL_CARD_NOT_SUPPORTED",
                "Cihaz dışında çekilen kart bu Inpos cihazında mali fişe yazılamıyor "
                + "(cihaz kartı yeniden çekerdi). Ödemeyi cihazdan alın ya da "
                + "yetkilinizle görüşün.",
                "CollectOnDevice=false — GMP3 eşlemesinde banka turu açmayan "
                + "kart tender'ı yok")));
        }

        // Payments are kept in call order, and CompleteSaleAsync sends them in that order through
        // ToSalePayment.
        lock (_lock) _activePayments.Add(payment);
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // The handle is validated before anything is read, so a stale or unknown handle gets
        // INPOS_NO_ACTIVE_SALE instead of sending an empty sale.
        if (GuardActive(handle) is { } preError)
            return FiscalResult<FiscalReceipt>.Fail(preError);

        List<FiscalItem> items;
        List<FiscalPayment> payments;
        MoneyMinor totalDiscount;
        lock (_lock)
        {
            // Copies taken under the lock let the rest of the method, including the HTTP call, run
            // without holding _lock.
            items = [.. _activeItems];
            payments = [.. _activePayments];
            totalDiscount = _activeTotalDiscount;
        }

        // GrandTotal = satış kalemlerinin toplamı − genel indirim.
        var subTotal = items.Aggregate(MoneyMinor.Zero, (acc, i) => acc + MoneyMath.MultiplyByQuantity(i.UnitPrice, i.Quantity));
        // The total is computed locally and not taken from the device response. For example, lines
        // that multiply out to 1500 and 300 with a discount of 200 give a grandTotal of 1600.
        var grandTotal = subTotal - totalDiscount;

        // Per-line discount fields are always sent as zero; only the total discount is forwarded.
        // An item without a department is sent with section 0. saleTimeoutMs carries the 120000 ms
        // card wait, and stepTimeoutMs carries the fixed 3000 ms device timeout.
        var sidecarRequest = new
        {
            items = items.Select(i => new
            {
                name = i.Name,
                vatBasisPoints = i.VatRate.BasisPoints,
                section = i.DepartmentNo ?? 0,
                unitPriceMinor = i.UnitPrice.Minor,
                quantityScaled = i.Quantity.Scaled,
                unit = MapUnit(i.Unit),
                discountRate = 0,
                discountAmountMinor = 0L
            }).ToList(),
            totalDiscountMinor = totalDiscount.Minor,
            payments = payments.Select(ToSalePayment).ToList(),
            saleTimeoutMs = CardSaleTimeoutMs,
            stepTimeoutMs = DeviceTimeoutMs
        };

        SidecarSaleResult? result;
        try
        {
            // The 130 s HTTP timeout stays above the 120 s card-sale wait sent in the body, so the
            // client does not give up while the device is still waiting for card approval.
            using var client = CreateClient(timeoutSeconds: 130);
            using var response = await client.PostAsJsonAsync("/sale/execute", sidecarRequest, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status leaves the sale buffered and marked RequiresRecovery,
                // because the device may already have printed.
                return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable($"/sale/execute HTTP {(int)response.StatusCode}") with
                {
                    RequiresRecovery = true
                });
            }
            result = await response.Content.ReadFromJsonAsync<SidecarSaleResult>(ct);
        }
        catch (Exception ex)
        {
            // Sidecar ile iletişim kesildi — satışın cihazda tamamlanıp tamamlanmadığı bilinmiyor;
            // RequiresRecovery ile kurtarma akışına bırakılıyor.
            return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable(ex.GetType().Name) with
            {
                RequiresRecovery = true
            });
        }

        // A missing body is handled like a transport failure: the buffer is kept and recovery is
        // required.
        if (result is null)
            return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable("/sale/execute boş yanıt") with
            {
                RequiresRecovery = true
            });
        if (result.Error != InposNoError)
        {
            // Device-reported errors clear the buffer unless MapSaleError marks them as needing
            // recovery, as it does for -1. In that case the handle stays, and later
            // BeginFiscalSaleAsync calls get INPOS_BUSY until a cancel clears it.
            var mapped = MapSaleError(result);
            if (!mapped.RequiresRecovery)
            {
                lock (_lock) ClearActive();
            }
            return FiscalResult<FiscalReceipt>.Fail(mapped);
        }

        // The device's VAT totals are preferred, with net taken as gross minus VAT: gross 11800
        // and VAT 1800 give net 10000. If the response has a null or empty VAT list, buckets are
        // computed locally from the items.
        var vatBuckets = result.Vat is not { Count: > 0 }
            ? BuildVatBuckets(items)
            : result.Vat.Select(v => new VatBucket(
                new VatRateBp(v.RateBasisPoints),
                new MoneyMinor(v.GrossMinor - v.VatMinor),
                new MoneyMinor(v.VatMinor),
                new MoneyMinor(v.GrossMinor))).ToList();

        // The receipt and Z numbers come from the device, and FiscalReference joins them, so Z 42
        // with receipt 17 gives "42-17". A non-positive device time falls back to the local UTC
        // time.
        var receipt = new FiscalReceipt(
            FiscalReceiptNo: result.ReceiptNo.ToString(),
            FiscalReference: $"{result.ZNo}-{result.ReceiptNo}",
            Total: grandTotal,
            VatBreakdown: vatBuckets,
            IssuedAtUtc: result.EcrDateTimeUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(result.EcrDateTimeUnix)
                : DateTimeOffset.UtcNow,
            ZReportNo: result.ZNo.ToString());

        // The buffer is cleared only here on success, so a sale whose outcome is unknown is never
        // dropped silently.
        lock (_lock) ClearActive();
        return FiscalResult<FiscalReceipt>.Ok(receipt);
    }

    /// <summary>
    /// Always reports success, because the device cancel is best effort. The buffer is cleared only
    /// when the handle matches the open one, so a stale handle cannot wipe out a newer sale.
    /// </summary>
    public async Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        await CancelOnDeviceAsync(ct);
        lock (_lock)
        {
            if (_activeHandle?.DeviceTransactionId == handle.DeviceTransactionId)
                ClearActive();
        }
        return FiscalResult<Unit>.Ok(Unit.Value);
    }

    /// <summary>
    /// Clears the buffer whatever handle is open, after the device cancel attempt, and returns no
    /// cancel info.
    /// </summary>
    public async Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        await CancelOnDeviceAsync(ct);
        lock (_lock) ClearActive();
        return FiscalResult<FiscalCancelInfo?>.Ok(null);
    }

    /// <summary>
    /// The kind string becomes part of the bridge path (/report/x) and also selects the 5000 ms
    /// report timeout in RunReportAsync.
    /// </summary>
    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct) =>
        RunReportAsync("x", ct);

    /// <summary>
    /// The "z" kind selects the longer 15000 ms report timeout in RunReportAsync.
    /// </summary>
    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct) =>
        RunReportAsync("z", ct);

    public async Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
    {
        // An empty item list is rejected before any HTTP call is made.
        if (request.Items.Count == 0)
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.InvalidRequest,
                "INPOS_REFUND_NO_ITEMS",
                "İade edilecek kalem yok.",
                "RefundSaleAsync: request.Items boş"));

        // Only the first refund entry decides the payment type sent to the device; with no refund
        // entries, cash is used.
        var refundPaymentType = request.Refunds.Count > 0 ? request.Refunds[0].Method : FiscalPaymentMethod.Cash;

        // Kartlı bir iade varsa iade cihaz üzerinden yürütülür.
        var anyCardRefund = request.Refunds.Any(r => r.Method == FiscalPaymentMethod.Card)
            || (request.CardRefunds is { Count: > 0 });

        // A refund is one self-contained request that neither reads nor changes the active-sale
        // buffer, so it does not depend on BeginFiscalSaleAsync. The card flag is set whenever any
        // refund entry or any CardRefunds entry is a card refund.
        var sidecarRequest = new
        {
            items = request.Items.Select(i => new
            {
                name = i.Name,
                vatBasisPoints = i.VatRate.BasisPoints,
                section = i.DepartmentNo ?? 0,
                unitPriceMinor = i.UnitPrice.Minor,
                quantityScaled = i.Quantity.Scaled,
                unit = MapUnit(i.Unit),
                discountRate = 0,
                discountAmountMinor = 0L
            }).ToList(),
            paymentType = MapPaymentType(refundPaymentType),
            openEftposForCard = anyCardRefund,
            saleTimeoutMs = CardSaleTimeoutMs,
            stepTimeoutMs = DeviceTimeoutMs
        };

        SidecarSaleResult? result;
        try
        {
            // Uses the same 130 s client as a sale because a card refund can also wait up to 120 s
            // on the device.
            using var client = CreateClient(timeoutSeconds: 130);
            using var response = await client.PostAsJsonAsync("/sale/refund", sidecarRequest, ct);
            if (!response.IsSuccessStatusCode)
            {
                // As in CompleteSaleAsync, a transport failure or an empty body is marked
                // RequiresRecovery because the refund may already have printed.
                return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable($"/sale/refund HTTP {(int)response.StatusCode}") with
                {
                    RequiresRecovery = true
                });
            }
            result = await response.Content.ReadFromJsonAsync<SidecarSaleResult>(ct);
        }
        catch (Exception ex)
        {
            return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable(ex.GetType().Name) with
            {
                RequiresRecovery = true
            });
        }

        if (result is null)
            return FiscalResult<FiscalReceipt>.Fail(SidecarUnavailable("/sale/refund boş yanıt") with
            {
                RequiresRecovery = true
            });
        // Device errors go through MapSaleError, but there is no buffered state to clear here.
        if (result.Error != InposNoError)
            return FiscalResult<FiscalReceipt>.Fail(MapSaleError(result));

        // When refund entries exist, their sum is the receipt total regardless of item prices, so
        // refunds of 700 and 300 give 1000. Without refund entries, the item lines are summed
        // instead.
        var grandTotal = request.Refunds.Count > 0
            ? request.Refunds.Aggregate(MoneyMinor.Zero, (acc, p) => acc + p.Amount)
            : request.Items.Aggregate(MoneyMinor.Zero, (acc, i) => acc + MoneyMath.MultiplyByQuantity(i.UnitPrice, i.Quantity));

        // VAT buckets follow the same rule as for sales: the device's list when it is present,
        // otherwise local buckets built from the refund items.
        var vatBuckets = result.Vat is not { Count: > 0 }
            ? BuildVatBuckets(request.Items)
            : result.Vat.Select(v => new VatBucket(
                new VatRateBp(v.RateBasisPoints),
                new MoneyMinor(v.GrossMinor - v.VatMinor),
                new MoneyMinor(v.VatMinor),
                new MoneyMinor(v.GrossMinor))).ToList();

        var receipt = new FiscalReceipt(
            FiscalReceiptNo: result.ReceiptNo.ToString(),
            FiscalReference: $"{result.ZNo}-{result.ReceiptNo}",
            Total: grandTotal,
            VatBreakdown: vatBuckets,
            IssuedAtUtc: result.EcrDateTimeUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(result.EcrDateTimeUnix)
                : DateTimeOffset.UtcNow,
            ZReportNo: result.ZNo.ToString());

        return FiscalResult<FiscalReceipt>.Ok(receipt);
    }

    public Task<FiscalResult<FiscalReceipt?>> GetLastReceiptAsync(CancellationToken ct) =>
        Reject<FiscalReceipt?>(nameof(GetLastReceiptAsync));

    public Task<FiscalResult<FiscalTransactionSnapshot?>> GetLastTransactionAsync(CancellationToken ct) =>
        Reject<FiscalTransactionSnapshot?>(nameof(GetLastTransactionAsync));

    /// <summary>
    /// Reads only the ECR state from /state; the transaction and document ids are not sent, and the
    /// buffered sale is not cleared here.
    /// </summary>
    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string? deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            using var response = await client.GetAsync($"/state?timeoutMs={DeviceTimeoutMs}", ct);
            // A non-success status is reported as sidecar-down but still marked RequiresRecovery,
            // because the sale's fate is unknown.
            if (!response.IsSuccessStatusCode)
                return FiscalResult<RecoveryOutcome>.Fail(SidecarUnavailable($"/state HTTP {(int)response.StatusCode}") with
                {
                    RequiresRecovery = true
                });

            var state = await response.Content.ReadFromJsonAsync<SidecarStateResult>(ct);
            // A missing body or a non-zero Error is treated as an uncertain outcome rather than a
            // connection failure, and recovery is still required.
            if (state is null || state.Error != InposNoError)
            {
                return FiscalResult<RecoveryOutcome>.Fail(new FiscalError(
                    FiscalErrorKind.Uncertain,
                    "INPOS_RECOVER_UNCERTAIN",
                    "Yarım kalan mali işlemin durumu belirlenemedi. Satışı tekrar etmeyin.",
                    $"/state error={state?.ErrorName}",
                    RequiresRecovery: true));
            }

            // Ecr durumu "Sale"/"SaleWithInvoice" iken satış cihazda hâlâ açık.
            // Aksi hâlde fiş kesilmiş olabilir; bunu FiscalReceipt olarak geri okuyamıyoruz.
            if (state.EcrStateName is "Sale" or "SaleWithInvoice")
            {
                // A device still in the Sale or SaleWithInvoice state is taken to have printed
                // nothing, so the outcome is NotStarted with no receipt.
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                    FiscalSaleState.NotStarted,
                    null,
                    "Cihaz hâlâ satış ekranında; satış mali olarak tamamlanmadı."));
            }

            // Any other state, including an idle one, is reported as uncertain, because a receipt
            // cannot be read back from the device.
            return FiscalResult<RecoveryOutcome>.Fail(new FiscalError(
                FiscalErrorKind.Uncertain,
                "INPOS_RECOVER_UNCERTAIN",
                "Cihazda fiş kesilmiş olabilir. Satışı TEKRAR ETMEYİN; mali fiş kaydı için yetkiliye başvurun.",
                $"/state ecrState={state.EcrStateName}",
                RequiresRecovery: true));
        }
        catch (Exception ex)
        {
            return FiscalResult<RecoveryOutcome>.Fail(SidecarUnavailable(ex.GetType().Name) with
            {
                RequiresRecovery = true
            });
        }
    }

    // --- sidecar HTTP istemcisi ---

    /// <summary>
    /// Cihaz isteklerinde sidecar'a iletilen varsayılan süre (ms).
    /// </summary>
    private int DeviceTimeoutMs => 3_000;

    /// <summary>
    /// Varsayılan HTTP süresi = ayarlardaki cihaz süresi + serbest marj.
    /// Erken pes etmek eşzamanlı bir satışı kesmek olacağı için marj bilerek geniş tutuluyor.
    /// </summary>
    private HttpClient CreateClient() =>
        CreateClient(Math.Clamp(_options.TimeoutSeconds, 1, 120) + 5);

    /// <summary>
    /// Each call gets a new named client from the factory and sets BaseAddress and Timeout on it,
    /// with the timeout clamped to 1–180 s. The sale client keeps its 130 s, and TimeoutSeconds 30
    /// gives 35 s through the parameterless overload.
    /// </summary>
    private HttpClient CreateClient(int timeoutSeconds)
    {
        var client = _httpClientFactory.CreateClient(ProviderCode);
        client.BaseAddress = new Uri(_options.SidecarBaseUrl);
        client.Timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 180));
        return client;
    }

    /// <summary>
    /// Returns null when the handle matches the open sale. Otherwise it returns an
    /// INPOS_NO_ACTIVE_SALE error marked RequiresRecovery, whose detail shows the expected id and
    /// the open id, or "null" when no sale is open.
    /// </summary>
    private FiscalError? GuardActive(FiscalSaleHandle handle)
    {
        lock (_lock)
        {
            if (_activeHandle is null || _activeHandle.DeviceTransactionId != handle.DeviceTransactionId)
            {
                return new FiscalError(
                    FiscalErrorKind.InvalidRequest,
                    "INPOS_NO_ACTIVE_SALE",
                    "Mali cihazda açık bir satış yok.",
                    $"expected={handle.DeviceTransactionId} active={_activeHandle?.DeviceTransactionId ?? "null"}",
                    RequiresRecovery: true);
            }
        }
        return null;
    }

    /// <summary>
    /// Does not take the lock itself; every caller calls it while holding _lock.
    /// </summary>
    private void ClearActive()
    {
        _activeHandle = null;
        _activeItems.Clear();
        _activePayments.Clear();
        _activeTotalDiscount = MoneyMinor.Zero;
    }

    /// <summary>
    /// Posts the cancel with the 3000 ms device timeout. The response status and body are not read
    /// and every exception is swallowed, so the caller cannot tell whether the device cancelled.
    /// </summary>
    private async Task CancelOnDeviceAsync(CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            using var response = await client.PostAsync($"/sale/cancel?timeoutMs={DeviceTimeoutMs}", null, ct);
            _ = response;
        }
        catch
        {
            // İptal yalnızca denenir; hata yok sayılır.
        }
    }

    private async Task<FiscalResult<ReportResult>> RunReportAsync(string kind, CancellationToken ct)
    {
        try
        {
            // A Z report gets 15000 ms and an X report 5000 ms, so the HTTP timeout becomes 25 s
            // and 15 s respectively.
            var reportTimeoutMs = kind == "z" ? 15_000 : 5_000;
            // Köprü-HTTP süresi cihaz süresinin üzerinde tutulur; aksi hâlde cihaz işlemi
            // bitirse bile sonuç başarısız okunur.
            using var client = CreateClient(reportTimeoutMs / 1000 + 10);
            using var response = await client.PostAsync($"/report/{kind}?timeoutMs={reportTimeoutMs}", null, ct);
            if (!response.IsSuccessStatusCode)
                return FiscalResult<ReportResult>.Fail(SidecarUnavailable($"/report/{kind} HTTP {(int)response.StatusCode}"));

            var result = await response.Content.ReadFromJsonAsync<SidecarReportResult>(ct);
            if (result is null)
                return FiscalResult<ReportResult>.Fail(SidecarUnavailable($"/report/{kind} boş yanıt"));
            if (result.Error != InposNoError)
                return FiscalResult<ReportResult>.Fail(MapInposError(result.Error, result.ErrorName));

            // The report number and time come from the device. Total is always zero because no
            // report amount is read, and a non-positive device time falls back to local UTC.
            return FiscalResult<ReportResult>.Ok(new ReportResult(
                ReportNo: result.ReportNo.ToString(),
                PrintedAtUtc: result.EcrDateTimeUnix > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(result.EcrDateTimeUnix)
                    : DateTimeOffset.UtcNow,
                Total: MoneyMinor.Zero));
        }
        catch (Exception ex)
        {
            return FiscalResult<ReportResult>.Fail(SidecarUnavailable(ex.GetType().Name));
        }
    }

    // --- yardımcı eşlemeler ---

    private static IReadOnlyList<VatBucket> BuildVatBuckets(IReadOnlyList<FiscalItem> items) =>
        items.GroupBy(i => i.VatRate.BasisPoints).Select(g =>
        {
            // Items are grouped by VAT basis points, and each group's gross is summed. VAT is
            // extracted from that gross and net is the remainder, so in each local bucket net plus
            // VAT equals gross.
            var gross = g.Aggregate(MoneyMinor.Zero, (acc, i) => acc + MoneyMath.MultiplyByQuantity(i.UnitPrice, i.Quantity));
            var rate = new VatRateBp(g.Key);
            var vat = MoneyMath.ExtractVatFromGross(gross, rate);
            return new VatBucket(rate, new MoneyMinor(gross.Minor - vat.Minor), vat, gross);
        }).ToList();

    /// <summary>
    /// The Reference is sent as ticketNo only when it parses as a uint: "000123" becomes 123, while
    /// "12A", "-5" or a blank value become 0. primaryTicketNo is always sent as 0.
    /// </summary>
    private static object ToSalePayment(FiscalPayment payment)
    {
        // Reference sayısal ise fiş numarası olarak iletilir.
        var ticketNo = 0u;
        if (!string.IsNullOrWhiteSpace(payment.Reference) && uint.TryParse(payment.Reference, out var parsed))
            ticketNo = parsed;
        return new
        {
            type = MapPaymentType(payment.Method),
            amountMinor = payment.Amount.Minor,
            ticketNo,
            primaryTicketNo = 0u
        };
    }

    /// <summary>
    /// FiscalPaymentMethod → inposext PaymentType kodu.
    /// </summary>
    private static int MapPaymentType(FiscalPaymentMethod method) => method switch
    {
        FiscalPaymentMethod.Cash => 1,
        FiscalPaymentMethod.Card => 0,
        FiscalPaymentMethod.Free => 2,
        FiscalPaymentMethod.Loyalty => 5,
        FiscalPaymentMethod.Coupon => 4,
        FiscalPaymentMethod.CustomerCredit => 4,
        _ => 1
    };

    /// <summary>Birim adı → GMP3 birim kodu (0 = varsayılan).</summary>
    private static int MapUnit(string? unit) => unit?.Trim().ToUpperInvariant() switch
    {
        "KG" or "KILOGRAM" => 2,
        "GR" or "GRAM" => 1,
        "TON" => 3,
        "ML" or "MILILITRE" => 4,
        "LT" or "LITRE" => 5,
        "METRE" or "M" => 6,
        "KM" or "KILOMETRE" => 7,
        "PORSIYON" => 8,
        _ => 0
    };

    /// <summary>
    /// Checks the two bridge-specific codes before falling back to MapInposError. -1 becomes a
    /// non-retryable Timeout that needs recovery. For 901, Detail carries the basis points and the
    /// message divides them by 100 with integer division, so 2000 shows as %20 and 150 as %1.
    /// </summary>
    private static FiscalError MapSaleError(SidecarSaleResult r)
    {
        // Fiş numarası alınamadıysa sidecar bunu -1 olarak işaretliyor; satışın cihazda
        // tamamlanıp tamamlanmadığı kesin değil → kurtarma gerekir, otomatik tekrar yok.
        return r.Error == SidecarUncertain
            ? new FiscalError(
                FiscalErrorKind.Timeout,
                "INPOS_SALE_UNCERTAIN",
                "Mali cihazdan fiş numarası alınamadı. İşlemin durumu kontrol ediliyor.",
                $"/sale/execute stage={r.Stage} — fiş no yok, sonuç belirsiz",
                IsRetryable: false,
                RequiresRecovery: true)
            : r.Error == SidecarVatDepartmentMissing
                ? new FiscalError(
                    FiscalErrorKind.PaymentRejected,
                    "INPOS_NO_SECTION_FOR_VAT",
                    $"Cihazda %{r.Detail / 100} KDV oranına karşılık gelen bir kısım (departman) tanımlı değil. "
                    + "Yazarkasa kısım ayarlarını kontrol edin.",
                    $"/sale/execute stage={r.Stage} vatBp={r.Detail}")
                : MapInposError(r.Error, r.ErrorName, r.Detail);
    }

    /// <summary>
    /// Sends the serial, application number and UDP listen settings together with ConnectTimeoutMs.
    /// With TimeoutSeconds 30 that is 28000 ms under a 35 s HTTP timeout, and with 1 or 2 the
    /// Math.Max floor gives 1000 ms.
    /// </summary>
    private async Task<SidecarConnectResult?> ConnectAsync(HttpClient client, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync("/connect", new
        {
            ecrSerialNo = _options.SerialNumber,
            applicationNo = _options.DeviceNumber,
            listenIp = _options.UdpLocalAddress,
            port = _options.UdpListenPort,
            timeoutMs = ConnectTimeoutMs
        }, ct);

        // A non-success status yields null, which every caller reports as an empty /connect
        // response.
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content.ReadFromJsonAsync<SidecarConnectResult>(ct);
    }

    // /connect için cihaz süresi, HTTP istemci süresinin altında tutuluyor.
    private int ConnectTimeoutMs => Math.Max(1000, (Math.Clamp(_options.TimeoutSeconds, 1, 120) - 2) * 1000);

    /// <summary>
    /// The connection, not-initialized and no-paper codes are marked retryable. Any unlisted code
    /// becomes an Uncertain error whose code string embeds the number, so 7 gives "INPOS_ERR_7" and
    /// the detail keeps the bridge's error name.
    /// </summary>
    private static FiscalError MapInposError(int code, string name, int detail = 0) => code switch
    {
        InposConnectionError => new FiscalError(FiscalErrorKind.DeviceNotConnected, "INPOS_NOT_CONNECTED", "Yazarkasa bağlı değil. Cihazın açık, aynı ağda ve eşlemenin (inposgmp3) yapılmış olduğundan emin olun.", $"inposext ConnectionError detay={detail}", IsRetryable: true),
        InposNotInitialized => new FiscalError(FiscalErrorKind.DeviceNotConnected, "INPOS_NOT_INITIALIZED", "Yazarkasa bağlantısı henüz kurulmadı.", $"inposext NotInitializedError", IsRetryable: true),
        InposNoPrinterPaper => new FiscalError(FiscalErrorKind.PaperOrConsumablesExhausted, "INPOS_NO_PAPER", "Yazarkasada kağıt bitti.", $"inposext NoPrinterPaperError", IsRetryable: true),
        InposGmp3Pairing => new FiscalError(FiscalErrorKind.InvalidRequest, "INPOS_GMP3_PAIRING", "Eşleme/sürüm uyuşmazlığı (GMP3). inposgmp3 eşlemesini veya DLL sürümünü kontrol edin.", $"inposext Gmp3PairingError detay={detail}"),
        _ => new FiscalError(FiscalErrorKind.Uncertain, $"INPOS_ERR_{code}", "Yazarkasa beklenmeyen bir hata döndürdü.", $"inposext {name} ({code}) detay={detail}")
    };

    private static Task<FiscalResult<T>> Reject<T>(string operation) =>
        Task.FromResult(FiscalResult<T>.Fail(new FiscalError(
            FiscalErrorKind.Uncertain,
            "INPOS_PHASE_PENDING",
            "Inpos M530 mali işlemleri henüz devrede değil. Bu sürücü şu an bağlantı ve kimlik doğrulaması yapabilir; satış/iade Faz 2'de eklenecek.",
            operation + " çağrıldı ancak sidecar mali akışı henüz uygulanmadı (bkz. docs/INPOS_M530_INTEGRATION_PLAN.md §8). Sahte başarı/fiş üretilmedi.")));

    /// <summary>
    /// Every transport-level failure comes through here as a retryable DeviceNotConnected error.
    /// The sale, refund and recovery paths add RequiresRecovery with a with-expression, and the
    /// detail receives only an HTTP status, a path or an exception type name.
    /// </summary>
    private static FiscalError SidecarUnavailable(string detailMasked) => new(
        FiscalErrorKind.DeviceNotConnected,
        "INPOS_SIDECAR_DOWN",
        "Inpos yazarkasa yardımcı servisi (sidecar) çalışmıyor. Servisi ve cihaz bağlantısını kontrol edin.",
        "Inpos sidecar loopback isteği başarısız: " + detailMasked,
        IsRetryable: true);

    /// <summary>
    /// Null or empty values, and values of four characters or fewer, are hidden entirely. Longer
    /// values keep their first and last two characters, so "AB1234CD" becomes "AB••••CD".
    /// </summary>
    private static string Mask(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= 4)
            return "••••";
        return value[..2] + "••••" + value[^2..];
    }

    /// <summary>
    /// Response shapes read with ReadFromJsonAsync, which uses web defaults when no options are
    /// given, so the bridge's camelCase JSON names bind to these PascalCase parameters.
    /// </summary>
    private sealed record SidecarConnectResult(int Error, string ErrorName, int Detail, bool AlreadyConnected);

    /// <summary>
    /// Only EcrStateName and Error are read, by HealthCheckAsync and
    /// RecoverInterruptedTransactionAsync; the state name is compared as plain text against "Sale"
    /// and "SaleWithInvoice".
    /// </summary>
    private sealed record SidecarStateResult(int Error, string ErrorName, int EcrState, string EcrStateName, int SaleState, string SaleStateName);

    /// <summary>
    /// EcrDateTimeUnix holds seconds since the Unix epoch, and a value of zero or less makes
    /// callers use the local UTC time instead.
    /// </summary>
    private sealed record SidecarDeviceInfoResult(int Error, string ErrorName, string SerialNo, int EcrDateTimeUnix, uint CurrentZ, string InposextVersion);

    /// <summary>
    /// Net is not carried here; callers derive it as GrossMinor minus VatMinor.
    /// </summary>
    private sealed record SidecarSaleVat(int RateBasisPoints, long VatMinor, long GrossMinor);

    // Sidecar'a özgü: fiş numarası alınamadı, sonuç belirsiz — bkz. MapSaleError.
    private const int SidecarUncertain = -1;
    // Sidecar'a özgü: KDV oranına karşılık gelen departman tanımlı değil.
    private const int SidecarVatDepartmentMissing = 901;

    /// <summary>
    /// Error may also hold the bridge-specific -1 or 901 handled in MapSaleError. Vat may be null
    /// or empty, in which case callers build the VAT buckets locally from the items.
    /// </summary>
    private sealed record SidecarSaleResult(
        int Error,
        string ErrorName,
        int Detail,
        string Stage,
        uint ReceiptNo,
        uint ZNo,
        int EcrDateTimeUnix,
        long TotalAmountMinor,
        long AmountToPayMinor,
        IReadOnlyList<SidecarSaleVat> Vat);

    /// <summary>
    /// ReportNo and EcrDateTimeUnix are the only fields copied into ReportResult, after the Error
    /// check in RunReportAsync.
    /// </summary>
    private sealed record SidecarReportResult(int Error, string ErrorName, uint ReportNo, int EcrDateTimeUnix);
}
