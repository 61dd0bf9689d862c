/*
 * Drives the fiscal device through IFiscalDevice by keeping the open sale in memory and sending it
 * in a single finalize call. BeginFiscalSaleAsync opens a document on the device and stores its
 * handle. Items, discounts and payments are then collected locally under _lock, checked each time
 * against that handle. CompleteSaleAsync snapshots them, checks the totals, charges split cards
 * with eftInit when needed and posts setDocumentFinalize. Cancel, recovery, lookup and health
 * calls read getstatus and compare its open or recent documents with the id declared at begin.
 * Every network call goes through PostAsync, and a host outside the private LAN ranges stops most
 * of them with HUGIN_HOST_NOT_PRIVATE.
 */
using System.Globalization;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Hugin S1 on the shop's wired LAN, driven over its PC-Link HTTPS interface. A sale opens a document
/// on the device at begin (so its id is known before completion), collects split card payments with
/// eftInit, and prints everything in one setDocumentFinalize.
/// </summary>
public sealed partial class HuginS1PcLinkFiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Also serves as the driver key and tags every reject sample.
    /// </summary>
    public const string ProviderCode = "hugin-s1-pclink";
    /// <summary>
    /// The named client requested from the factory on every call.
    /// </summary>
    public const string HttpClientName = "hugin-s1-pclink";
    /// <summary>
    /// Returned when a document has left the device's recent list. ClassifyCode maps it to
    /// RequiresUserAction.
    /// </summary>
    public const string RecoverOutOfWindowCode = "HUGIN_RECOVER_OUT_OF_WINDOW";

    /// <summary>
    /// These payment type strings go into finalize, and PaymentType picks among them.
    /// </summary>
    private const string Cash = "CASH";
    private const string EftPos = "EFT_POS";
    private const string VoucherPos = "VOUCHER_POS";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly HuginConnectionOptions _options;
    private readonly IFiscalRejectSink _rejectSink;
    private readonly ILogger<HuginS1PcLinkFiscalDevice>? _log;
    /// <summary>
    /// Throttles the large invalid-state log entries, one per interval for each endpoint.
    /// </summary>
    private readonly HuginInvalidStateDiagCadence _invalidStateCadence = new();
    /// <summary>
    /// Decided once at construction. When true, every call that reaches the device returns
    /// HostRejected instead.
    /// </summary>
    private readonly bool _hostRejected;

    /// <summary>
    /// Guards _active and the three lists, which separate calls read and write.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts from the options and is overwritten by getinfo and pairing. Unpairing clears it, and
    /// reject samples carry it.
    /// </summary>
    private string? _serialNumber;
    /// <summary>
    /// The sale begun by this instance. Null means no sale is open, and then GuardActive rejects
    /// adds and completion.
    /// </summary>
    private FiscalSaleHandle? _active;
    private readonly List<HuginFinalizeItem> _activeItems = [];
    private readonly List<FiscalPayment> _activePayments = [];
    private readonly List<HuginFinalizeDiscount> _activeDiscounts = [];

    public HuginS1PcLinkFiscalDevice(
        IHttpClientFactory httpClientFactory,
        HuginConnectionOptions options,
        IFiscalRejectSink? rejectSink = null,
        ILogger<HuginS1PcLinkFiscalDevice>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _rejectSink = rejectSink ?? NullFiscalRejectSink.Instance;
        _log = logger;
        // A blank configured serial counts as unknown.
        _serialNumber = string.IsNullOrWhiteSpace(options.SerialNumber) ? null : options.SerialNumber;
        _hostRejected = !HuginPrivateNetworkGuard.IsPrivateLanHost(options.Host);
    }

    public string DriverKey => ProviderCode;

    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.SaleTransaction
        | FiscalDeviceCapabilities.MultipleVat
        | FiscalDeviceCapabilities.LineDiscount
        | FiscalDeviceCapabilities.TotalDiscount
        | FiscalDeviceCapabilities.PaymentTypes
        | FiscalDeviceCapabilities.DepartmentSales
        | FiscalDeviceCapabilities.Refund
        | FiscalDeviceCapabilities.XReport
        | FiscalDeviceCapabilities.ZReport
        | FiscalDeviceCapabilities.ReceiptLookup
        | FiscalDeviceCapabilities.QueryTransactionState
        | FiscalDeviceCapabilities.FindOpenDocument
        | FiscalDeviceCapabilities.CardPaymentRef
        | FiscalDeviceCapabilities.DocumentIdDeclaredBeforeCompletion
        | (_options.ExternalCardAsCash ? FiscalDeviceCapabilities.ExternalCardAsCash : FiscalDeviceCapabilities.None);

    /// <summary>
    /// Public so codes stored with past errors can be classified later with the same table.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => ClassifyCode(code);

    /// <summary>
    /// Codes without an entry, including null, are Unmapped. Any HUGIN_HTTP_ status counts as
    /// result uncertain, since the device may have acted before answering.
    /// </summary>
    private static FiscalCondition ClassifyCode(string? code) => code switch
    {
        "HUGIN_CONN" => FiscalCondition.NotConnected,
        "HUGIN_TIMEOUT" => FiscalCondition.Timeout,
        "HUGIN_CONN_LOST" or "HUGIN_BAD_RESPONSE" => FiscalCondition.ResultUncertain,
        "HUGIN_HOST_NOT_PRIVATE" or "HUGIN_CERT_MISMATCH" or "HUGIN_SERIAL_MISMATCH" => FiscalCondition.ConfigurationError,
        "HUGIN_VAT_RATE_INVALID" => FiscalCondition.VatRateInvalid,
        "HUGIN_PAYMENT_TOTAL_MISMATCH" or "ERR_TOTAL_MISMATCH" or "ERR_EFT_MISMATCH" or "ERR_ITEM_AMOUNT" => FiscalCondition.TotalMismatch,
        RecoverOutOfWindowCode => FiscalCondition.RequiresUserAction,
        "ERR_NOT_PAIRED" => FiscalCondition.AuthFailed,
        "ERR_INVALID_STATE" => FiscalCondition.InvalidState,
        "ERR_NO_PAPER" => FiscalCondition.OutOfPaper,
        "ERR_DOCUMENT_NOT_CANCELLABLE_AFTER_PRINT_STARTED" => FiscalCondition.NotCancellableAfterPrint,
        "ERR_EFT_DECLINED" => FiscalCondition.CardDeclined,
        _ when code?.StartsWith("HUGIN_HTTP_", StringComparison.Ordinal) == true => FiscalCondition.ResultUncertain,
        _ => FiscalCondition.Unmapped,
    };

    // A till the device does not know yet is initialised too (it is paired right after); its serial is checked at pairing.
    public async Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
    {
        // Any other failure, including a rejected host, is returned unchanged. The placeholder
        // reports model HUGIN_S1, the known serial or "?", and paired as false.
        var info = await GetDeviceInfoAsync(ct);
        return info.Error?.Code == "ERR_NOT_PAIRED"
            ? FiscalResult<DeviceInfo>.Ok(new DeviceInfo("HUGIN_S1", _serialNumber ?? "?", "?", false, DateTimeOffset.UtcNow))
            : info;
    }

    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<PairingInfo>.Fail(HostRejected());
        }

        // The pair reply carries the serial the device reports. The fingerprint seen on that
        // connection is returned with the pairing.
        var paired = await PostAsync<HuginDeviceInfoData>("pair", null, ct);
        if (!paired.IsSuccess)
        {
            return FiscalResult<PairingInfo>.Fail(paired.Error!);
        }

        var serial = paired.Value!.Data?.SerialNumber;
        // An expectedSerial credential takes precedence over the configured serial. When both are
        // blank, any non-empty serial is accepted; otherwise the serials are compared without
        // case.
        var expected = request.Credentials.TryGetValue("expectedSerial", out var given) && !string.IsNullOrWhiteSpace(given)
            ? given
            : _options.SerialNumber;
        // A reply without a serial always fails, even when nothing is expected.
        if (string.IsNullOrWhiteSpace(serial)
            || (!string.IsNullOrWhiteSpace(expected) && !string.Equals(expected, serial, StringComparison.OrdinalIgnoreCase)))
        {
            return FiscalResult<PairingInfo>.Fail(new FiscalError(
                FiscalErrorKind.PairingFailed,
                "HUGIN_SERIAL_MISMATCH",
                "Yazarkasanın bildirdiği sicil numarası kayıtlı olanla uyuşmuyor. Eşleşme başarısız sayıldı.",
                $"beklenen={expected} cihaz={serial}",
                Condition: FiscalCondition.ConfigurationError));
        }

        // The serial is stored only after the check passes, so this path never records a
        // mismatched device.
        _serialNumber = serial;
        return FiscalResult<PairingInfo>.Ok(new PairingInfo(
            $"HUGIN-PAIR-{serial}",
            DateTimeOffset.UtcNow,
            serial,
            paired.Value.ObservedCertificateFingerprint));
    }

    /// <summary>
    /// Only the serial is forgotten locally; the device keeps its list of known POS hardware.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct)
    {
        // No device call is made, so this succeeds even when the device cannot be reached.
        _serialNumber = null;
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        // Healthy only when the device reports READY. The detail names the open document, if there
        // is one.
        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<HealthStatus>.Fail(status.Error!);
        }

        var data = status.Value!;
        return FiscalResult<HealthStatus>.Ok(new HealthStatus(
            data.State == "READY",
            data.State,
            data.ActiveDocument is null ? "Açık belge yok" : "Açık belge: " + data.ActiveDocument.DocumentId,
            DateTimeOffset.UtcNow));
    }

    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<DeviceInfo>.Fail(HostRejected());
        }

        var info = await PostAsync<HuginDeviceInfoData>("getinfo", null, ct);
        if (!info.IsSuccess)
        {
            return FiscalResult<DeviceInfo>.Fail(info.Error!);
        }

        var data = info.Value!.Data;
        // A reply without a serial keeps the previous one. Paired is reported whenever some serial
        // is known, whether it came from the options or an earlier call.
        _serialNumber = data?.SerialNumber ?? _serialNumber;
        return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
            data?.Model ?? "HUGIN_S1",
            _serialNumber ?? "?",
            data?.FirmwareVersion ?? "?",
            _serialNumber is not null,
            DateTimeOffset.UtcNow));
    }

    // ----------------------------------------------------------------- sale

    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<FiscalSaleHandle>.Fail(HostRejected());
        }

        // The document is opened first so its id is in the handle. If opening fails, any earlier
        // active sale is left as it was.
        var opened = await PostAsync<HuginDocumentOpenData>("setDocumentOpen", null, ct);
        if (!opened.IsSuccess)
        {
            return FiscalResult<FiscalSaleHandle>.Fail(opened.Error!);
        }

        // Replacing _active discards what the previous sale had collected, and that sale's handle
        // then fails GuardActive.
        var handle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, DateTimeOffset.UtcNow, opened.Value!.Data!.DocumentId);
        lock (_lock)
        {
            _active = handle;
            _activeItems.Clear();
            _activePayments.Clear();
            _activeDiscounts.Clear();
        }

        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        // The device takes whole VAT percentages only.
        if (item.VatRate.BasisPoints % 100 != 0)
        {
            // For example, 1850 basis points is refused here, while 1800 is sent below as 18.
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.VatRejected,
                "HUGIN_VAT_RATE_INVALID",
                $"\"{item.Name}\" ürününün KDV oranı yazarkasaya gönderilemiyor.",
                $"vatBp={item.VatRate.BasisPoints} tam yüzde değil",
                Condition: FiscalCondition.VatRateInvalid)));
        }

        // The line amount is unit price times quantity, rounded half up. For example, 12.34 TL
        // times 2.5 gives 3085 minor, sent as amount 30.85 with quantity 2.5 and price 12.34.
        var amount = MoneyMath.MultiplyByQuantity(item.UnitPrice, item.Quantity, RoundingMode.HalfUp);
        return AddToActive(handle, _activeItems, new HuginFinalizeItem(
            item.Name, Tl(amount), item.VatRate.BasisPoints / 100, Quantity(item.Quantity), Tl(item.UnitPrice)));
    }

    /// <summary>
    /// A department sale becomes a line named after its department number, with quantity 1 and a
    /// price equal to its amount.
    /// </summary>
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
        => AddToActive(handle, _activeItems, new HuginFinalizeItem(
            $"KISIM {item.DepartmentNo}", Tl(item.Amount), item.VatRate.BasisPoints / 100, "1", Tl(item.Amount)));

    /// <summary>Adds a line or a discount to the open document's lists, once the handle is the active one.</summary>
    private Task<FiscalResult<Unit>> AddToActive<T>(FiscalSaleHandle handle, List<T> list, T value)
    {
        lock (_lock)
        {
            // GuardActive matches on transaction id only, and the check and the add happen under
            // the same lock as begin and clear.
            var guard = GuardActive(handle);
            if (guard is not null)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(guard));
            }

            list.Add(value);
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// The finalize request carries discounts on the document with a note; a line discount is one of
    /// them, noted with its line number.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct)
        => AddToActive(handle, _activeDiscounts, new HuginFinalizeDiscount(Tl(amount), $"Satır {lineNo} indirimi"));

    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
        => AddToActive(handle, _activeDiscounts, new HuginFinalizeDiscount(Tl(amount), "İndirim"));

    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        // Unsupported methods are refused before the active check. One example is a card not
        // collected on the device while ExternalCardAsCash is off.
        if (PaymentType(payment) is null)
        {
            return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(
                FiscalErrorKind.DeviceRejected,
                "HUGIN_PAYMENT_METHOD_NOT_SUPPORTED",
                payment.Method == FiscalPaymentMethod.Card
                    ? "Yazarkasa dışında çekilen kart bu cihazda mali fişe yazılamıyor (harici kart nakit olarak kaydedilmiyor)."
                    : $"Bu ödeme türü ({payment.Method}) Hugin yazarkasada tanımlı değil.",
                $"method={payment.Method} collectOnDevice={payment.CollectOnDevice} externalCardAsCash={_options.ExternalCardAsCash}")));
        }

        lock (_lock)
        {
            var guard = GuardActive(handle);
            if (guard is not null)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(guard));
            }

            // Payments are kept as given, and their type string is worked out again at completion.
            _activePayments.Add(payment);
        }

        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// A single card is charged by the device inside finalize; several cards (or every card when
    /// SingleCardPreAdd is set) are charged one by one with eftInit first, then finalize records them.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        List<HuginFinalizeItem> items;
        List<FiscalPayment> payments;
        List<HuginFinalizeDiscount> discounts;
        lock (_lock)
        {
            var guard = GuardActive(handle);
            if (guard is not null)
            {
                return FiscalResult<FiscalReceipt>.Fail(guard);
            }

            // Copies are taken under the lock, so the network calls below run without holding it
            // and later adds cannot change what is sent.
            items = [.. _activeItems];
            payments = [.. _activePayments];
            discounts = [.. _activeDiscounts];
        }

        // Totals are summed from the formatted TL strings, which round-trip exactly because each
        // has two decimals.
        var documentTotal = items.Aggregate(MoneyMinor.Zero, (sum, i) => sum + ParseTl(i.Amount));
        var netTotal = discounts.Aggregate(documentTotal, (sum, d) => sum - ParseTl(d.Amount));
        var paid = payments.Aggregate(MoneyMinor.Zero, (sum, p) => sum + p.Amount);
        // For example, lines of 30.85 and 10.00 with a 0.85 discount give a net of 40.00, and the
        // payments must add up to exactly 4000 minor. An empty sale is refused as well.
        if (items.Count == 0 || paid != netTotal)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.Validation,
                "HUGIN_PAYMENT_TOTAL_MISMATCH",
                "Ödeme toplamı satış toplamıyla eşleşmiyor; mali belge kesilemez.",
                $"kalem={items.Count} net={netTotal} ödeme={paid}",
                Condition: FiscalCondition.TotalMismatch));
        }

        var cards = payments.Where(p => PaymentType(p) == EftPos).ToList();
        // Two or more device cards are always pre-added, and a single card only when
        // SingleCardPreAdd is on. Two cards of 20.00 are each charged through eftInit before
        // finalize, while a lone card is left for finalize to charge.
        var preAdd = cards.Count > 1 || (cards.Count == 1 && _options.SingleCardPreAdd);
        var cardRefs = new List<CardPaymentRef>();
        if (preAdd)
        {
            foreach (var card in cards)
            {
                // A charge may have gone through even when its reply is lost, so unknown outcomes
                // require recovery. A failure stops the loop without touching earlier charges or
                // the open document.
                var charged = await PostAsync<HuginSplitPaymentData>(
                    "eftInit", new HuginSplitPaymentRequest(Tl(card.Amount), true), ct, outcomeUnknownRequiresRecovery: true);
                if (!charged.IsSuccess)
                {
                    return FiscalResult<FiscalReceipt>.Fail(charged.Error!);
                }

                var eft = charged.Value!.Data!;
                // A missing acquirer becomes 0, and a missing reference or authorisation code
                // becomes an empty string.
                cardRefs.Add(new CardPaymentRef(
                    eft.AdditionalData?.AcquirerId ?? 0, eft.AdditionalData?.BankReferenceNo ?? "", card.Amount, eft.AuthorizationCode ?? ""));
            }
        }

        // Only a card left for the device to charge gets the true flag. Pre-added cards and other
        // methods send null.
        var request = new HuginDocumentFinalizeRequest(
            items,
            payments.Select(p => new HuginFinalizePayment(
                PaymentType(p)!, Tl(p.Amount), PaymentType(p) == EftPos && !preAdd ? true : null)).ToList(),
            new HuginFinalizeTotals(Tl(documentTotal), discounts, Tl(netTotal)));
        // Finalize prints the receipt, so a lost reply requires recovery. On failure the active
        // sale is kept, so the same handle can still be completed or cancelled.
        var finalized = await PostAsync<HuginDocumentFinalizeData>("setDocumentFinalize", request, ct, outcomeUnknownRequiresRecovery: true);
        if (!finalized.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(finalized.Error!);
        }

        var data = finalized.Value!.Data!;
        // When the device charged the card inside finalize, that charge's reference comes from the
        // finalize reply.
        if (data.EftPayment is { } deviceEft)
        {
            cardRefs.Add(new CardPaymentRef(
                deviceEft.AdditionalData?.AcquirerId ?? 0,
                deviceEft.AdditionalData?.BankReferenceNo ?? "",
                ParseTl(deviceEft.Amount),
                deviceEft.AuthorizationCode));
        }

        // Local state is cleared only after a successful finalize.
        ClearActive();
        // The document id from begin takes precedence over the receipt number. The total is the
        // device's own when it reports one and the local net otherwise.
        return FiscalResult<FiscalReceipt>.Ok(new FiscalReceipt(
            data.ReceiptNo,
            handle.DeviceDocumentId ?? data.ReceiptNo,
            data.Totals is null ? netTotal : ParseTl(data.Totals.DocumentTotal),
            Array.Empty<VatBucket>(),
            DateTimeOffset.UtcNow,
            null,
            cardRefs.Count > 0 ? cardRefs : null));
    }

    /// <summary>
    /// The document opened at begin is cancelled on the device; local state is dropped either way.
    /// </summary>
    public async Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        var documentId = handle.DeviceDocumentId;
        ClearActive();
        // Without a device document id or with a rejected host there is nothing to cancel on the
        // device. The call succeeds, since local state is already gone.
        if (documentId is null || _hostRejected)
        {
            return FiscalResult<Unit>.Ok(Unit.Value);
        }

        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<Unit>.Fail(status.Error!);
        }

        // Only the document this sale opened is cancelled. If the device's open document is
        // another one or none, nothing is sent and success is returned.
        if (status.Value!.ActiveDocument?.DocumentId != documentId)
        {
            return FiscalResult<Unit>.Ok(Unit.Value);
        }

        // Unlike CancelActiveDocumentAsync, this cancel does not ask for recovery when its outcome
        // is unknown.
        var cancelled = await PostAsync<HuginCancelData>("setDocumentCancel", null, ct);
        return cancelled.IsSuccess ? FiscalResult<Unit>.Ok(Unit.Value) : FiscalResult<Unit>.Fail(cancelled.Error!);
    }

    public async Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<FiscalCancelInfo?>.Fail(status.Error!);
        }

        // When no document is open, the result is a successful null.
        if (status.Value!.ActiveDocument is null)
        {
            return FiscalResult<FiscalCancelInfo?>.Ok(null);
        }

        // Cancels whatever document is open, no matter who began it, and an unknown outcome
        // requires recovery.
        var cancelled = await PostAsync<HuginCancelData>("setDocumentCancel", null, ct, outcomeUnknownRequiresRecovery: true);
        if (!cancelled.IsSuccess)
        {
            return FiscalResult<FiscalCancelInfo?>.Fail(cancelled.Error!);
        }

        lock (_lock)
        {
            // Local state is cleared only when it belongs to the cancelled document, so a
            // different sale begun here is left intact.
            if (_active?.DeviceDocumentId == status.Value.ActiveDocument.DocumentId)
            {
                ClearActiveLocked();
            }
        }

        var data = cancelled.Value!.Data;
        return FiscalResult<FiscalCancelInfo?>.Ok(new FiscalCancelInfo(data?.DocumentStatus, data?.Number));
    }

    /// <summary>
    /// The S1 refunds card payments on its EFT terminal (eftRefund); a fiscal return document is not
    /// issued over PC-Link.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<FiscalReceipt>.Fail(HostRejected());
        }

        // Without card refunds nothing can be done over this interface, so a request with only
        // items is refused.
        if (request.CardRefunds is not { Count: > 0 } cardRefunds)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.UnsupportedOperation,
                "HUGIN_RETURN_DOCUMENT_UNSUPPORTED",
                "Hugin yazarkasada iade belgesi PC-Link üzerinden kesilemiyor; iadeyi cihazdan elle yapın.",
                $"RefundRequest {request.DeviceTransactionId}: kart iadesi yok, kalem={request.Items.Count}",
                Condition: FiscalCondition.UnsupportedOperation));
        }

        var refunded = new List<CardPaymentRef>();
        string? lastTransaction = null;
        // Refunds are sent one at a time.
        foreach (var card in cardRefunds)
        {
            var result = await PostAsync<HuginRefundData>(
                "eftRefund", new HuginRefundRequest(Tl(card.Amount), card.AcquirerId, card.BankReferenceNo), ct, outcomeUnknownRequiresRecovery: true);
            if (!result.IsSuccess)
            {
                var error = result.Error!;
                // If earlier refunds in this loop succeeded, their bank references are appended to
                // the failure's detail, since those refunds went through on the device.
                return FiscalResult<FiscalReceipt>.Fail(refunded.Count == 0 ? error : error with
                {
                    TechnicalDetailMasked = error.TechnicalDetailMasked + $" (önceden iade edilen: {string.Join(",", refunded.Select(r => r.BankReferenceNo))})"
                });
            }

            var data = result.Value!.Data;
            // The last transaction id the device reports becomes the receipt reference. When none
            // comes back, the request's own transaction id is used.
            lastTransaction = data?.TransactionId?.ToString(CultureInfo.InvariantCulture) ?? lastTransaction;
            // The recorded amount is the device's, and a missing or unparseable amount counts as
            // zero in the total.
            refunded.Add(new CardPaymentRef(card.AcquirerId, card.BankReferenceNo, ParseTl(data?.Amount), data?.AuthorizationCode ?? ""));
        }

        var reference = lastTransaction ?? request.DeviceTransactionId;
        return FiscalResult<FiscalReceipt>.Ok(new FiscalReceipt(
            reference,
            reference,
            refunded.Aggregate(MoneyMinor.Zero, (sum, r) => sum + r.Amount),
            Array.Empty<VatBucket>(),
            DateTimeOffset.UtcNow,
            null,
            refunded));
    }

    public async Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<FiscalReceipt>.Fail(status.Error!);
        }

        // The first COMPLETED entry in the device's list is taken, so the device's list order
        // decides which receipt is "last".
        var last = status.Value!.LastDocuments?.FirstOrDefault(d => d.DocumentStatus == "COMPLETED");
        return last is null
            ? FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.DeviceRejected, "HUGIN_NO_RECEIPT", "Yazarkasada son belge yok.", "getstatus lastDocuments boş"))
            : FiscalResult<FiscalReceipt>.Ok(ReceiptOf(last));
    }

    /// <summary>
    /// The device keeps no transaction ids, so the result is always this failure.
    /// </summary>
    public Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalTransactionSnapshot>.Fail(new FiscalError(
            FiscalErrorKind.UnsupportedOperation,
            "UNSUPPORTED_OPERATION",
            "Bu mali cihaz bu işlemi desteklemiyor.",
            "hugin-s1-pclink: cihaz işlem numarası tutmuyor; belge numarasıyla RecoverInterruptedTransactionAsync kullanılır",
            Condition: FiscalCondition.UnsupportedOperation)));

    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct) => PrintReportAsync("X", ct);

    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct) => PrintReportAsync("Z", ct);

    private async Task<FiscalResult<ReportResult>> PrintReportAsync(string type, CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<ReportResult>.Fail(HostRejected());
        }

        // X and Z both go through getreport. The result has the report's receipt number, its
        // device time or now, and a zero amount.
        var report = await PostAsync<HuginReportData>("getreport", new { reportType = type }, ct);
        if (!report.IsSuccess)
        {
            return FiscalResult<ReportResult>.Fail(report.Error!);
        }

        var header = report.Value!.Data?.ReportHeader;
        return FiscalResult<ReportResult>.Ok(new ReportResult(
            header?.ReceiptNo ?? "?",
            DeviceTime(header?.ReceiptDate) ?? DateTimeOffset.UtcNow,
            MoneyMinor.Zero));
    }

    /// <summary>
    /// The device keeps no transaction ids, so the document id declared at begin is looked up: still
    /// open, among the recent documents, or gone from the device's window.
    /// </summary>
    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<RecoveryOutcome>.Fail(status.Error!);
        }

        var data = status.Value!;
        // The status is read first, so a failing device is reported even without a document id.
        // With no id, begin never opened a document, and the sale counts as not created.
        if (string.IsNullOrWhiteSpace(deviceDocumentId))
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.NotCreated, null, "Bu işlem için yazarkasada belge açılmamış; mali fiş kesilmedi."));
        }

        if (data.ActiveDocument?.DocumentId == deviceDocumentId)
        {
            // An open document with EFT payments may already have taken money, so it is uncertain.
            // Without any, it is simply not completed.
            var collected = data.ActiveDocument.EftPayments?.Count > 0;
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                collected ? FiscalSaleState.Uncertain : FiscalSaleState.NotCompleted,
                null,
                collected
                    ? "Belge yazarkasada hâlâ açık ve kart tahsilatı alınmış; belgeyi cihazda tamamlayın ya da iptal edin."
                    : "Belge yazarkasada açık, tahsilat yok; mali fiş kesilmedi."));
        }

        // Otherwise the recent list is searched. A document missing from it has left the device's
        // window, and a user must decide the outcome.
        var document = data.LastDocuments?.FirstOrDefault(d => d.DocumentId == deviceDocumentId);
        if (document is null)
        {
            return FiscalResult<RecoveryOutcome>.Fail(new FiscalError(
                FiscalErrorKind.RecoveryRequired,
                RecoverOutOfWindowCode,
                "Bu satışın belgesi yazarkasanın son belgeler listesinde yok; sonuç cihazdan okunamıyor. Yetkili kararı gerekiyor.",
                $"belge={deviceDocumentId} işlem={deviceTransactionId} son {data.LastDocuments?.Count ?? 0} belgede yok",
                RequiresRecovery: true,
                Condition: FiscalCondition.RequiresUserAction));
        }

        // Any status other than COMPLETED or CANCELLED is reported as uncertain, with the device's
        // status text included.
        return FiscalResult<RecoveryOutcome>.Ok(document.DocumentStatus switch
        {
            "COMPLETED" => new RecoveryOutcome(FiscalSaleState.Completed, ReceiptOf(document),
                "Yazarkasada mali fiş kesilmiş; yeniden fiş KESİLMEDİ."),
            "CANCELLED" => new RecoveryOutcome(FiscalSaleState.Cancelled, null,
                "Yazarkasadaki belge İPTAL edilmiş; mali fiş kesilmedi."),
            _ => new RecoveryOutcome(FiscalSaleState.Uncertain, null,
                $"Yazarkasadaki belge durumu: {document.DocumentStatus}; sonucu cihazdan kontrol edin."),
        });
    }

    public async Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        if (!status.IsSuccess)
        {
            return FiscalResult<ActiveFiscalDocument?>.Fail(status.Error!);
        }

        var document = status.Value!.ActiveDocument;
        if (document is null)
        {
            return FiscalResult<ActiveFiscalDocument?>.Ok(null);
        }

        string? transactionId;
        lock (_lock)
        {
            // The transaction id is filled in only when the open document is the one this instance
            // began.
            transactionId = _active?.DeviceDocumentId == document.DocumentId ? _active.DeviceTransactionId : null;
        }

        return FiscalResult<ActiveFiscalDocument?>.Ok(new ActiveFiscalDocument(
            document.DocumentId,
            document.DocumentStatus == "PRINT_STARTED",
            document.DocumentTime ?? "",
            (document.EftPayments ?? []).Select(p => ParseTl(p.Amount)).ToList(),
            transactionId,
            DeviceProcessing: status.Value.State == "BUSY",
            DeviceSince: DeviceTime(document.DocumentTime)));
    }

    /// <summary>Only the sale this driver began is known by its transaction id.</summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct)
    {
        var active = await GetActiveDocumentAsync(ct);
        if (!active.IsSuccess)
        {
            return active;
        }

        // A failed status read is passed through unchanged.
        return FiscalResult<ActiveFiscalDocument?>.Ok(
            active.Value?.DeviceTransactionId == deviceTransactionId ? active.Value : null);
    }

    private async Task<FiscalResult<HuginStatusData>> GetStatusAsync(CancellationToken ct)
    {
        if (_hostRejected)
        {
            return FiscalResult<HuginStatusData>.Fail(HostRejected());
        }

        var status = await PostAsync<HuginStatusData>("getstatus", null, ct);
        // A successful reply without data becomes HUGIN_BAD_RESPONSE, so callers always get a
        // non-null status on success.
        return status.IsSuccess && status.Value!.Data is { } data
            ? FiscalResult<HuginStatusData>.Ok(data)
            : FiscalResult<HuginStatusData>.Fail(status.Error ?? new FiscalError(
                FiscalErrorKind.ProtocolError, "HUGIN_BAD_RESPONSE", "Yazarkasa durumu okunamadı.", "getstatus data=null",
                Condition: FiscalCondition.ResultUncertain));
    }

    /// <summary>
    /// The receipt number falls back to the document id, and the time falls back to now when it
    /// cannot be parsed.
    /// </summary>
    private FiscalReceipt ReceiptOf(HuginStatusDocument document) => new(
        document.ReceiptNo ?? document.DocumentId,
        document.DocumentId,
        ParseTl(document.Amount),
        Array.Empty<VatBucket>(),
        DeviceTime(document.DocumentTime) ?? DateTimeOffset.UtcNow);

    /// <summary>
    /// Cards are checked for collection on the device first, so EFT_POS takes precedence. An
    /// external card becomes CASH only when ExternalCardAsCash is on, and any unlisted method gives
    /// null.
    /// </summary>
    private string? PaymentType(FiscalPayment payment) => payment.Method switch
    {
        FiscalPaymentMethod.Cash => Cash,
        FiscalPaymentMethod.Card when payment.CollectOnDevice => EftPos,
        FiscalPaymentMethod.Card when _options.ExternalCardAsCash => Cash,
        FiscalPaymentMethod.MealCard => VoucherPos,
        _ => null,
    };

    /// <summary>Callers hold <see cref="_lock"/>.</summary>
    private FiscalError? GuardActive(FiscalSaleHandle handle)
        => _active is not null && _active.DeviceTransactionId == handle.DeviceTransactionId
            ? null
            : new FiscalError(
                FiscalErrorKind.InvalidState,
                "HUGIN_NO_ACTIVE_SALE",
                "Yazarkasada açık bir satış yok.",
                $"beklenen={handle.DeviceTransactionId} açık={_active?.DeviceTransactionId ?? "-"}",
                Condition: FiscalCondition.InvalidState);

    private void ClearActive()
    {
        lock (_lock)
        {
            ClearActiveLocked();
        }
    }

    /// <summary>
    /// The caller must hold _lock. CancelActiveDocumentAsync calls this inside its own lock.
    /// </summary>
    private void ClearActiveLocked()
    {
        _active = null;
        _activeItems.Clear();
        _activePayments.Clear();
        _activeDiscounts.Clear();
    }

    private FiscalError HostRejected() => new(
        FiscalErrorKind.ConfigurationError,
        "HUGIN_HOST_NOT_PRIVATE",
        "Bu IP adresi yerel ağ dışında görünüyor. Hugin S1 yalnızca aynı kablolu yerel ağdaki bir IP ile kullanılabilir.",
        "host=" + _options.Host + " özel LAN aralığında değil",
        Condition: FiscalCondition.ConfigurationError);

    /// <summary>
    /// For example, 1234 minor gives "12.34", always with two decimals and a dot.
    /// </summary>
    private static string Tl(MoneyMinor amount) => (amount.Minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quantities are scaled by 1000, so 2500 gives "2.5" and 1000 gives "1", with at most three
    /// decimals.
    /// </summary>
    private static string Quantity(QuantityScaled quantity) => (quantity.Scaled / 1000m).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The inverse of Tl: "12.345" rounds away from zero to 1235 minor, and null or unparseable
    /// text gives zero.
    /// </summary>
    private static MoneyMinor ParseTl(string? amount)
        => decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? new MoneyMinor((long)Math.Round(value * 100m, MidpointRounding.AwayFromZero))
            : MoneyMinor.Zero;

    /// <summary>The printer writes local time as dd.MM.yyyy HH:mm.</summary>
    private static DateTimeOffset? DeviceTime(string? value)
        => DateTimeOffset.TryParseExact(value, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
}
