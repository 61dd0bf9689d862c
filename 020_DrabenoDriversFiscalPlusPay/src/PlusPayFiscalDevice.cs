/*
 * Drives a cloud-connected card terminal as a fiscal device. A sale is buffered in memory, turned
 * into a remote order, and each payment leg is started on the terminal and then polled until it
 * has a definite result. `_sale` holds the one sale being built between BeginFiscalSaleAsync, the
 * Add* calls and CompleteSaleAsync, and `_lock` guards it. Every order is mirrored in `_journal`,
 * which is written before the order is created and before each leg is started. This lets
 * ContinueAsync, GetActiveDocumentAsync, CancelActiveDocumentAsync and
 * RecoverInterruptedTransactionAsync combine the journal state with a fresh order read to decide
 * what really happened. Only a closed, fully paid order yields a receipt; declines or
 * cancellations with no money taken end the order without a document, and unclear outcomes return
 * Unknown errors and stay in the journal for recovery.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// PlusPay ödeme sistemi ile bulut üzerinden konuşan mali cihaz sürücüsü.
/// </summary>
/// <remarks>
/// Satışı PlusPay siparişine çevirir, her ödeme parçası için start→result döngüsü kurar ve yalnız
/// kesin başarıyı satış başarısı sayar. Belirsiz sonuçlar işlem kaydında tutulur ve kurtarma ile
/// çözülür; reddedilen ya da vazgeçilen tahsilatta mali belge kesilmez.
/// </remarks>
public sealed class PlusPayFiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Returned as DriverKey and used as the identifier of this driver.
    /// </summary>
    public const string ProviderCode = "pluspay-cloud";
    public const string ConnectionTypeCode = "WirelessCloud";

    /// <summary>Sipariş isteği zaman aşımı/ağ hatası halinde tekrar deneme sayısı.</summary>
    private const int CreateAttempts = 3;

    /// <summary>
    /// Remote order API. Every provider call in this class goes through it, and the code judges
    /// each call by its Outcome value.
    /// </summary>
    private readonly IPlusPayApi _api;
    private readonly PlusPayConnectionOptions _options;
    /// <summary>
    /// Persistent per-order records keyed by order code. The polling loops re-read records from it,
    /// so a state written by another call (for example Abandoned from CancelActiveDocumentAsync) is
    /// noticed while a sale is still running.
    /// </summary>
    private readonly PlusPayOrderJournal _journal;
    /// <summary>
    /// Source of wall time and monotonic timestamps. All timeouts and grace periods below are
    /// measured with GetTimestamp/GetElapsedTime on it.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Wait used between retries and polls. When the token is cancelled, each waiting loop stops
    /// polling and reports its current result instead of propagating the cancellation.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Guards `_sale` and the SaleState it points to while items, discounts and payments are added.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The single sale being built. Each BeginFiscalSaleAsync replaces it, and CancelSaleAsync
    /// clears it only when the handle matches.
    /// </summary>
    private SaleState? _sale;

    public PlusPayFiscalDevice(
        IPlusPayApi api,
        PlusPayConnectionOptions options,
        TimeProvider? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _options = options;
        _clock = clock ?? TimeProvider.System;
        // The journal location comes from the options, and the journal shares the clock, so its
        // timestamps follow the injected time.
        _journal = new PlusPayOrderJournal(options.JournalPath, _clock);
        // The default delay uses the TimeProvider overload of Task.Delay, so a fake clock also
        // drives the waits.
        _delay = delay ?? ((span, ct) => Task.Delay(span, _clock, ct));
    }

    public string DriverKey => ProviderCode;
    /// <summary>
    /// Maps a stored error code back to a condition through the shared code map.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => PlusPayCodeMap.Classify(code);

    /// <remarks>
    /// İade sunulmaz; iade PlusPay panelinden ya da cihazdan yapılır.
    /// </remarks>
    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.AbilityToResumeSale
        | FiscalDeviceCapabilities.TotalDiscount
        | FiscalDeviceCapabilities.CardPayment
        | FiscalDeviceCapabilities.WaitsForDeviceCompletion
        | FiscalDeviceCapabilities.ReadsCompletedReceipt
        | FiscalDeviceCapabilities.ReportsCardLinkage;

    // ------------------------------------------------------------------ bağlantı

    public Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
        => GetDeviceInfoAsync(ct);

    /// <summary>
    /// Checks the configuration, confirms that the provider lists the configured serial, then reads
    /// the terminal status. A failed status read does not fail the call; it only turns the app
    /// version into '?'. The device is reported as a real fiscal device only outside the sandbox.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        var configError = ConfigurationError();
        if (configError != null) return FiscalResult<DeviceInfo>.Fail(configError);

        var device = await FindDeviceAsync(ct).ConfigureAwait(false);
        if (device.Error != null) return FiscalResult<DeviceInfo>.Fail(device.Error);

        var status = await _api.GetPosStatusAsync(_options.SerialNo, ct).ConfigureAwait(false);
        string? app = status.Ok ? status.Value.AppVersion : null;

        // The display name marks the sandbox and appends the provider's device title only when
        // that title is not blank.
        return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
            (_options.IsSandbox
                ? "PlusPay POS+ (TEST ORTAMI — gerçek mali belge değil)"
                : "PlusPay POS+") + (string.IsNullOrWhiteSpace(device.Pos!.Title) ? string.Empty : " · " + device.Pos.Title),
            _options.SerialNo,
            "POS+ " + (app ?? "?") + " · terminal " + (device.Pos!.TerminalId ?? "?"),
            !_options.IsSandbox,
            _clock.GetUtcNow()));
    }

    /// <summary>Şubedeki cihaz listesinden yapılandırılmış seri numaralı cihazı bulur.</summary>
    /// <returns>Bulunamadı/erişilemiyor durumunda açıklamalı bir hata; bulundu durumunda cihaz.</returns>
    private async Task<DeviceLookup> FindDeviceAsync(CancellationToken ct)
    {
        // A failed list read becomes a user error through ReadFailure, naming the device list as
        // what failed.
        var devices = await _api.ListPosAsync(ct).ConfigureAwait(false);
        if (!devices.Ok) return new DeviceLookup(null, ReadFailure(devices, "cihaz listesi"));

        // Serials are compared after trimming both sides and ignoring case, so ' ab12 ' matches
        // 'AB12'. An entry with a null serial never matches.
        var match = devices.Value!.FirstOrDefault(p => string.Equals(
            p.SerialNo?.Trim(), _options.SerialNo.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match == null)
        {
            // The message lists every serial the branch does return, or says there are none, so
            // the operator can see which devices the key reaches.
            string known = devices.Value.Count == 0
                ? " (Şubede hiç cihaz yok.)"
                : " (Şubedeki cihazlar: " + string.Join(", ", devices.Value.Select(p => p.SerialNo)) + ".)";
            // An unknown serial is reported as NotConfigured with the AuthFailure condition. The
            // technical detail carries only the device count.
            return new DeviceLookup(null, new FiscalError(
                FiscalErrorKind.NotConfigured,
                "PLUSPAY_DEVICE_UNKNOWN",
                "'" + _options.SerialNo + "' seri numaralı cihaz bu PlusPay şubesinde görünmüyor. " +
                "Cihazda POS+ uygulamasında oturum açıldığını, seri numarasını ve API anahtarının doğru şubeye ait olduğunu kontrol edin." + known,
                "pos_count=" + devices.Value.Count,
                Condition: FiscalCondition.AuthFailure));
        }

        return new DeviceLookup(match, null);
    }

    /// <summary>
    /// Returns a pairing id built from the configured serial, stamped with the current time.
    /// Nothing is stored by this class.
    /// </summary>
    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        // Eşleşme, cihazın yapılandırılmış seri numarası ve API anahtarıyla şubede bulunmasıdır
        var info = await GetDeviceInfoAsync(ct).ConfigureAwait(false);
        if (!info.IsSuccess) return FiscalResult<PairingInfo>.Fail(info.Error!);

        return FiscalResult<PairingInfo>.Ok(new PairingInfo(
            "pluspay:" + _options.SerialNo, _clock.GetUtcNow(), _options.SerialNo, null));
    }

    /// <summary>
    /// Unpairing has nothing to undo and always succeeds.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));

    /// <summary>
    /// Unlike GetDeviceInfoAsync, this check fails when the status read fails.
    /// </summary>
    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        var configError = ConfigurationError();
        if (configError != null) return FiscalResult<HealthStatus>.Fail(configError);

        // Cihaz listesinin yanında cihazın kendi durumu da sorulur
        var device = await FindDeviceAsync(ct).ConfigureAwait(false);
        if (device.Error != null) return FiscalResult<HealthStatus>.Fail(device.Error);

        var status = await _api.GetPosStatusAsync(_options.SerialNo, ct).ConfigureAwait(false);
        if (!status.Ok) return FiscalResult<HealthStatus>.Fail(ReadFailure(status, "cihaz durumu"));

        // Only an explicit true counts as online; null or false reports OFFLINE.
        bool online = status.Value!.Online == true;
        // Counts this serial's journal records that are still Collecting. Any such record turns an
        // online terminal into BUSY.
        int unresolved = _journal.Unresolved(_options.SerialNo).Count(r => r.State == PlusPayRecordState.Collecting);
        // Battery text appears only for a positive level, so 0 or null adds nothing.
        string? battery = status.Value.Battery is > 0 and var level ? $" · pil %{level}" : string.Empty;
        // The device status is shown only when it is non-empty and not ACTIVE (compared
        // case-insensitively).
        string state = device.Pos?.Status is { Length: > 0 } st && !st.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)
            ? " · durum " + st : string.Empty;
        string pending = unresolved > 0 ? $" · bekleyen tahsilat {unresolved}" : string.Empty;
        string sandbox = _options.IsSandbox ? " · TEST ORTAMI" : string.Empty;
        string description = "PlusPay · cihaz " + _options.SerialNo + " · " + (online ? "çevrimiçi" : "ÇEVRİMDIŞI")
                             + battery + state + pending + sandbox;

        // State precedence is OFFLINE, then BUSY, then READY. IsHealthy depends only on the online
        // flag, so a BUSY terminal is still healthy.
        return FiscalResult<HealthStatus>.Ok(new HealthStatus(
            IsHealthy: online,
            State: !online ? "OFFLINE" : unresolved > 0 ? "BUSY" : "READY",
            Detail: description,
            CheckedAtUtc: _clock.GetUtcNow()));
    }

    /// <summary>
    /// When no exemption code is configured, the zero rate is filtered out of the mapper's allowed
    /// list; otherwise the list is returned unchanged.
    /// </summary>
    public Task<FiscalResult<IReadOnlyList<int>>> GetSupportedVatRatesAsync(CancellationToken ct)
    {
        // KDV muafiyeti kodu tanımlıysa 0 oranı da satılabilir
        IReadOnlyList<int> rates = string.IsNullOrWhiteSpace(_options.ZeroVatExemptionCode)
            ? PlusPayOrderMapper.AllowedVatBasisPoints.Where(r => r != 0).ToArray()
            : PlusPayOrderMapper.AllowedVatBasisPoints;
        return Task.FromResult(FiscalResult<IReadOnlyList<int>>.Ok(rates));
    }

    // ------------------------------------------------------------------ satış

    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        // No payment is sent here. The method only prepares `_sale`; for a new sale it also checks
        // the configuration and refuses to start while another order of this serial is still
        // waiting on the terminal.
        var handle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, _clock.GetUtcNow());

        // Süren belge devam ettirilecekse: sipariş zaten PlusPay'de (tahsilat aşaması). Yeni bir
        // sipariş AÇILMAZ; aksi halde ödeme bilinmeyen iki sipariş üst üste binerdi.
        if (!string.IsNullOrWhiteSpace(request.ResumeDeviceDocumentId))
        {
            // A resume looks the order up only in the local journal, so an order the journal does
            // not know cannot be resumed.
            var resume = _journal.Find(request.ResumeDeviceDocumentId!);
            // A resume is accepted for unresolved records and for Completed ones, which
            // ContinueAsync turns straight into a receipt. Any other resolved state is refused as
            // Unknown so that recovery decides.
            if (resume == null ||
                (!resume.IsUnresolved && resume.State != PlusPayRecordState.Completed))
            {
                return FiscalResult<FiscalSaleHandle>.Fail(UnknownOutcome(
                    "PLUSPAY_RESULT_UNKNOWN", "Devam ettirilecek PlusPay siparişi bulunamadı ya da artık devam ettirilemez; durumu kurtarma ile belirlenecek.",
                    "code=" + request.ResumeDeviceDocumentId + " state=" + resume?.State));
            }

            // A resumed sale carries the journal record. Items and payments added afterwards are
            // not used, because CompleteSaleAsync goes straight to ContinueAsync.
            lock (_lock)
                _sale = new SaleState(handle, resume.OrderCode, request.CustomerTaxNumber, resume);
            return FiscalResult<FiscalSaleHandle>.Ok(handle);
        }

        // The configuration is checked only for new sales; the resume path above runs without this
        // check.
        var blocked = ConfigurationError();
        if (blocked != null) return FiscalResult<FiscalSaleHandle>.Fail(blocked);

        // The order code comes from the device transaction id. Recovery and FindOpenDocumentAsync
        // find the order through the same CodeFor call.
        string code = PlusPayOrderMapper.CodeFor(request.DeviceTransactionId);
        var inFlight = await FindOtherCollectingOrderAsync(code, ct).ConfigureAwait(false);
        if (inFlight != null) return FiscalResult<FiscalSaleHandle>.Fail(inFlight);

        // Any previous `_sale` is replaced without being checked.
        lock (_lock)
            _sale = new SaleState(handle, code, request.CustomerTaxNumber, resume: null);
        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    /// <summary>
    /// Bu kasanın bu cihazda hâlâ tahsilat bekleyen başka bir kaydı var mı? Varsa YENİ satış
    /// BAŞLATILMAZ.
    /// </summary>
    private async Task<FiscalError?> FindOtherCollectingOrderAsync(string code, CancellationToken ct)
    {
        // Only this serial's Collecting records are examined; records in any other state never
        // block a sale.
        foreach (var other in _journal.Unresolved(_options.SerialNo))
        {
            // The sale's own code is skipped, so a retry of the same transaction is not blocked by
            // its own record.
            if (other.OrderCode == code || other.State != PlusPayRecordState.Collecting) continue;

            var state = await _api.GetOrderStateAsync(other.OrderCode, ct).ConfigureAwait(false);
            if (!state.Ok)
            {
                // An order the provider no longer knows is ignored. Any other read failure is
                // returned and blocks the new sale.
                if (state.Outcome == PlusPayCallOutcome.NotFound) continue;
                return ReadFailure(state, "sipariş");
            }

            // "Bekliyor" durumundaki tahsilat sürüyor ise satış açılmaz
            var waiting = state.Value!.Transactions.FirstOrDefault(t => PlusPayCodeMap.Is(t.Status, "WAITING"));
            // Only a transaction in WAITING status blocks. A Collecting record whose order has no
            // waiting transaction lets the sale start.
            if (waiting != null)
            {
                return new FiscalError(
                    FiscalErrorKind.Blocked,
                    "PLUSPAY_ORDER_IN_FLIGHT",
                    "PlusPay cihazında tahsilatı süren başka bir satış var. Önce o ödemeyi cihazda tamamlayın ya da iptal edin.",
                    "açık sipariş=" + other.OrderCode,
                    Condition: FiscalCondition.OperationInProgress);
            }
        }

        return null;
    }

    public Task<FiscalResult<Unit>> AddItemAsync(
        FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        // Items are only collected here; nothing reaches the provider until CompleteSaleAsync.
        lock (_lock)
        {
            // RequireSale reads `_sale`, so it is called inside the lock.
            var sale = RequireSale(handle, out var error);
            if (sale == null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            sale.Items.Add(item);
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// A department line becomes an ordinary item named after the department number. It gets LineNo
    /// 0, the department amount as unit price, and a fixed scaled quantity of 1000.
    /// </summary>
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(
        FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
    {
        // PlusPay'de ayrı bir "bölüm" modeli yok; bölüm satırı etiketli bir kalem olur
        return AddItemAsync(handle,
            new FiscalItem(
                LineNo: 0,
                Name: "KISIM " + item.DepartmentNo,
                Quantity: new QuantityScaled(1000),
                Unit: "Adet",
                UnitPrice: item.Amount,
                VatRate: item.VatRate,
                DepartmentNo: item.DepartmentNo),
            ct);
    }

    /// <summary>
    /// Always fails with an unsupported error; the open sale stays as it was.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(
        FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct)
    {
        // PlusPay siparişinde satır indirimi için ayrı alan yok
        return Task.FromResult(FiscalResult<Unit>.Fail(Unsupported("Kalem bazlı indirim PlusPay siparişinde desteklenmiyor.")));
    }

    /// <summary>
    /// Discounts add up: calls with 500 and then 250 leave DiscountMinor at 750, which is passed to
    /// AggregateProducts when the sale completes.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(
        FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale == null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            // A zero or negative discount is rejected as a total mismatch and leaves the running
            // sum unchanged.
            if (amount.Minor <= 0)
                return Task.FromResult(FiscalResult<Unit>.Fail(TotalMismatch(
                    "İndirim tutarı geçersiz.", "discount=" + amount.Minor)));
            sale.DiscountMinor += amount.Minor;
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// Each accepted payment becomes one leg. ContinueAsync later starts and awaits the legs in the
    /// order they were added here.
    /// </summary>
    public Task<FiscalResult<Unit>> AddPaymentAsync(
        FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale == null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));

            // Harici POS'ta çekilmiş kart ödemesi başlatılamaz: cihaz kartı yeniden çekmeye çalışır
            if (payment.Method == FiscalPaymentMethod.Card && !payment.CollectOnDevice)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(PaymentUnsupported(
                    "Harici POS'ta tahsil edilmiş kart ödemesi PlusPay cihazına gönderilemez (cihaz kartı yeniden çekmeye çalışır).",
                    "CollectOnDevice=false")));
            }

            // The mapping depends on the options as well as the method; a null mapping means the
            // method has no counterpart on the terminal.
            var mapped = PlusPayOrderMapper.PaymentFor(payment.Method, _options);
            // A non-positive amount is refused with the same unsupported-payment error as an
            // unmapped method.
            if (mapped == null || payment.Amount.Minor <= 0)
            {
                // Meal card and coupon get their own explanations; any other refused method gets a
                // generic message that names it.
                string reason = payment.Method switch
                {
                    FiscalPaymentMethod.MealCard =>
                        "Yemek kartı ödemesi PlusPay entegrasyonunda henüz desteklenmiyor; yemek kartını PlusPay cihazında doğrudan alın.",
                    FiscalPaymentMethod.Coupon =>
                        "Hediye çeki ödemesi PlusPay'de karşılığı olmadığı için gönderilemez.",
                    _ => $"'{payment.Method}' ödeme yöntemi PlusPay cihazında desteklenmiyor.",
                };
                return Task.FromResult(FiscalResult<Unit>.Fail(PaymentUnsupported(reason,
                    "method=" + payment.Method + " amount=" + payment.Amount.Minor)));
            }

            sale.Payments.Add(new PlusPayLeg
            {
                PaymentType = mapped.Value.Type,
                PaymentMethod = mapped.Value.Method,
                AmountMinor = payment.Amount.Minor,
            });
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// Either continues a resumed journal record, or builds, journals and creates a new order. In
    /// both cases control then passes to ContinueAsync, which starts and awaits each leg and then
    /// finalizes.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        SaleState? state;
        FiscalError? handleError;
        // Only the lookup runs under the lock; the SaleState is then used outside it during the
        // long remote calls.
        lock (_lock)
            state = RequireSale(handle, out handleError);
        if (state == null) return FiscalResult<FiscalReceipt>.Fail(handleError!);

        // Devam ettirilen siparişte yeni sipariş açılmaz; yalnız tahsilatın sonucu izlenir
        if (state.Resume != null)
            return await ContinueAsync(state.Resume, null, ct).ConfigureAwait(false);

        // Products are aggregated once here and passed down, so the receipt can carry a VAT
        // breakdown. Resumed and recovered sales have no products and get an empty breakdown.
        List<PlusPayProduct> products = PlusPayOrderMapper.AggregateProducts(state.Items, state.DiscountMinor);
        long total = products.Sum(p => p.LineTotalMinor);
        long paid = state.Payments.Sum(l => l.AmountMinor);
        // Totals must match exactly before anything is sent. For example, products summing to
        // 10000 with payments of 6000 + 3000 = 9000 fail here, and no order or journal record is
        // created.
        if (paid != total)
            return FiscalResult<FiscalReceipt>.Fail(TotalMismatch(
                "Ödemeler satış toplamını tutmuyor; tahsilat başlatılmadı.", "toplam=" + total + " ödeme=" + paid));

        // The record is saved as Sending before the create call. If the process stops during
        // creation, this record lets ContinueAsync or recovery check the outcome against the
        // provider.
        var started = new PlusPayOrderRecord
        {
            OrderCode = state.Code,
            DeviceTransactionId = handle.DeviceTransactionId,
            SerialNo = _options.SerialNo,
            TotalMinor = total,
            BillingIdentity = state.CustomerTaxNumber,
            State = PlusPayRecordState.Sending,
            CreatedUtc = _clock.GetUtcNow(),
        };
        // The record takes its legs from the sale's payments in the same order, which is the order
        // ContinueAsync collects them in.
        started.Legs.AddRange(state.Payments.Select(l => l.Copy()));
        // Save returns the record to keep using. If the journal cannot be written, the sale fails
        // before any remote call.
        try { started = _journal.Save(started); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return FiscalResult<FiscalReceipt>.Fail(JournalError(ex));
        }

        // The create request is built from the journaled record, so the code and total sent match
        // what is stored.
        var createError = await CreateOrderAsync(started,
            PlusPayOrderMapper.BuildOrderRequest(started, products, _options), ct).ConfigureAwait(false);
        // Every failure path in CreateOrderAsync has already closed the record as NotSent.
        if (createError != null) return FiscalResult<FiscalReceipt>.Fail(createError);

        return await ContinueAsync(started, products, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Siparişi açar; ağ hatasında sınırlı sayıda yeniden dener, belirsiz yanıtta siparişin
    /// PlusPay'de oluşup oluşmadığını durum sorgusuyla doğrular. Onaylanan tutar bizimkiyle
    /// uyuşmazsa tahsilat başlatılmaz.
    /// </summary>
    private async Task<FiscalError?> CreateOrderAsync(PlusPayOrderRecord record, PlusPayOrderRequest request, CancellationToken ct)
    {
        // `last` keeps the final call for the error message after retries. `confirmedTotal`
        // becomes non-null once any order total is known, and that ends the loop.
        PlusPayCall<PlusPayOrderCreated>? last = null;
        long? confirmedTotal = null;
        string? rawTotal = null;

        // At most CreateAttempts (3) tries. The waits between them grow with the attempt number: 1
        // s after the first, 2 s after the second, and no wait after the last.
        for (int attempt = 1; attempt <= CreateAttempts && confirmedTotal == null; attempt++)
        {
            last = await _api.CreateOrderAsync(request, ct).ConfigureAwait(false);
            switch (last.Outcome)
            {
                case PlusPayCallOutcome.Ok:
                    record.OrderId = last.Value!.Id;
                    rawTotal = last.Value.RawTotal;
                    // A success with no total is recorded as -1. This ends the retries and is then
                    // compared with the stored total in the mismatch check below.
                    confirmedTotal = last.Value.TotalMinor ?? -1;
                    break;

                // These outcomes may hide an order that was in fact created, so the order is read
                // by its code before deciding whether to retry.
                case PlusPayCallOutcome.Conflict:
                case PlusPayCallOutcome.ServerError:
                case PlusPayCallOutcome.Indeterminate:
                    // Sipariş oluşmuş olabilir: durumundan doğrula
                    var existing = await _api.GetOrderStateAsync(record.OrderCode, ct).ConfigureAwait(false);
                    if (existing.Ok)
                    {
                        confirmedTotal = existing.Value!.TotalMinor ?? -1;
                        // The raw total is used only in the mismatch detail text.
                        rawTotal = existing.Value.TotalMinor?.ToString(CultureInfo.InvariantCulture);
                        break;
                    }

                    // A Conflict whose order cannot be read is final: the record is closed as
                    // NotSent without cancelling, and no retry is made.
                    if (last.Outcome == PlusPayCallOutcome.Conflict)
                        return await MarkNotSentAsync(record, ReadFailure(existing, "sipariş"), cancelOrder: false).ConfigureAwait(false);
                    // A ServerError or Indeterminate outcome whose order cannot be read falls
                    // through to another attempt.
                    break;

                // Transport failures and rate limits simply retry after the delay.
                case PlusPayCallOutcome.NotReached:
                case PlusPayCallOutcome.RateLimited:
                    break;

                // Any other outcome is a definite rejection. MapRejection turns it into an error,
                // and no cancel is sent.
                default:
                    return await MarkNotSentAsync(record, MapRejection(last, "sipariş"), cancelOrder: false).ConfigureAwait(false);
            }

            if (confirmedTotal == null && attempt < CreateAttempts)
            {
                // If the wait is cancelled, the loop stops early and the failure below is built
                // from the last outcome.
                try { await _delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        // When no total was confirmed, the order is still cancelled, because an earlier unclear
        // attempt may have created it.
        if (confirmedTotal == null)
        {
            // A last outcome of NotReached or RateLimited is reported as that outcome; any other
            // leftover outcome gets the generic unreachable error.
            var failure = last!.Outcome is PlusPayCallOutcome.NotReached or PlusPayCallOutcome.RateLimited
                ? ReadFailure(last, "sipariş")
                : new FiscalError(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_UNREACHABLE",
                    "PlusPay siparişi açılamadı (sunucu yanıt vermedi). Tahsilat başlatılmadı; internet bağlantısını kontrol edip yeniden deneyin.",
                    last.Describe(),
                    Condition: FiscalCondition.ConnectionFailed);
            return await MarkNotSentAsync(record, failure, cancelOrder: true).ConfigureAwait(false);
        }

        // The provider's total must equal ours down to the minor unit. For example, 10000 stored
        // against 9999 confirmed cancels the order, and nothing is collected.
        if (confirmedTotal != record.TotalMinor)
        {
            return await MarkNotSentAsync(record,
                TotalMismatch("PlusPay sipariş tutarını farklı hesapladı; tahsilat başlatılmadı, mali belge kesilmedi.",
                    "bizim=" + record.TotalMinor + " pluspay=" + (rawTotal ?? "?")),
                cancelOrder: true).ConfigureAwait(false);
        }

        // From here on the record is OrderCreated. SaveQuietly means a failed journal write no
        // longer stops the sale.
        record.State = PlusPayRecordState.OrderCreated;
        SaveQuietly(record);
        return null;
    }

    /// <summary>Tahsilat hiç başlatılmadı: kaydı kapatır, istenirse siparişi de iptal eder.</summary>
    private async Task<FiscalError> MarkNotSentAsync(PlusPayOrderRecord record, FiscalError error, bool cancelOrder)
    {
        // The cancel uses CancellationToken.None, so it still runs when the caller's token is
        // already cancelled. Its result is ignored.
        if (cancelOrder)
            await _api.CancelOrderAsync(record.OrderCode, CancellationToken.None).ConfigureAwait(false);

        // NotSent is final. Recovery later reports it as NotStarted without asking the provider.
        record.State = PlusPayRecordState.NotSent;
        record.ResolvedUtc = _clock.GetUtcNow();
        // Only the error code and the masked technical detail are stored.
        record.Detail = error.Code + ": " + error.TechnicalDetailMasked;
        SaveQuietly(record);
        return error;
    }

    /// <summary>
    /// Shared by fresh completion, resume and retries. It first settles a record left in Sending,
    /// then walks the legs in order, starting those that need it and awaiting each one, and
    /// finalizes only when every leg succeeded. Every early return leaves the record in the journal
    /// state its step wrote, for later calls and recovery to read.
    /// </summary>
    private async Task<FiscalResult<FiscalReceipt>> ContinueAsync(
        PlusPayOrderRecord record, IReadOnlyList<PlusPayProduct>? products, CancellationToken ct)
    {
        // Zaten kapanmış kayıt: yalnız belgeyi yeniden oluştur
        if (record.State == PlusPayRecordState.Completed)
            return FiscalResult<FiscalReceipt>.Ok(BuildReceipt(record, products));

        // A Sending record means the create call may or may not have reached the provider, so the
        // order is read to decide.
        if (record.State == PlusPayRecordState.Sending)
        {
            // Önceki deneme yarıda kaldı; sipariş oluşmamışsa tahsilat da yok
            var existing = await _api.GetOrderStateAsync(record.OrderCode, ct).ConfigureAwait(false);
            // NotFound shows that no order exists, so the record is closed as NotSent without a
            // cancel.
            if (existing.Outcome == PlusPayCallOutcome.NotFound)
            {
                return FiscalResult<FiscalReceipt>.Fail(await MarkNotSentAsync(record,
                    new FiscalError(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_UNREACHABLE",
                        "PlusPay siparişi oluşmamış; tahsilat başlatılmadı.", "sipariş yok",
                        Condition: FiscalCondition.ConnectionFailed), cancelOrder: false).ConfigureAwait(false));
            }

            // Any other read failure leaves the record in Sending and returns Unknown.
            if (!existing.Ok)
                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                    "PLUSPAY_RESULT_UNREADABLE", "PlusPay'e ulaşılamıyor; sipariş durumu bilinmiyor.", existing.Describe()));

            // A total mismatch closes the record. The order is cancelled only when AnyStartSent is
            // false for the record.
            if (existing.Value!.TotalMinor != record.TotalMinor)
            {
                return FiscalResult<FiscalReceipt>.Fail(await MarkNotSentAsync(record,
                    TotalMismatch("PlusPay sipariş tutarını farklı hesapladı; tahsilat başlatılmadı.",
                        "bizim=" + record.TotalMinor + " pluspay=" + existing.Value.TotalMinor),
                    cancelOrder: !record.AnyStartSent).ConfigureAwait(false));
            }

            // Save returns the instance to carry on with.
            record.State = PlusPayRecordState.OrderCreated;
            record = SaveQuietly(record);
        }

        // Legs run one after another by index, and a leg is reached only after every earlier leg
        // succeeded.
        for (int i = 0; i < record.Legs.Count; i++)
        {
            var leg = record.Legs[i];
            if (leg.State == PlusPayLegState.Success) continue; // tamamlanmış parçayı atla

            // This flag decides how a failure below is handled: when an earlier leg succeeded, the
            // sale is left as partially collected for recovery instead of the order being
            // cancelled.
            bool anyPriorSuccess = record.Legs.Take(i).Any(l => l.State == PlusPayLegState.Success);

            // Pending and Failed legs get a new start. Legs in any other state are only awaited,
            // which is how a resumed sale picks up a start that was already sent.
            if (leg.State is PlusPayLegState.Pending or PlusPayLegState.Failed)
            {
                var startError = await StartLegAsync(record, i, ct).ConfigureAwait(false);
                if (startError != null)
                {
                    // With nothing collected yet, a failed start cancels the order and closes the
                    // record as NotSent.
                    if (!anyPriorSuccess)
                        return FiscalResult<FiscalReceipt>.Fail(
                            await MarkNotSentAsync(record, startError, cancelOrder: true).ConfigureAwait(false));
                    return FiscalResult<FiscalReceipt>.Fail(PartialCollected(record, i, startError.UserMessage));
                }

                // StartLegAsync saved the record, so the journal copy is reloaded for later
                // changes to build on; if the lookup returns null, the in-memory record is kept.
                record = _journal.Find(record.OrderCode) ?? record;
            }

            // AwaitLegAsync also writes to the journal, so the record is reloaded again before the
            // verdict is acted on.
            var legResult = await AwaitLegAsync(record, i, ct).ConfigureAwait(false);
            record = _journal.Find(record.OrderCode) ?? record;
            switch (legResult.Verdict)
            {
                case LegVerdict.Success:
                    break; // sonraki parça

                // These `when` cases are placed before the plain declined and cancelled cases
                // below, so a leg failing after an earlier success is handled as partial
                // collection.
                case LegVerdict.Declined when anyPriorSuccess:
                case LegVerdict.CancelledOnDevice when anyPriorSuccess:
                    // Önceki parça zaten PlusPay'de tahsil edilmiş: satış kurtarmada kalır
                    return FiscalResult<FiscalReceipt>.Fail(PartialCollected(record, i, legResult.Detail));

                // If a cashier cancel has already closed the record as Abandoned, only the cashier
                // error is returned and no second cancel is sent.
                case LegVerdict.Declined:
                case LegVerdict.CancelledOnDevice:
                    // Hiç para tahsil edilmemiş: siparişi sonlandır, belge kesilmez
                    if (record.State == PlusPayRecordState.Abandoned)
                        return FiscalResult<FiscalReceipt>.Fail(CashierCancelled(record));
                    // Otherwise the order is cancelled and the record is closed as Declined, for a
                    // card decline and for a cancel on the device alike.
                    return FiscalResult<FiscalReceipt>.Fail(await AbandonUnpaidAsync(record,
                        PlusPayRecordState.Declined, legResult.Error!, ct).ConfigureAwait(false));

                // The cashier cancel was recorded by CancelActiveDocumentAsync, which already
                // wrote the record's final state.
                case LegVerdict.CancelledByCashier:
                    return FiscalResult<FiscalReceipt>.Fail(legResult.Error!);

                case LegVerdict.Conflict:
                    // Çelişkili sonuç (ör. iade): durum netleşene kadar kayıt çakışmada kalır
                    record.State = PlusPayRecordState.Conflict;
                    record.Detail = legResult.Detail;
                    SaveQuietly(record);
                    return FiscalResult<FiscalReceipt>.Fail(legResult.Error!);

                // Unknown verdicts leave the record's state as it is, so GetActiveDocumentAsync
                // and recovery still find it.
                default:
                    // Belirsiz sonuç kayıtta çözülebilir durumda kalır
                    return FiscalResult<FiscalReceipt>.Fail(legResult.Error!);
            }
        }

        // Reached only when every leg is Success.
        return await FinalizeAsync(record, products, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Per-leg outcomes: Success; two endings where no money was taken; cashier cancel read from
    /// the journal; Unknown for unclear results; and Conflict for contradictions such as a refund.
    /// </summary>
    private enum LegVerdict { Success, Declined, CancelledOnDevice, CancelledByCashier, Unknown, Conflict }

    /// <summary>
    /// Error is null only for Success. Payment is null when the verdict came from the journal or
    /// from a timeout.
    /// </summary>
    private sealed record LegResult(LegVerdict Verdict, PlusPayPaymentResult? Payment, FiscalError? Error, string Detail);

    /// <summary>Tahsilatı başlatır: PlusPay cihazını ödeme ekranına geçirir.</summary>
    private async Task<FiscalError?> StartLegAsync(PlusPayOrderRecord record, int index, CancellationToken ct)
    {
        // The leg and the record are marked Starting and Collecting and saved before the request.
        // An interrupted call therefore still shows that a start may have been sent.
        var leg = record.Legs[index];
        leg.State = PlusPayLegState.Starting;
        leg.StartedUtc = _clock.GetUtcNow();
        // The previous transaction id moves into PriorTransactionIds, so discovery in
        // AwaitLegAsync never mistakes the old attempt for this one.
        if (!string.IsNullOrWhiteSpace(leg.TransactionId)) leg.PriorTransactionIds.Add(leg.TransactionId!);
        leg.TransactionId = null;
        record.State = PlusPayRecordState.Collecting;
        // If this save fails, no start is sent and the journal error is returned.
        try { record = _journal.Save(record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return JournalError(ex); }

        // The leg is taken again from the instance Save returned, so later edits land on that
        // object.
        leg = record.Legs[index];
        // With more than one leg, the request is a partial payment by amount; a single leg is a
        // full payment with no partial type. Billing information is sent only when a customer tax
        // number was given.
        var start = new PlusPayStartRequest
        {
            SerialNo = _options.SerialNo,
            TotalAmount = PlusPayJson.ToLira(leg.AmountMinor),
            PaymentType = leg.PaymentType,
            PaymentMethod = leg.PaymentMethod,
            IsPartial = record.Legs.Count > 1,
            PartialType = record.Legs.Count > 1 ? "AMOUNT" : null,
            BillingInformation = record.BillingIdentity == null ? null : new PlusPayCustomer { Identity = record.BillingIdentity },
        };
        var response = await _api.StartPaymentAsync(record.OrderCode, start, ct).ConfigureAwait(false);
        if (response.Ok)
        {
            leg.TransactionId = response.Value!.TransactionId;
            // A success without a transaction id is still unclear; the id then has to be
            // discovered from the order state.
            leg.State = string.IsNullOrWhiteSpace(leg.TransactionId) ? PlusPayLegState.StartUncertain : PlusPayLegState.Waiting;
            record.Detail = "start: " + response.Value.Describe();
            SaveQuietly(record);
            return null;
        }

        // When the provider certainly did not process the start, the leg goes back to Pending, so
        // a later ContinueAsync starts it again.
        if (response.DefinitelyNotProcessed)
        {
            leg.State = PlusPayLegState.Pending;
            leg.StartedUtc = null;
            record.Detail = "start reddedildi: " + response.Describe();
            // If no leg has moved past Pending, the record returns to OrderCreated and stops
            // counting as collecting.
            if (!record.Legs.Any(l => l.State != PlusPayLegState.Pending))
                record.State = PlusPayRecordState.OrderCreated;
            SaveQuietly(record);

            // NotFound on a start is reported as the terminal being unreachable. Transport-type
            // outcomes use ReadFailure, and all others use MapRejection.
            return response.Outcome == PlusPayCallOutcome.NotFound
                ? new FiscalError(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_DEVICE_OFFLINE",
                    $"PlusPay cihazına ({_options.SerialNo}) tahsilat gönderilemedi: {response.Message ?? "cihaz bulunamadı"}. "
                    + "Cihazı açın, POS+ uygulamasında oturum açın ve internet bağlantısını kontrol edin. Tahsilat başlatılmadı.",
                    response.Describe(),
                    Condition: FiscalCondition.ConnectionFailed)
                : (response.Outcome is PlusPayCallOutcome.NotReached or PlusPayCallOutcome.ServerError or PlusPayCallOutcome.RateLimited
                        ? ReadFailure(response, "tahsilat")
                        : MapRejection(response, "tahsilat"));
        }

        // Any other failure is unclear. Returning null lets ContinueAsync await the leg, where the
        // transaction is looked for in the order state.
        leg.State = PlusPayLegState.StartUncertain;
        record.Detail = "start belirsiz: " + response.Describe();
        SaveQuietly(record);
        // İstek gitmiş olabilir: sonuç okumalarında bu tahsilatı tanıyabilmek için durum Collecting kalır
        return null;
    }

    /// <summary>
    /// Tahsilatın sonucuna varılana ya da süre dolana kadar bekler. Kasiyer iptali ve çakışma
    /// kayıttan okunur; belirsiz sonuç "Unknown" olarak döner.
    /// </summary>
    private async Task<LegResult> AwaitLegAsync(PlusPayOrderRecord record, int index, CancellationToken ct)
    {
        // Monotonic start point; both StartDiscoveryGrace and SaleResultTimeout are measured from
        // it.
        long started = _clock.GetTimestamp();
        // Counts consecutive failed reads. A good read resets it, and five failures in a row end
        // with Unknown.
        int readFailures = 0;
        string lastDetail = "sonuç yok";

        while (true)
        {
            // The journal is re-read on every pass, so a state written by another call, such as a
            // cashier cancel or a conflict, is noticed within one poll.
            var current = _journal.Find(record.OrderCode) ?? record;
            var leg = current.Legs[index];

            if (current.State == PlusPayRecordState.Abandoned)
                return new LegResult(LegVerdict.CancelledByCashier, null, CashierCancelled(current), "kasiyer iptali");
            if (current.State == PlusPayRecordState.Conflict)
                return new LegResult(LegVerdict.Conflict, null, UnknownOutcome("PLUSPAY_CONFLICT",
                    "PlusPay'den çelişkili sonuç geldi; belge kesilmiş olabilir. PlusPay panelini (BOSS+) kontrol edin.",
                    current.Detail), current.Detail ?? "çakışma");
            // A leg that is already Success in the journal returns at once, which covers resumed
            // sales.
            if (leg.State == PlusPayLegState.Success)
                return new LegResult(LegVerdict.Success, null, null, "önceden başarılı");

            // No id means the start response lacked one or the start was unclear.
            if (string.IsNullOrWhiteSpace(leg.TransactionId))
            {
                // Transaction kimliği henüz yok (start yanıtı belirsizdi): sipariş durumundan bul
                var state = await _api.GetOrderStateAsync(current.OrderCode, ct).ConfigureAwait(false);
                if (state.Ok)
                {
                    readFailures = 0;
                    lastDetail = state.Value!.Describe();
                    // Known ids are every leg's current id plus every prior id, compared
                    // ordinally.
                    var known = current.Legs.Where(l => l.TransactionId != null).Select(l => l.TransactionId!)
                        .Concat(current.Legs.SelectMany(l => l.PriorTransactionIds))
                        .ToHashSet(StringComparer.Ordinal);
                    // The newest unknown transaction whose amount matches the leg, or has no
                    // amount, is adopted. For example, a leg of 2500 ignores an unknown 4000
                    // transaction but takes one of 2500 or of no stated amount.
                    var fresh = state.Value.Transactions.LastOrDefault(t =>
                    {
                        return t.Id != null && !known.Contains(t.Id) && (t.AmountMinor == null || t.AmountMinor == leg.AmountMinor);
                    });
                    if (fresh != null)
                    {
                        leg.TransactionId = fresh.Id;
                        leg.State = PlusPayLegState.Waiting;
                        current = SaveQuietly(current);
                        // `continue` skips the timeout check and the delay, so the result for the
                        // new id is read right away.
                        continue;
                    }

                    // If nothing turns up within StartDiscoveryGrace, the leg ends as Unknown
                    // without waiting the full result timeout.
                    if (_clock.GetElapsedTime(started) >= _options.StartDiscoveryGrace)
                        return new LegResult(LegVerdict.Unknown, null, UnknownOutcome("PLUSPAY_RESULT_UNKNOWN",
                            "PlusPay tahsilat isteğinin cihaza ulaşıp ulaşmadığı bilinmiyor. Cihaz ekranını kontrol edin; ödeme alındıysa satış kendiliğinden tamamlanır, alınmadıysa geri alınır. Emin olmadan yeniden satış yapmayın.",
                            lastDetail), lastDetail);
                }
                else if (++readFailures >= 5)
                    return new LegResult(LegVerdict.Unknown, null, Unreadable(state.Describe()), state.Describe());
            }
            else
            {
                // Results are read per transaction id.
                var result = await _api.GetPaymentResultAsync(current.OrderCode, leg.TransactionId!, ct).ConfigureAwait(false);
                if (!result.Ok)
                {
                    if (++readFailures >= 5)
                        return new LegResult(LegVerdict.Unknown, null, Unreadable(result.Describe()), result.Describe());
                }
                else
                {
                    readFailures = 0;
                    var p = result.Value!;
                    lastDetail = p.Describe();
                    // A result for a different transaction is ignored and polling goes on; a
                    // result with no id is taken as this leg's.
                    if (p.TransactionId == null || string.Equals(p.TransactionId, leg.TransactionId, StringComparison.Ordinal))
                    {
                        var judged = Judge(current, index, p);
                        // A null from Judge means the payment is still pending, so the loop waits
                        // and polls again.
                        if (judged != null) return judged;
                    }
                }
            }

            // A timeout and a cancelled wait both end in the timeout Unknown below, and neither
            // changes the journal.
            if (_clock.GetElapsedTime(started) >= _options.SaleResultTimeout)
                break;

            try { await _delay(_options.PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        return new LegResult(
            LegVerdict.Unknown, null,
            UnknownOutcome("PLUSPAY_RESULT_TIMEOUT",
                "PlusPay cihazından süresi içinde ödeme sonucu gelmedi. Ödeme alınmış OLABİLİR; cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın.",
                lastDetail),
            lastDetail);
    }

    /// <returns>Kesin karar varsa döner; henüz kesin değilse null.</returns>
    private LegResult? Judge(PlusPayOrderRecord record, int index, PlusPayPaymentResult p)
    {
        // Updates the leg and record in place and saves them for SUCCESS, FAIL and CANCEL. REFUND
        // and NOT_RESPONSE return a verdict without changing the leg.
        var leg = record.Legs[index];

        if (PlusPayCodeMap.Is(p.Status, "SUCCESS"))
        {
            leg.State = PlusPayLegState.Success;
            leg.Rrn = p.Rrn;
            // Invoice fields are overwritten only with non-blank values, so a later leg without
            // invoice data keeps the values an earlier leg set.
            if (!string.IsNullOrWhiteSpace(p.InvoiceNumber)) record.InvoiceNumber = p.InvoiceNumber;
            if (!string.IsNullOrWhiteSpace(p.InvoiceEttn)) record.InvoiceEttn = p.InvoiceEttn;
            if (!string.IsNullOrWhiteSpace(p.InvoiceType)) record.InvoiceType = p.InvoiceType;
            if (!string.IsNullOrWhiteSpace(p.InvoiceUrl)) record.InvoiceUrl = p.InvoiceUrl;
            record.Detail = p.Describe();
            SaveQuietly(record);
            return new LegResult(LegVerdict.Success, p, null, p.Describe());
        }

        if (PlusPayCodeMap.Is(p.Status, "FAIL"))
        {
            // Failed makes ContinueAsync start this leg again on a later run.
            leg.State = PlusPayLegState.Failed;
            SaveQuietly(record);
            return new LegResult(LegVerdict.Declined, p, new FiscalError(
                FiscalErrorKind.Declined,
                "PLUSPAY_CARD_DECLINED",
                "PlusPay cihazında ödeme başarısız oldu (kart reddedildi / işlem tamamlanamadı); para çekilmedi, mali belge kesilmedi.",
                p.Describe(),
                Condition: FiscalCondition.NoFunds), p.Describe());
        }

        if (PlusPayCodeMap.Is(p.Status, "CANCEL"))
        {
            leg.State = PlusPayLegState.Failed;
            SaveQuietly(record);
            return new LegResult(LegVerdict.CancelledOnDevice, p, new FiscalError(
                FiscalErrorKind.Cancelled,
                "PLUSPAY_CANCELLED_ON_DEVICE",
                "Ödeme PlusPay cihazında iptal edildi; mali belge kesilmedi.",
                p.Describe(),
                Condition: FiscalCondition.Cancelled), p.Describe());
        }

        // A refund is reported as Conflict; ContinueAsync then stores the Conflict state.
        if (PlusPayCodeMap.Is(p.Status, "REFUND"))
        {
            return new LegResult(LegVerdict.Conflict, p, UnknownOutcome(
                "PLUSPAY_CONFLICT",
                "PlusPay işlemi beklenmedik biçimde İADE durumunda; belge kesilmiş ve iade edilmiş olabilir. PlusPay panelini kontrol edin.",
                p.Describe()), "iade durumu: " + p.Describe());
        }

        if (PlusPayCodeMap.Is(p.Status, "NOT_RESPONSE"))
        {
            // Cihaz/banka yanıt vermedi: ödeme alındı mı BİLİNMİYOR
            return new LegResult(LegVerdict.Unknown, p, UnknownOutcome(
                "PLUSPAY_NO_RESPONSE",
                "PlusPay cihazından/bankadan yanıt alınamadı; ödemenin sonucu bilinmiyor. Cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın.",
                p.Describe()), p.Describe());
        }

        return null; // henüz bekliyor
    }

    /// <summary>
    /// Tüm parçalar başarılı: siparişin kapandığını (kalan 0, ödenen = toplam) doğrular; fatura
    /// bilgisi henüz yoksa fatura bekleme süresi içinde son başarılı işlemden okumayı dener.
    /// </summary>
    private async Task<FiscalResult<FiscalReceipt>> FinalizeAsync(
        PlusPayOrderRecord record, IReadOnlyList<PlusPayProduct>? products, CancellationToken ct)
    {
        // Polls the order state until it shows full payment or an overpayment, or until
        // SaleResultTimeout passes. Failed reads just continue polling.
        long started = _clock.GetTimestamp();
        string lastDetail = "doğrulama yok";

        while (true)
        {
            var state = await _api.GetOrderStateAsync(record.OrderCode, ct).ConfigureAwait(false);
            if (state.Ok)
            {
                var s = state.Value!;
                lastDetail = s.Describe();

                // Overpayment is checked first and is final: the record becomes Conflict and no
                // receipt is built.
                if (s.TotalPaidMinor > record.TotalMinor)
                {
                    record.State = PlusPayRecordState.Conflict;
                    record.Detail = "fazla tahsilat: " + lastDetail;
                    SaveQuietly(record);
                    return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                        "PLUSPAY_CONFLICT", "PlusPay sipariş tutarından FAZLA tahsilat gösteriyor; PlusPay panelinden doğrulayın.", lastDetail));
                }

                // Closed means nothing is due and the paid amount equals our total exactly, for
                // example total 10000, paid 10000, due 0.
                if (s.AmountDueMinor == 0 && s.TotalPaidMinor == record.TotalMinor)
                {
                    bool hasInvoice = !string.IsNullOrWhiteSpace(record.InvoiceNumber) || !string.IsNullOrWhiteSpace(record.InvoiceEttn);
                    // Within InvoiceGrace the invoice fields are fetched again on each poll; after
                    // it, the sale completes even without invoice data.
                    if (!hasInvoice && _clock.GetElapsedTime(started) < _options.InvoiceGrace)
                    {
                        await RefreshInvoiceAsync(record, ct).ConfigureAwait(false);
                        hasInvoice = !string.IsNullOrWhiteSpace(record.InvoiceNumber) || !string.IsNullOrWhiteSpace(record.InvoiceEttn);
                    }

                    if (hasInvoice || _clock.GetElapsedTime(started) >= _options.InvoiceGrace)
                    {
                        // MarkCompleted saves the invoice data fetched by RefreshInvoiceAsync,
                        // which does not save by itself.
                        var completed = MarkCompleted(record, lastDetail);
                        return FiscalResult<FiscalReceipt>.Ok(BuildReceipt(completed, products));
                    }
                }
            }

            if (_clock.GetElapsedTime(started) >= _options.SaleResultTimeout)
                break;

            try { await _delay(_options.PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        // A timeout here leaves the record in its current unresolved state; recovery can later
        // complete it from the order state.
        return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
            "PLUSPAY_RESULT_UNKNOWN",
            "PlusPay tahsilatı başarılı gösterdi ama sipariş kapanışı (kalan tutar 0) doğrulanamadı; durumu kurtarma ile belirlenecek.",
            lastDetail));
    }

    private async Task RefreshInvoiceAsync(PlusPayOrderRecord record, CancellationToken ct)
    {
        // Uses the id of the last successful leg; when there is none, a null id is passed.
        string? transactionId = record.Legs.LastOrDefault(l => l.State == PlusPayLegState.Success)?.TransactionId;
        var result = await _api.GetPaymentResultAsync(record.OrderCode, transactionId, ct).ConfigureAwait(false);
        // A failed read leaves the record unchanged, and the caller tries again on its next poll.
        if (!result.Ok) return;
        var p = result.Value!;
        if (!string.IsNullOrWhiteSpace(p.InvoiceNumber)) record.InvoiceNumber = p.InvoiceNumber;
        if (!string.IsNullOrWhiteSpace(p.InvoiceEttn)) record.InvoiceEttn = p.InvoiceEttn;
        if (!string.IsNullOrWhiteSpace(p.InvoiceType)) record.InvoiceType = p.InvoiceType;
        if (!string.IsNullOrWhiteSpace(p.InvoiceUrl)) record.InvoiceUrl = p.InvoiceUrl;
    }

    private PlusPayOrderRecord MarkCompleted(PlusPayOrderRecord record, string detail)
    {
        // Completed also stamps ResolvedUtc, which BuildReceipt uses as the issue time.
        record.State = PlusPayRecordState.Completed;
        record.ResolvedUtc = _clock.GetUtcNow();
        record.Detail = detail;
        return SaveQuietly(record);
    }

    private async Task<FiscalError> AbandonUnpaidAsync(PlusPayOrderRecord record, PlusPayRecordState finalState, FiscalError error, CancellationToken ct)
    {
        // Para alınmamış: siparişi sonlandır
        var cancel = await _api.CancelOrderAsync(record.OrderCode, ct).ConfigureAwait(false);
        // The state is set whether or not the cancel succeeded; a failed cancel shows up only in
        // Detail.
        record.State = finalState;
        record.ResolvedUtc = _clock.GetUtcNow();
        record.Detail = error.Code + (cancel.Ok ? " · sipariş iptal edildi" : " · sipariş iptali başarısız: " + cancel.Describe());
        SaveQuietly(record);
        return error;
    }

    private FiscalError PartialCollected(PlusPayOrderRecord record, int failedIndex, string? detail)
    {
        // Sums successful legs only. For example, legs of 6000 Success and 4000 Failed give 6000.
        long collected = record.Legs.Where(l => l.State == PlusPayLegState.Success).Sum(l => l.AmountMinor);
        record.Detail = $"bacak {failedIndex + 1} alınamadı, tahsil edilen {collected}: {detail}";
        SaveQuietly(record);
        // The user text shows the collected amount with two decimals in tr-TR formatting.
        string amount = PlusPayJson.ToLira(collected).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR"));
        // Returned as Unknown so the sale goes to recovery. Only the record's Detail changes here,
        // not its state.
        return UnknownOutcome("PLUSPAY_PARTIAL_COLLECTED",
            $"Parçalı ödemenin bir kısmı ({amount} TL) PlusPay'de tahsil edildi, kalan ödeme alınamadı. Satış kurtarma ile beklemeye alındı; kalan tutarı cihazda tahsil edin ya da alınan ödemeyi PlusPay panelinden iptal edin.",
            record.Detail);
    }

    private FiscalReceipt BuildReceipt(PlusPayOrderRecord record, IReadOnlyList<PlusPayProduct>? products)
    {
        // Belge kimliği tercihi: fatura numarası, yoksa ETTN, yoksa son tahsilat kimliği, yoksa sipariş kodu
        string documentId = FirstNonEmpty(record.InvoiceNumber, record.InvoiceEttn,
            record.Legs.LastOrDefault(l => l.TransactionId != null)?.TransactionId, record.OrderCode);
        // Without products (resume or recovery), the receipt has an empty VAT breakdown.
        var breakdown = products != null ? PlusPayOrderMapper.VatBreakdown(products) : Array.Empty<VatBucket>();
        // The order code is the fiscal reference whichever document id was chosen.
        return new FiscalReceipt(
            FiscalReceiptNo: documentId,
            FiscalReference: record.OrderCode,
            Total: new MoneyMinor(record.TotalMinor),
            VatBreakdown: breakdown,
            IssuedAtUtc: record.ResolvedUtc ?? _clock.GetUtcNow());
    }

    // ------------------------------------------------------------------ iptal

    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // Only forgets the local sale: nothing is sent to the provider, no journal record changes,
        // and a mismatched handle still returns Ok.
        lock (_lock)
        {
            if (_sale != null && _sale.Handle.DeviceTransactionId == handle.DeviceTransactionId)
                _sale = null;
        }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <remarks>
    /// Yalnız bu kasanın tahsilat bekleyen kayıtları sorgulanır; PlusPay'de hâlâ açık olan ilk
    /// sipariş süren belge sayılır.
    /// </remarks>
    public async Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct)
    {
        // Returns the first Collecting record of this serial whose order the provider still shows
        // as open. NotFound orders are skipped, and any other read failure fails the whole call.
        var configError = ConfigurationError();
        if (configError != null) return FiscalResult<ActiveFiscalDocument?>.Fail(configError);

        foreach (var record in _journal.Unresolved(_options.SerialNo))
        {
            if (record.State != PlusPayRecordState.Collecting) continue;

            var state = await _api.GetOrderStateAsync(record.OrderCode, ct).ConfigureAwait(false);
            if (state.Outcome == PlusPayCallOutcome.NotFound) continue;
            if (!state.Ok)
            {
                return FiscalResult<ActiveFiscalDocument?>.Fail(ReadFailure(state, "sipariş"));
            }

            if (IsOpen(record, state.Value!)) return FiscalResult<ActiveFiscalDocument?>.Ok(ToActiveDocument(record));
        }

        return FiscalResult<ActiveFiscalDocument?>.Ok(null);
    }

    /// <summary>Verilen işleme ait sipariş PlusPay'de hâlâ açıksa süren belge olarak döner.</summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct)
    {
        // Asks the provider even when the journal has no record. In that case a bare record with
        // no legs is used, so only the provider's state decides.
        string code = PlusPayOrderMapper.CodeFor(deviceTransactionId);
        var record = _journal.Find(code);
        var state = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        if (state.Outcome == PlusPayCallOutcome.NotFound) return FiscalResult<ActiveFiscalDocument?>.Ok(null);
        if (!state.Ok) return FiscalResult<ActiveFiscalDocument?>.Fail(ReadFailure(state, "sipariş"));

        var known = record ?? new PlusPayOrderRecord
        {
            OrderCode = code,
            DeviceTransactionId = deviceTransactionId,
            SerialNo = _options.SerialNo,
        };
        return FiscalResult<ActiveFiscalDocument?>.Ok(IsOpen(known, state.Value!) ? ToActiveDocument(known) : null);
    }

    /// <summary>
    /// Sipariş ödenmemiş, kapanmamış ve bekleyen bir tahsilatı ya da bu kasanın başlattığı bir
    /// parçası varsa açıktır.
    /// </summary>
    private static bool IsOpen(PlusPayOrderRecord record, PlusPayOrderState state)
    {
        // Any paid amount or a SUCCESS order status means closed, even if a transaction is still
        // waiting.
        if (PlusPayCodeMap.Is(state.OrderStatus, "SUCCESS") || state.TotalPaidMinor > 0) return false;
        if (PlusPayCodeMap.Is(state.OrderStatus, "CANCEL")) return false;
        // A waiting transaction makes the order open. Without one, it is open only while one of
        // our own legs has a start in flight.
        if (state.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "WAITING"))) return true;

        // Bu kasanın start gönderdiği ama bekleyen işlem görünmeyen parça da açık sayılır
        return record.Legs.Any(l => l.State is PlusPayLegState.Starting or PlusPayLegState.StartUncertain);
    }

    /// <summary>
    /// The document id is the order code. When the record has no transaction id, one is derived
    /// back from the code.
    /// </summary>
    private static ActiveFiscalDocument ToActiveDocument(PlusPayOrderRecord record) => new(
        record.OrderCode,
        PrintStarted: false,
        DocumentTime: null,
        CollectedEft: Array.Empty<MoneyMinor>(),
        DeviceTransactionId: string.IsNullOrEmpty(record.DeviceTransactionId)
            ? PlusPayOrderMapper.TransactionIdFromCode(record.OrderCode)
            : record.DeviceTransactionId);

    /// <remarks>
    /// Ödeme alınmışsa iptal edilmez; bekleyen tahsilatlar ve sipariş iptal edildikten sonra
    /// son durum bir kez daha okunur.
    /// </remarks>
    public async Task<FiscalResult<FiscalCancelInfo>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        // Cancels the single in-progress order found by GetActiveDocumentAsync. The order is read
        // again right before cancelling, because money may have arrived since.
        var doc = await GetActiveDocumentAsync(ct).ConfigureAwait(false);
        if (!doc.IsSuccess) return FiscalResult<FiscalCancelInfo>.Fail(doc.Error!);

        // With no open document and nothing being sent, there is nothing to cancel, and Ok with
        // null is returned.
        if (doc.Value == null)
        {
            // Gönderilmekte olan sipariş varsa "iptal edildi" denmez
            var pendingSend = _journal.Unresolved(_options.SerialNo)
                .FirstOrDefault(r => r.State == PlusPayRecordState.Sending);
            if (pendingSend != null)
                return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                    FiscalErrorKind.Blocked, "PLUSPAY_ORDER_IN_FLIGHT",
                    "PlusPay siparişi gönderiliyor; birkaç saniye sonra tekrar deneyin.", "code=" + pendingSend.OrderCode,
                    Condition: FiscalCondition.OperationInProgress));

            return FiscalResult<FiscalCancelInfo>.Ok(null);
        }

        string code = doc.Value.DocumentId;
        // Without a journal record, a Collecting one is built so that the outcome below can be
        // saved.
        var record = _journal.Find(code) ?? new PlusPayOrderRecord
        {
            OrderCode = code,
            DeviceTransactionId = doc.Value.DeviceTransactionId ?? string.Empty,
            SerialNo = _options.SerialNo,
            State = PlusPayRecordState.Collecting,
            CreatedUtc = _clock.GetUtcNow(),
        };

        var before = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        if (!before.Ok) return FiscalResult<FiscalCancelInfo>.Fail(ReadFailure(before, "sipariş"));

        // Any paid amount or SUCCESS transaction stops the cancel and reports the sale as already
        // completed.
        if (before.Value!.TotalPaidMinor > 0 || before.Value.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "SUCCESS")))
            return FiscalResult<FiscalCancelInfo>.Fail(new FiscalError(
                FiscalErrorKind.Declined, "PLUSPAY_ALREADY_PAID",
                "Bu siparişin ödemesi PlusPay'de alınmış; iptal edilemez. Satış tamamlanacak.", before.Value.Describe(),
                Condition: FiscalCondition.AlreadyCompleted));

        // Bekleyen tahsilatları tek tek iptal et
        foreach (var tx in before.Value.Transactions.Where(t => t.Id != null && PlusPayCodeMap.Is(t.Status, "WAITING")))
        {
            // Waiting transactions are cancelled one by one. Their results are not checked; the
            // order cancel below decides the outcome.
            await _api.CancelPaymentAsync(code, new PlusPayCancelRequest
            {
                TransactionId = tx.Id!,
                SerialNo = _options.SerialNo,
                Note = "Kasadan iptal",
            }, ct).ConfigureAwait(false);
        }

        var cancel = await _api.CancelOrderAsync(code, ct).ConfigureAwait(false);
        // A Rejected order cancel is reported as a payment still running on the terminal; other
        // failures go through ReadFailure.
        if (!cancel.Ok)
            return FiscalResult<FiscalCancelInfo>.Fail(cancel.Outcome == PlusPayCallOutcome.Rejected
                ? new FiscalError(FiscalErrorKind.Blocked, "PLUSPAY_PAYMENT_IN_PROGRESS",
                    "PlusPay siparişi iptal edilemedi" + (cancel.Message == null ? "" : " (" + cancel.Message + ")")
                    + ". Ödeme cihazda sürüyor olabilir; cihaz ekranından iptal edin.", cancel.Describe(),
                    Condition: FiscalCondition.OperationInProgress)
                : ReadFailure(cancel, "sipariş iptali"));

        // Kısa süre sonra son duruma bak: ödeme arada gelmişse iptal tamamlandı sayılmaz
        try { await _delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // A cancelled wait still leads to this read.
        var after = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        // Only a readable state showing money stops the Abandoned close and marks the record
        // Conflict.
        if (after.Ok && (after.Value!.TotalPaidMinor > 0 || after.Value.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "SUCCESS"))))
        {
            record.State = PlusPayRecordState.Conflict;
            record.Detail = "iptal sırasında başarılı ödeme: " + after.Value.Describe();
            SaveQuietly(record);
            return FiscalResult<FiscalCancelInfo>.Fail(UnknownOutcome(
                "PLUSPAY_CONFLICT", "İptal sırasında PlusPay'de ödeme alınmış görünüyor; satış kurtarma ile doğrulanacak.", record.Detail));
        }

        // Abandoned is the state AwaitLegAsync reads from the journal to end a running sale as
        // CancelledByCashier.
        record.State = PlusPayRecordState.Abandoned;
        record.ResolvedUtc = _clock.GetUtcNow();
        // A false cancel result is recorded as the order being already cancelled or missing.
        record.Detail = cancel.Value ? "sipariş iptal edildi" : "sipariş zaten iptal/yok";
        SaveQuietly(record);
        return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo("CANCELLED", null));
    }

    /// <summary>
    /// Yarıda kalan satışın sonucunu işlem kaydı ve PlusPay sipariş durumundan belirler; ödeme
    /// yoksa ve sonuç artık gelmeyecekse siparişi iptal eder.
    /// </summary>
    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId, string? deviceDocumentId, CancellationToken ct)
    {
        // A document id with the 'MDY-' prefix is used directly as the order code; otherwise the
        // code is derived from the transaction id. The journal is searched by code first, then by
        // transaction id.
        string code = deviceDocumentId is { } c && c.StartsWith("MDY-", StringComparison.Ordinal)
            ? c : PlusPayOrderMapper.CodeFor(deviceTransactionId);
        var record = _journal.Find(code) ?? _journal.FindByTransaction(deviceTransactionId);

        // NotSent and Completed records are answered from the journal alone, before the
        // configuration is checked or the provider is asked.
        if (record?.State == PlusPayRecordState.NotSent)
            return Recovered(FiscalSaleState.NotStarted, null,
                "PlusPay tahsilatı başlatılmadı (sipariş açılamadı / reddedildi); ödeme alınmadı.");
        if (record?.State == PlusPayRecordState.Completed)
            return Recovered(FiscalSaleState.Completed, BuildReceipt(record, null),
                "PlusPay tahsilatı alınmış ve belge kesilmiş.");

        var configError = ConfigurationError();
        // Configuration errors come back as Unknown, keeping the message and code.
        if (configError != null)
            return FiscalResult<RecoveryOutcome>.Fail(UnknownOutcome("PLUSPAY_RESULT_UNREADABLE", configError.UserMessage, configError.Code));

        var read = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        if (read.Outcome == PlusPayCallOutcome.NotFound)
        {
            // If a start was ever sent for an order that is now missing, the result stays
            // Indeterminate; otherwise the record is closed as NotSent.
            if (record != null && record.AnyStartSent)
                return Recovered(FiscalSaleState.Indeterminate, null,
                    "PlusPay siparişi bulunamıyor ama bu kasa tahsilat başlatmıştı; PlusPay panelinden doğrulayın.");

            if (record != null)
            {
                record.State = PlusPayRecordState.NotSent;
                record.ResolvedUtc = _clock.GetUtcNow();
                SaveQuietly(record);
            }
            return Recovered(FiscalSaleState.NotStarted, null, "PlusPay'de bu işleme ait sipariş yok; tahsilat başlatılmamış.");
        }

        if (!read.Ok) return FiscalResult<RecoveryOutcome>.Fail(ReadFailure(read, "sipariş"));

        var order = read.Value!;
        // The stored total wins over the provider's. With no record and no order total, total is 0
        // and the fully paid branch below is skipped.
        long total = record?.TotalMinor ?? order.TotalMinor.GetValueOrDefault();
        long successSum = order.Transactions.Where(t => PlusPayCodeMap.Is(t.Status, "SUCCESS"))
            .Sum(t => t.AmountMinor.GetValueOrDefault());
        // Without a paid total from the provider, paid falls back to the sum of SUCCESS
        // transaction amounts, where a missing amount counts as 0.
        long paid = order.TotalPaidMinor ?? successSum;
        // Declined, Abandoned and Cancelled are the states in which this code closed a record as
        // unpaid.
        bool closedUnpaid = record != null && record.State is PlusPayRecordState.Declined
            or PlusPayRecordState.Abandoned or PlusPayRecordState.Cancelled;

        // Fully paid means, for example, total 10000, due 0 and paid 10000.
        if (total > 0 && order.AmountDueMinor == 0 && paid == total)
        {
            // Money arriving after a close as unpaid is a contradiction: the record becomes
            // Conflict and no receipt is returned.
            if (closedUnpaid)
            {
                record!.State = PlusPayRecordState.Conflict;
                record.Detail = "iptal/vazgeçme SONRASI başarılı tahsilat: " + order.Describe();
                SaveQuietly(record);
                return Recovered(FiscalSaleState.Indeterminate, null,
                    "PlusPay siparişi iptal edildikten sonra ödeme alınmış görünüyor; PlusPay panelinden doğrulayın.");
            }

            // Without a journal record, a record is built from the order so that a receipt can be
            // made.
            var completed = record ?? new PlusPayOrderRecord
            {
                OrderCode = code,
                DeviceTransactionId = deviceTransactionId,
                SerialNo = _options.SerialNo,
                TotalMinor = total,
                CreatedUtc = _clock.GetUtcNow(),
            };
            var success = order.Transactions.LastOrDefault(t => PlusPayCodeMap.Is(t.Status, "SUCCESS"));
            var payment = await _api.GetPaymentResultAsync(code, success?.Id, ct).ConfigureAwait(false);
            // Invoice fields are filled only where they are still null, so existing journal values
            // are kept.
            if (payment != null && payment.Ok && payment.Value is { } p)
            {
                completed.InvoiceNumber ??= p.InvoiceNumber;
                completed.InvoiceEttn ??= p.InvoiceEttn;
                completed.InvoiceType ??= p.InvoiceType;
                completed.InvoiceUrl ??= p.InvoiceUrl;
            }

            // Every leg is marked Success to match the closed order, including legs the journal
            // had not seen succeed.
            foreach (var leg in completed.Legs)
                leg.State = PlusPayLegState.Success;
            completed = MarkCompleted(completed, order.Describe());
            return Recovered(FiscalSaleState.Completed, BuildReceipt(completed, null),
                "PlusPay tahsilatı alınmış (belge " + (completed.InvoiceNumber ?? completed.InvoiceEttn ?? "-") + ").");
        }

        // An overpaid order is left Indeterminate, and the record is not touched.
        if (paid > total && total > 0)
            return Recovered(FiscalSaleState.Indeterminate, null,
                "PlusPay sipariş tutarından fazla tahsilat gösteriyor: " + order.Describe());

        // An unpaid order that this code had already closed is reported as Cancelled without
        // sending a new cancel.
        if (closedUnpaid && paid == 0)
            return Recovered(FiscalSaleState.Cancelled, null, record!.State == PlusPayRecordState.Abandoned
                ? "PlusPay tahsilatı kasadan iptal edildi; ödeme alınmadı."
                : "PlusPay ödemesi alınmadı (reddedildi / cihazda iptal edildi).");

        // Any waiting transaction keeps the outcome open.
        if (order.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "WAITING")))
            return Recovered(FiscalSaleState.Indeterminate, null, "PlusPay cihazında ödeme hâlâ bekleniyor.");

        // Some money but not all is left for the operator to settle.
        if (paid > 0)
            return Recovered(FiscalSaleState.Indeterminate, null,
                $"PlusPay siparişinin bir kısmı tahsil edilmiş ({paid} / {total} kuruş); kalan tutarı cihazda tahsil edin ya da alınan ödemeyi panelden iptal edin.");

        // Sonuç hâlâ gelebilir: bekleme süresi dolmadan sipariş iptal edilmez
        bool mayStillArrive = order.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "NOT_RESPONSE"))
                              || (order.Transactions.Count == 0 && record != null && record.AnyStartSent);
        // Quiet time runs from the record's last activity. Without a record it equals
        // AbsentResolveAfter exactly, so the check below lets the cancel go ahead. For example,
        // last activity 4 min ago with a 10 min limit reports a pending result, while 12 min ago
        // goes on to cancel.
        TimeSpan quiet = _clock.GetUtcNow() - (record?.LastActivityUtc ?? _clock.GetUtcNow() - _options.AbsentResolveAfter);
        if (mayStillArrive && quiet < _options.AbsentResolveAfter)
            return Recovered(FiscalSaleState.Indeterminate, null,
                $"PlusPay sonucu henüz kesinleşmedi ({(int)quiet.TotalMinutes} dk; {(int)_options.AbsentResolveAfter.TotalMinutes} dk beklenir). {order.Describe()}");

        // Reached only with nothing paid, nothing waiting and no result still expected, so the
        // order is cancelled.
        var cancel = await _api.CancelOrderAsync(code, ct).ConfigureAwait(false);
        if (!cancel.Ok)
            return Recovered(FiscalSaleState.Indeterminate, null, "PlusPay siparişi iptal edilemedi: " + cancel.Describe());

        // The order is read again after the cancel; only a readable state showing money turns the
        // outcome into Conflict.
        var after = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        if (after.Ok && (after.Value!.TotalPaidMinor > 0 || after.Value.Transactions.Any(t => PlusPayCodeMap.Is(t.Status, "SUCCESS"))))
        {
            if (record != null)
            {
                record.State = PlusPayRecordState.Conflict;
                record.Detail = "iptal sırasında başarılı tahsilat: " + after.Value.Describe();
                SaveQuietly(record);
            }
            return Recovered(FiscalSaleState.Indeterminate, null,
                "İptal sırasında PlusPay'de ödeme görünmeye başladı; panelden doğrulayın.");
        }

        if (record != null)
        {
            // Cancelled is the state written by recovery, as distinct from Declined (set in
            // ContinueAsync) and Abandoned (set by a cashier cancel).
            record.State = PlusPayRecordState.Cancelled;
            record.ResolvedUtc = _clock.GetUtcNow();
            record.Detail = "kurtarma: ödeme yok, sipariş iptal edildi · " + order.Describe();
            SaveQuietly(record);
        }
        return Recovered(FiscalSaleState.Cancelled, null,
            "PlusPay siparişi ödenmeden kapandı (başarılı tahsilat yok); sipariş iptal edildi, mali belge kesilmedi.");
    }

    private static FiscalResult<RecoveryOutcome> Recovered(FiscalSaleState state, FiscalReceipt? receipt, string explanation) =>
        FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(state, receipt, explanation));

    /// <remarks>
    /// Siparişteki başarılı tahsilatlar iptal edilir; iptal, hedeflenen işlemlerin hiçbiri artık
    /// başarılı görünmediğinde tamamlanmış sayılır.
    /// </remarks>
    public async Task<FiscalResult<FiscalCancelInfo>> CancelCompletedSaleAsync(
        string deviceTransactionId, string? deviceDocumentId, CancellationToken ct)
    {
        // Cancels stop at the first failure, and earlier cancels stay in place. The outcome is
        // never written to the journal.
        var configError = ConfigurationError();
        if (configError != null) return FiscalResult<FiscalCancelInfo>.Fail(configError);

        // Uses the same code selection as recovery, but the journal is not consulted.
        string code = deviceDocumentId is { } c && c.StartsWith("MDY-", StringComparison.Ordinal)
            ? c : PlusPayOrderMapper.CodeFor(deviceTransactionId);
        var state = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
        if (!state.Ok) return FiscalResult<FiscalCancelInfo>.Fail(ReadFailure(state, "sipariş"));

        var targets = state.Value!.Transactions
            .Where(t => t.Id != null && PlusPayCodeMap.Is(t.Status, "SUCCESS")).ToList();
        // With no SUCCESS transaction, the call succeeds only when the paid total is zero or
        // missing.
        if (targets.Count == 0)
            // Daha önce iptal edilmiş olabilir: bakiye 0 ise durum tamam
            return state.Value.TotalPaidMinor.GetValueOrDefault() == 0
                ? FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo("CANCELLED", null))
                : FiscalResult<FiscalCancelInfo>.Fail(UnknownOutcome(
                    "PLUSPAY_RESULT_UNKNOWN", "PlusPay siparişinde iptal edilecek başarılı işlem bulunamadı ama tahsilat görünüyor; panelden kontrol edin.",
                    state.Value.Describe()));

        foreach (var tx in targets)
        {
            var result = await _api.CancelPaymentAsync(code, new PlusPayCancelRequest
            {
                TransactionId = tx.Id!,
                SerialNo = _options.SerialNo,
                Note = "DrabenoPOS satış iptali",
            }, ct).ConfigureAwait(false);
            if (!result.Ok)
            {
                // NotFound and Rejected mean the provider refused the void; ServerError and
                // Indeterminate leave it unknown whether it happened; anything else goes through
                // ReadFailure.
                FiscalError error = result.Outcome switch
                {
                    PlusPayCallOutcome.NotFound or PlusPayCallOutcome.Rejected => new FiscalError(
                        FiscalErrorKind.Declined, "PLUSPAY_CANCEL_REJECTED",
                        "PlusPay tahsilat iptalini kabul etmedi" + (string.IsNullOrWhiteSpace(result.Message) ? "." : ": " + result.Message)
                        + " Gün sonu alınmışsa iade PlusPay panelinden / cihazdan yapılır.", result.Describe(),
                        Condition: FiscalCondition.InvalidRequest),
                    PlusPayCallOutcome.ServerError or PlusPayCallOutcome.Indeterminate =>
                        UnknownOutcome("PLUSPAY_RESULT_UNKNOWN",
                                "PlusPay iptal isteğine yanıt vermedi; iptalin gerçekleşip gerçekleşmediğini PlusPay panelinden kontrol edin.", result.Describe()),
                    _ => ReadFailure(result, "iptal"),
                };
                return FiscalResult<FiscalCancelInfo>.Fail(error);
            }
        }

        long started = _clock.GetTimestamp();
        string lastDetail = string.Empty;
        // The condition is tested first, so a zero SaleResultTimeout skips polling and returns
        // Unknown.
        while (_clock.GetElapsedTime(started) < _options.SaleResultTimeout)
        {
            var after = await _api.GetOrderStateAsync(code, ct).ConfigureAwait(false);
            if (after.Ok)
            {
                // Success requires only that no targeted id still shows SUCCESS; transactions that
                // were not targeted are ignored.
                lastDetail = after.Value!.Describe();
                // Hedeflenen işlemlerden hiçbiri artık BAŞARILI değil: iptal kabul edildi
                if (!after.Value.Transactions.Any(t => t.Id != null && targets.Any(x => x.Id == t.Id)
                        && PlusPayCodeMap.Is(t.Status, "SUCCESS")))
                {
                    return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo("CANCELLED", null));
                }
            }

            try { await _delay(_options.PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        return FiscalResult<FiscalCancelInfo>.Fail(UnknownOutcome(
            "PLUSPAY_RESULT_UNKNOWN",
            "PlusPay iptal isteğini aldı ama işlem hâlâ başarılı görünüyor; iptal cihazda onay bekliyor olabilir. PlusPay panelinden kontrol edin.",
            lastDetail));
    }

    // ------------------------------------------------------------------ rapor

    public async Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct)
    {
        // Runs the provider's end of day for this serial; a false result is reported as declined.
        var configError = ConfigurationError();
        if (configError != null) return FiscalResult<ReportResult>.Fail(configError);

        var result = await _api.EndOfDayAsync(_options.SerialNo, ct).ConfigureAwait(false);
        if (!result.Ok) return FiscalResult<ReportResult>.Fail(ReadFailure(result, "gün sonu"));
        if (!result.Value) return FiscalResult<ReportResult>.Fail(new FiscalError(
            FiscalErrorKind.Declined, "PLUSPAY_REQUEST_INVALID",
            "PlusPay gün sonu işlemi tamamlanmadı; cihaz ekranını kontrol edin.", result.Describe(),
            Condition: FiscalCondition.InvalidRequest));

        var now = _clock.GetUtcNow();
        // The report number is the current time shifted by a fixed +3 h offset and formatted as
        // yyyyMMdd-HHmm, so 21:30 UTC is stamped 00:30 of the next date. The total is always zero,
        // as no totals are read.
        return FiscalResult<ReportResult>.Ok(new ReportResult(
            ReportNo: "EOD-" + now.ToOffset(TimeSpan.FromHours(3)).ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture),
            PrintedAtUtc: now,
            Total: MoneyMinor.Zero));
    }

    /// <summary>
    /// Refunds, the last-receipt and last-transaction queries and the X report fail at once without
    /// contacting the provider.
    /// </summary>
    public Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
    {
        return Task.FromResult(FiscalResult<FiscalReceipt>.Fail(Unsupported(
            "Kısmi iade PlusPay entegrasyonunda henüz yok; iadeyi PlusPay panelinden (BOSS+) ya da cihazdan yapın.")));
    }

    public Task<FiscalResult<FiscalReceipt?>> GetLastReceiptAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt?>.Fail(Unsupported("PlusPay API'sinde son belgeyi sorgulama çağrısı yok.")));

    public Task<FiscalResult<FiscalTransactionSnapshot?>> GetLastTransactionAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalTransactionSnapshot?>.Fail(Unsupported("PlusPay API'sinde son işlemi sorgulama çağrısı yok.")));

    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<ReportResult>.Fail(Unsupported("PlusPay'de X raporu yok; günlük tahsilat raporunu PlusPay panelinden (BOSS+) alın.")));

    // ------------------------------------------------------------------ yardımcılar

    private SaleState? RequireSale(FiscalSaleHandle handle, out FiscalError? error)
    {
        // Must be called under `_lock`. Fails when no sale is open or the handle belongs to
        // another transaction id.
        if (_sale == null || _sale.Handle.DeviceTransactionId != handle.DeviceTransactionId)
        {
            error = new FiscalError(
                FiscalErrorKind.InvalidRequest, "PLUSPAY_REQUEST_INVALID",
                "Açık PlusPay satışı yok.", "BeginFiscalSale çağrılmadan kalem/ödeme/tamamlama istendi",
                Condition: FiscalCondition.InvalidRequest);
            return null;
        }

        error = null;
        return _sale;
    }

    /// <summary>
    /// Write failures are swallowed and the unsaved instance is returned, so after the first
    /// durable save the sale carries on even when the journal cannot be written.
    /// </summary>
    private PlusPayOrderRecord SaveQuietly(PlusPayOrderRecord record)
    {
        try { return _journal.Save(record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return record; }
    }

    /// <summary>
    /// Missing settings are checked before the sandbox rule, so an incomplete sandbox setup reports
    /// the missing settings first.
    /// </summary>
    private FiscalError? ConfigurationError()
    {
        var missing = _options.MissingConfiguration();
        if (missing != null)
        {
            return new FiscalError(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_NOT_CONFIGURED",
                missing + " Ayarlar ▸ Mali Cihaz'dan PlusPay bilgilerini tamamlayın.", missing,
                Condition: FiscalCondition.InvalidRequest);
        }

        // The sandbox is blocked unless AllowSandbox is set, since documents issued there are not
        // real fiscal documents.
        if (_options.IsSandbox && !_options.AllowSandbox)
        {
            return new FiscalError(FiscalErrorKind.InvariantViolation, "PLUSPAY_SANDBOX",
                "PlusPay TEST ortamına bağlısınız; burada kesilen belgeler gerçek mali belge DEĞİLDİR. Canlı kullanım için üretim ortamını ve canlı anahtarları girin.",
                "Fiscal:PlusPay:Environment test ve AllowSandbox kapalı",
                Condition: FiscalCondition.InvalidRequest);
        }

        return null;
    }

    /// <summary>
    /// Exposes only the exception type and message in the technical detail.
    /// </summary>
    private static FiscalError JournalError(Exception ex) =>
        new(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_JOURNAL",
            "PlusPay işlem kaydı diske yazılamadı; tahsilat başlatılmadı. Teknik servise başvurun.", ex.GetType().Name + ": " + ex.Message,
            Condition: FiscalCondition.InvalidRequest);

    /// <summary>
    /// Maps a failed call to a user error: Unauthorized becomes an auth error, RateLimited becomes
    /// blocked, NotFound/Conflict/Rejected become an invalid request, and anything else becomes
    /// unreachable. `what` names the request in the message.
    /// </summary>
    private static FiscalError ReadFailure<T>(PlusPayCall<T> call, string what) => call.Outcome switch
    {
        PlusPayCallOutcome.Unauthorized => new FiscalError(FiscalErrorKind.NotConfigured, "PLUSPAY_AUTH",
            "PlusPay anahtarları reddedildi" + (string.IsNullOrWhiteSpace(call.Message) ? "." : " (" + call.Message + ").")
            + " Ayarlar ▸ Mali Cihaz'da PlusPay API anahtarını ve gizli anahtarı kontrol edin.", call.Describe(),
            Condition: FiscalCondition.AuthFailure),
        PlusPayCallOutcome.RateLimited => new FiscalError(FiscalErrorKind.Blocked, "PLUSPAY_RATE_LIMITED",
            "PlusPay istek sınırı aşıldı; birkaç saniye sonra yeniden deneyin.", call.Describe(),
            Condition: FiscalCondition.OperationInProgress),
        PlusPayCallOutcome.NotFound or PlusPayCallOutcome.Conflict or PlusPayCallOutcome.Rejected =>
            new FiscalError(FiscalErrorKind.InvalidRequest, "PLUSPAY_REQUEST_INVALID",
                "PlusPay " + what + " isteğini kabul etmedi" + (string.IsNullOrWhiteSpace(call.Message) ? "." : ": " + call.Message), call.Describe(),
                Condition: FiscalCondition.InvalidRequest),
        _ => new FiscalError(FiscalErrorKind.ProviderUnavailable, "PLUSPAY_UNREACHABLE",
            "PlusPay sunucusuna ulaşılamıyor. İnternet bağlantısını kontrol edin; sürerse teknik servise başvurun.", call.Describe(),
            Condition: FiscalCondition.ConnectionFailed),
    };

    /// <summary>
    /// Transport-type outcomes defer to ReadFailure. For real rejections, the provider message is
    /// scanned for tax or amount wording to choose between a VAT code, a total code and a generic
    /// code.
    /// </summary>
    private static FiscalError MapRejection<T>(PlusPayCall<T> call, string what)
    {
        if (call.Outcome is PlusPayCallOutcome.NotReached or PlusPayCallOutcome.ServerError or PlusPayCallOutcome.RateLimited)
            return ReadFailure(call, what);

        // İstek açıkça reddedildi (4xx/validasyon)
        bool vat = call.Message is { } m && (m.Contains("Muafiyet", StringComparison.OrdinalIgnoreCase)
                                             || m.Contains("KDV", StringComparison.OrdinalIgnoreCase)
                                             || m.Contains("vergi oran", StringComparison.OrdinalIgnoreCase));
        // VAT wording takes precedence over amount wording when both appear.
        bool amount = call.Message is { } a && a.Contains("tutar", StringComparison.OrdinalIgnoreCase);
        return new FiscalError(FiscalErrorKind.Declined,
            vat ? "PLUSPAY_VAT_UNSUPPORTED" : amount ? "PLUSPAY_TOTAL_MISMATCH" : "PLUSPAY_REQUEST_INVALID",
            "PlusPay " + what + " isteğini kabul etmedi; mali belge kesilmedi." + (call.Message == null ? string.Empty : " (" + call.Message + ")"),
            call.Describe(),
            Condition: vat ? FiscalCondition.VatRateDisabled : amount ? FiscalCondition.TotalMismatch : FiscalCondition.InvalidRequest);
    }

    private static FiscalError CashierCancelled(PlusPayOrderRecord record) => new(
        FiscalErrorKind.Cancelled, "PLUSPAY_CANCELLED_BY_CASHIER",
        "PlusPay tahsilatı kasadan iptal edildi; mali belge kesilmedi.", "code=" + record.OrderCode,
        Condition: FiscalCondition.Cancelled);

    /// <summary>
    /// Every unclear outcome uses the Unknown kind and condition; when no detail is given, the code
    /// itself is used as detail.
    /// </summary>
    private static FiscalError UnknownOutcome(string code, string userMessage, string? detail) => new(
        FiscalErrorKind.Unknown, code, userMessage, detail ?? code,
        Condition: FiscalCondition.Unknown);

    private static FiscalError Unreadable(string detail) => UnknownOutcome("PLUSPAY_RESULT_UNREADABLE",
        "PlusPay'e ulaşılamıyor; ödemenin sonucu bilinmiyor. Cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın.", detail);

    private static FiscalError TotalMismatch(string message, string detail) => new(
        FiscalErrorKind.Declined, "PLUSPAY_TOTAL_MISMATCH", message, detail,
        Condition: FiscalCondition.TotalMismatch);

    private static FiscalError PaymentUnsupported(string message, string detail) => new(
        FiscalErrorKind.Declined, "PLUSPAY_PAYMENT_UNSUPPORTED", message, detail,
        Condition: FiscalCondition.InvalidRequest);

    private static FiscalError Unsupported(string message) => new(
        FiscalErrorKind.Declined, "PLUSPAY_UNSUPPORTED", message, "desteklenmeyen işlem",
        Condition: FiscalCondition.InvalidRequest);

    /// <summary>
    /// Returns the first non-blank value in argument order.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.First(v => !string.IsNullOrWhiteSpace(v))!;

    /// <summary>
    /// Result of FindDeviceAsync: either Pos or Error is set, not both.
    /// </summary>
    private sealed record DeviceLookup(PlusPayPos? Pos, FiscalError? Error);

    /// <summary>
    /// In-memory sale between Begin and Complete. For a resumed sale Resume is set, and the lists
    /// are not used.
    /// </summary>
    private sealed class SaleState
    {
        public SaleState(FiscalSaleHandle handle, string code, string? customerTaxNumber, PlusPayOrderRecord? resume)
        {
            Handle = handle;
            Code = code;
            CustomerTaxNumber = customerTaxNumber;
            Resume = resume;
        }

        public FiscalSaleHandle Handle { get; }
        public string Code { get; }
        public string? CustomerTaxNumber { get; }
        public PlusPayOrderRecord? Resume { get; }
        public List<FiscalItem> Items { get; } = new();
        /// <summary>
        /// Running sum of all total discounts, in minor units.
        /// </summary>
        public long DiscountMinor { get; set; }
        /// <summary>
        /// Payment legs in the order they were added; CompleteSaleAsync requires their sum to equal
        /// the product total.
        /// </summary>
        public List<PlusPayLeg> Payments { get; } = new();
    }
}
