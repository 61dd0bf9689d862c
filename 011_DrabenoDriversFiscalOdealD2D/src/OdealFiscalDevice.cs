/*
 * Sells through a cloud-connected payment terminal by way of a remote basket API. A sale is built
 * in memory from BeginFiscalSaleAsync through the item, discount and payment calls to
 * CompleteSaleAsync. It is then posted once as a basket, and its outcome is polled from the
 * transaction report and the open-basket list. One SaleState held under _lock joins those calls,
 * so they must come in that order for the same DeviceTransactionId. A journal record is written
 * before each post and updated on every later state change, so cancellation, active-document
 * lookup and RecoverInterruptedTransactionAsync can work from disk as well as from the API.
 */
using System.Globalization;

using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// ÖdealD2D API'si üzerinden çalışan yazarkasa. Cihaz "sepet" (basket) modeliyle çalışır:
/// satış bir sepet olarak gönderilir, ödeme cihaz ekranında alınır, sonuç ödeme raporundan okunur.
///
/// Çağrılar arası durum bellek içi bir oturumda tutulur. Her sepet gönderilmeden ÖNCE disk deposuna
/// (<see cref="OdealBasketJournal"/>) yazılır; süreç yarıda kapanırsa sonraki oturum sepeti bulup uzlaştırır.
/// </summary>
public sealed class OdealFiscalDevice : IFiscalDevice
{
    /// <summary>
    /// Also returned as DriverKey, so the driver key and the provider code are the same string.
    /// </summary>
    public const string ProviderCode = "odeal-d2d";
    public const string ConnectionTypeCode = "WirelessCloud";
    /// <summary>
    /// Compared case-insensitively against the profile type in GetDeviceInfoAsync; a blank profile
    /// type from the API is let through.
    /// </summary>
    public const string D2DProfileType = "EXTERNAL_DEVICE_TO_DEVICE";

    /// <summary>Gönderimin kesin redde kadar denenen toplam sayısı (ilki dahil).</summary>
    private const int PostAttempts = 3;

    /// <summary>Ödeal'in raporu Türkiye yerel gününe göredir.</summary>
    private static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    private readonly IOdealApi _api;
    private readonly OdealConnectionOptions _options;
    private readonly OdealBasketJournal _journal;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Every wait in this class goes through this delegate: the post back-off, the poll interval
    /// and the two-second re-check after a basket delete. A test can pass its own delegate, or a
    /// fake TimeProvider for the default, to control them all.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Guards only _sale and the SaleState it points to; API calls and journal writes run outside
    /// the lock, because awaits are not allowed inside a lock block.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The one sale being built; each BeginFiscalSaleAsync replaces it, and it is set to null by
    /// CancelSaleAsync for the matching transaction and after a definite post rejection.
    /// </summary>
    private SaleState? _sale;

    public OdealFiscalDevice(
        IOdealApi api,
        OdealConnectionOptions options,
        TimeProvider? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _options = options;
        _clock = clock ?? TimeProvider.System;
        // The journal gets the same clock as the device, so record timestamps and the grace and
        // timeout checks all read one time source.
        _journal = new OdealBasketJournal(options.JournalPath, _clock);
        // The default delay passes the injected clock to Task.Delay, so a fake TimeProvider also
        // drives the waits.
        _delay = delay ?? ((span, ct) => Task.Delay(span, _clock, ct));
    }

    public string DriverKey => ProviderCode;

    /// <summary>
    /// Maps a code stored with an earlier sale to a condition through OdealCodeMap without calling
    /// the API.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => OdealCodeMap.Classify(code);

    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.PosIntegration
        | FiscalDeviceCapabilities.SaleLifecycle
        | FiscalDeviceCapabilities.DepartmentSales
        | FiscalDeviceCapabilities.CardPayment
        | FiscalDeviceCapabilities.CancelCompletedSale
        | FiscalDeviceCapabilities.InterruptedSaleRecovery;

    // --- Cihaz -----------------------------------------------------------------------------

    public Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
        => GetDeviceInfoAsync(ct);

    /// <summary>
    /// Configuration is checked first, then the profile is read, then open baskets are listed; each
    /// step returns its failure at once, so a device only counts as ready after all three succeed.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        var config = ConfigurationError();
        if (config is not null) return FiscalResult<DeviceInfo>.Fail(config);

        var profile = await _api.GetProfileAsync(ct);
        if (!profile.Ok) return FiscalResult<DeviceInfo>.Fail(ReadFailure(profile, "profil"));

        // Only a non-blank profile type that differs from D2DProfileType is refused; for example
        // "external_device_to_device" passes because the compare ignores case, and an empty value
        // passes too.
        if (!string.IsNullOrWhiteSpace(profile.Value.ProfileType) &&
            !string.Equals(profile.Value.ProfileType, D2DProfileType, StringComparison.OrdinalIgnoreCase))
        {
            return FiscalResult<DeviceInfo>.Fail(new FiscalError(
                FiscalErrorKind.UnsupportedOperation,
                "ODEAL_PROFILE_TYPE",
                $"Ödeal terminal entegrasyon profili Device2Device değil ({profile.Value.ProfileType}). " +
                "Ödeal panelinden ya da Ödeal destekten profili EXTERNAL_DEVICE_TO_DEVICE yaptırın.",
                $"profileType={profile.Value.ProfileType}",
                Condition: FiscalCondition.UnsupportedOperation));
        }

        // Doğrulama aynı zamanda kimlik/yetki testidir.
        var probe = await _api.ListOpenBasketsAsync(null, ct);
        // Listing open baskets needs working keys, so a credential or account problem surfaces
        // here as a ReadFailure even when the profile read succeeded.
        if (!probe.Ok) return FiscalResult<DeviceInfo>.Fail(ReadFailure(probe, "cihaz"));

        // In sandbox mode the label warns that documents are not real, and IsFiscalized below is
        // false.
        var where = _options.IsSandbox ? "Ödeal Yazarkasa POS (SANDBOX — gerçek mali belge değil)" : "Ödeal Yazarkasa POS (D2D)";
        return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
            where,
            _options.ExternalDeviceKey,
            $"Ödeal D2D API · terminal {profile.Value.TerminalId?.ToString(CultureInfo.InvariantCulture) ?? "?"}",
            IsFiscalized: !_options.IsSandbox,
            DeviceTimeUtc: _clock.GetUtcNow()));
    }

    /// <summary>
    /// Pairing keeps no state: it only succeeds when a full device-info read does, and the pairing
    /// id is the external device key with a fixed prefix.
    /// </summary>
    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        var info = await GetDeviceInfoAsync(ct);
        if (!info.IsSuccess) return FiscalResult<PairingInfo>.Fail(info.Error!);
        return FiscalResult<PairingInfo>.Ok(new PairingInfo(
            $"odeal-d2d:{_options.ExternalDeviceKey}",
            _clock.GetUtcNow(),
            _options.ExternalDeviceKey));
    }

    /// <summary>
    /// Nothing is held remotely or locally for a pairing, so unpairing reports success without any
    /// call.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));

    /// <summary>
    /// A failed basket listing makes the health check fail; any successful listing reports healthy,
    /// and BUSY only tells whether baskets are waiting for payment.
    /// </summary>
    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        var config = ConfigurationError();
        if (config is not null) return FiscalResult<HealthStatus>.Fail(config);

        // Cihaza bakmak hem sağlığı hem de ödeme bekleyen bir sepet olup olmadığını verir.
        var baskets = await _api.ListOpenBasketsAsync(null, ct);
        if (!baskets.Ok) return FiscalResult<HealthStatus>.Fail(ReadFailure(baskets, "cihaz"));

        // Counts only baskets whose reference starts with "MDY-"; baskets with no reference or
        // another prefix do not make the device BUSY.
        var ours = baskets.Value.Count(b => b.ReferenceCode?.StartsWith("MDY-", StringComparison.Ordinal) ?? false);
        return FiscalResult<HealthStatus>.Ok(new HealthStatus(
            IsHealthy: true,
            State: ours > 0 ? "BUSY" : "READY",
            Detail: $"Ödeal D2D · cihaz {_options.ExternalDeviceKey}{(ours > 0 ? $" · ödeme bekleyen sepet {ours}" : string.Empty)}{(_options.IsSandbox ? " · SANDBOX" : string.Empty)}",
            CheckedAtUtc: _clock.GetUtcNow()));
    }

    // --- Satış -----------------------------------------------------------------------------

    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        // The same handle is returned on both the resume path and the new-sale path, stamped with
        // the current UTC time.
        var handle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, _clock.GetUtcNow());

        // Devam ettirme: önceki bir oturum sepeti GÖNDERDİ ama ödeme sonucunu bilmiyordu.
        // POST YAPILMAZ.
        if (!string.IsNullOrWhiteSpace(request.ResumeDeviceDocumentId))
        {
            // On resume the document id is used as the journal reference key.
            var record = _journal.Find(request.ResumeDeviceDocumentId);
            // A missing record, or one that is neither unresolved nor Completed, gives an
            // unknown-outcome failure so that recovery, not a new sale, decides what happened.
            if (record is null || (!record.IsUnresolved && record.State != OdealBasketState.Completed))
            {
                return FiscalResult<FiscalSaleHandle>.Fail(UnknownOutcome(
                    "ODEAL_RESULT_UNKNOWN",
                    "Devam ettirilecek Ödeal sepeti bulunamadı ya da artık devam ettirilemez; durumu kurtarma ile belirlenecek.",
                    $"ref={request.ResumeDeviceDocumentId} state={record?.State}"));
            }

            // The resumed sale keeps its journal record and has no address; CompleteSaleAsync sees
            // Resume and goes straight to waiting, so no address or configuration check is needed
            // on this path, and none is made.
            lock (_lock) _sale = new SaleState(handle, record.ReferenceCode, request.CashierName, null, record);
            return FiscalResult<FiscalSaleHandle>.Ok(handle);
        }

        // Reached only for new sales; a missing setting or a sandbox that is not allowed stops the
        // sale before the address provider or the API is called.
        var config = ConfigurationError();
        if (config is not null) return FiscalResult<FiscalSaleHandle>.Fail(config);

        // Önce satıcının adresi gelir: eksikse Ödeal'e hiç gitmeden durulur.
        OdealCustomerAddress? address = null;
        string? addressDetail = null;
        // The address provider may throw; any exception other than cancellation is kept as text
        // for the error detail, and cancellation propagates to the caller.
        try
        {
            if (_options.CustomerAddress is not null)
            {
                address = await _options.CustomerAddress(ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            addressDetail = $"{ex.GetType().Name}: {ex.Message}";
        }
        // A missing provider, a null address, or a blank city or town all end here as a Rejected
        // RequestInvalid error, before any network call is made.
        if (address is null || string.IsNullOrWhiteSpace(address.City) || string.IsNullOrWhiteSpace(address.Town))
        {
            return FiscalResult<FiscalSaleHandle>.Fail(new FiscalError(
                FiscalErrorKind.Rejected,
                "ODEAL_ADDRESS_MISSING",
                "Ödeal belgesi için işletmenin il/ilçe bilgisi gerekli. Ayarlar ▸ Firma Bilgileri'nde il ve ilçeyi doldurun.",
                addressDetail ?? "il/ilçe boş",
                Condition: FiscalCondition.RequestInvalid));
        }

        // The derived reference is left out of the busy check, so an open basket with this very
        // reference does not block the sale.
        var reference = OdealSaleMapper.ReferenceFor(request.DeviceTransactionId);

        // Ödeme bekleyen başka bir sepet varsa yeni sepet açılmaz.
        var busy = await FindOtherOpenBasketAsync(reference, ct);
        // A failed listing is returned too, so a new sale cannot start while the open-basket list
        // cannot be read.
        if (busy is not null) return FiscalResult<FiscalSaleHandle>.Fail(busy);

        // Replaces any earlier in-memory sale, even one for another transaction; the remote basket
        // of that earlier sale is not touched.
        lock (_lock) _sale = new SaleState(handle, reference, request.CashierName, address, null);

        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    /// <summary>
    /// Bu sürücünün cihazda ödeme bekleyen başka bir sepeti varsa hata döner.
    /// </summary>
    private async Task<FiscalError?> FindOtherOpenBasketAsync(string reference, CancellationToken ct)
    {
        // Lists every open basket with no reference filter.
        var open = await _api.ListOpenBasketsAsync(null, ct);
        if (!open.Ok) return ReadFailure(open, "cihaz");

        // The first "MDY-" basket with a different reference is reported; baskets with no
        // reference are ignored here, unlike in IsOpen.
        var other = open.Value.FirstOrDefault(b =>
            b.ReferenceCode is { } code &&
            code.StartsWith("MDY-", StringComparison.Ordinal) &&
            !string.Equals(code, reference, StringComparison.Ordinal));
        if (other is null) return null;

        // Marked retryable because the blocking basket clears once it is paid or cancelled on the
        // device.
        return new FiscalError(
            FiscalErrorKind.DeviceBusy,
            "ODEAL_BASKET_IN_FLIGHT",
            "Ödeal cihazında ödemesi beklenen başka bir sepet var. Önce o ödemeyi cihazda tamamlayın ya da iptal edin.",
            $"açık sepet={other.ReferenceCode}",
            IsRetryable: true,
            Condition: FiscalCondition.DeviceBusy);
    }

    /// <summary>
    /// Items are appended in call order with no checks; items that cannot be mapped only fail
    /// later, when CompleteSaleAsync calls BuildItems.
    /// </summary>
    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            sale.Items.Add(item);
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// The department number goes both into the label "KISIM n" and into DepartmentNo, and the item
    /// amount becomes the unit price; LineNo is 0 for every such item.
    /// </summary>
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
    {
        // Departman satışı, departman numarasını taşıyan tek bir kalem olarak eklenir.
        var labelled = new FiscalItem(
            LineNo: 0,
            Name: $"KISIM {item.DepartmentNo}",
            Quantity: new QuantityScaled(1000),
            Unit: "Adet",
            UnitPrice: item.Amount,
            VatRate: item.VatRate,
            DepartmentNo: item.DepartmentNo);
        return AddItemAsync(handle, labelled, ct);
    }

    /// <summary>
    /// Rejected at once without touching the sale, so a caller can go on with the same handle.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct)
        => Task.FromResult(FiscalResult<Unit>.Fail(Unsupported(
            "Kalem bazlı indirim Ödeal sepetinde desteklenmiyor.")));

    /// <summary>
    /// Discounts add up: calls of 500 and 250 leave DiscountMinor at 750, which CompleteSaleAsync
    /// passes to TotalMinor and BuildItems.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            // Zero or a negative amount is refused with a total-mismatch error, and the
            // accumulated discount is left unchanged.
            if (amount.Minor <= 0) return Task.FromResult<FiscalResult<Unit>>(FiscalResult<Unit>.Fail(TotalMismatch(
                "İndirim tutarı geçersiz.", $"discount={amount.Minor}")));
            sale.DiscountMinor += amount.Minor;
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// Payments are checked and mapped at once, so an unusable method fails here instead of at
    /// completion.
    /// </summary>
    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));

            // A card already charged on another terminal is refused before mapping, since sending
            // it would make the device try to charge the card again.
            if (payment.Method == FiscalPaymentMethod.CreditCard && !payment.CollectOnDevice)
            {
                // Harici bir POS'ta tahsil edilmiş kart ödemesi Ödeal cihazına gönderilemez:
                // cihaz kartı yeniden çekmeye çalışır.
                return Task.FromResult(FiscalResult<Unit>.Fail(PaymentUnsupported(
                    "Harici POS'ta tahsil edilmiş kart ödemesi Ödeal cihazına gönderilemez (cihaz kartı yeniden çekmeye çalışır).",
                    "CollectOnDevice=false")));
            }

            // A method with no mapping gives a null type; a null type or a non-positive amount is
            // refused, and the meal card gets its own message.
            var type = OdealSaleMapper.PaymentTypeFor(payment.Method);
            if (type is null || payment.Amount.Minor <= 0)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(PaymentUnsupported(
                    payment.Method == FiscalPaymentMethod.MealCard
                        ? "Yemek kartı ödemesi Ödeal entegrasyonunda henüz desteklenmiyor; yemek kartını Ödeal cihazında doğrudan alın."
                        : $"'{payment.Method}' ödeme yöntemi Ödeal cihazında desteklenmiyor.",
                    $"method={payment.Method} amount={payment.Amount.Minor}")));
            }

            // Payments are kept as a tuple of the mapped type and the minor amount, in call order;
            // several payments of the same type are allowed.
            sale.Payments.Add((type, payment.Amount.Minor));
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// The sale is read and mapped under the lock, then a new basket is journaled, posted with
    /// retries and awaited; a resumed sale skips the journal write and the post and only waits.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // These are copied out of the lock so the awaits that follow run without holding it.
        SaleState sale;
        List<OdealItem> items;
        OdealBasketRecord? record;
        lock (_lock)
        {
            // A handle for another transaction, or no open sale, fails here with RequestInvalid.
            var current = RequireSale(handle, out var error);
            if (current is null) return FiscalResult<FiscalReceipt>.Fail(error!);

            // Ödeme hiç girilmediyse tüm tutar tek nakit ödeme sayılır.
            if (current.Payments.Count == 0)
            {
                // This adds a payment to the stored sale, so a second call for the same handle
                // finds one payment already present and does not add another.
                current.Payments.Add((OdealPaymentType.Cash, OdealSaleMapper.TotalMinor(current.Items, current.DiscountMinor)));
            }
            sale = current;
            // A non-null Resume marks a sale whose basket was posted by an earlier session.
            record = current.Resume;
            // Devam ettirilen sepetin kalemleri yeniden gönderilmez.
            var (mapped, itemError) = record is null ? OdealSaleMapper.BuildItems(current.Items, current.DiscountMinor) : ([], null);
            // For a resumed sale the items are an empty list, not null, so its receipt gets a VAT
            // breakdown built from no items. When mapping fails, nothing is journaled or posted
            // and the sale stays in memory.
            if (mapped is null)
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.Rejected, "ODEAL_REQUEST_INVALID",
                    itemError!, "kalemler eşlenemedi", Condition: FiscalCondition.RequestInvalid));
            items = mapped;
        }

        // Devam ettirilen sepet zaten gönderilmiştir: yalnız sonucu beklenir.
        if (record is not null)
            return await AwaitResultAsync(record, items, ct);

        // Address is non-null here: only the resume path stores a null address, and that path has
        // already returned above.
        var body = OdealSaleMapper.BuildBasketRequest(
            referenceCode: sale.Reference,
            externalDeviceKey: _options.ExternalDeviceKey,
            cashierName: sale.CashierName,
            items: items,
            payments: sale.Payments,
            customer: sale.Address!,
            invoiceNote: _options.InvoiceNote);

        // Sepet gönderilmeden ÖNCE diske kaydedilir: süreç gönderim sırasında ölürse sonraki
        // oturum sepeti bulabilmelidir. Kaydedilemiyorsa satış başlatılmaz.
        var newRecord = new OdealBasketRecord
        {
            ReferenceCode = sale.Reference,
            DeviceTransactionId = handle.DeviceTransactionId,
            ExternalDeviceKey = _options.ExternalDeviceKey,
            State = OdealBasketState.Posting,
            TotalMinor = body.PaymentAmount,
            CreatedUtc = _clock.GetUtcNow(),
        };
        // The journal write comes before the post. If it fails, nothing is posted and
        // DeviceUnavailable is returned, so no basket can exist on the device without a local
        // record.
        try
        {
            // The record is saved in Posting state, with the basket's PaymentAmount as its total
            // and the current time as CreatedUtc.
            _journal.Save(newRecord);
        }
        catch
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                FiscalErrorKind.DeviceUnavailable,
                "ODEAL_JOURNAL_FAILED",
                "Ödeal sepeti oluşturulmadı: yerel durum kaydı yazılamadı, ödeme beklemeye alınacak bir sepet de kalmasıyla birlikte BAŞLATILMIYOR. Disk izinlerini/doluluğunu kontrol edin.",
                $"journal={_options.JournalPath}"));
        }

        // Gönderim kesin redde kadar denenir.
        var posted = await PostWithRetryAsync(body, ct);
        // On a definite rejection the record becomes NotSent with a resolution time and the
        // in-memory sale is cleared; recovery then reports NotCreated straight from the journal.
        if (posted.Verdict == PostVerdict.NotCreated)
        {
            newRecord.State = OdealBasketState.NotSent;
            newRecord.ResolvedUtc = _clock.GetUtcNow();
            // A failed disk write here is ignored, because the rejection is already known from the
            // API.
            SaveQuietly(newRecord);
            lock (_lock) _sale = null;
            return FiscalResult<FiscalReceipt>.Fail(MapRejection(posted.Last!));
        }

        // Created becomes Posted and Uncertain becomes PostUncertain; while polling, PostUncertain
        // is raised to Posted once the basket is seen in the open list.
        newRecord.State = posted.Verdict == PostVerdict.Created ? OdealBasketState.Posted : OdealBasketState.PostUncertain;
        newRecord.PostedUtc = _clock.GetUtcNow();
        SaveQuietly(newRecord);

        // The posted record, not a fresh journal read, is passed on; AwaitResultAsync reads the
        // journal again at the start of each turn.
        return await AwaitResultAsync(newRecord, items, ct);
    }

    /// <summary>
    /// Gönderimi KESİN REDDE kadar (ilki dahil <see cref="PostAttempts"/> kez) dener.
    /// </summary>
    private async Task<(PostVerdict Verdict, OdealCall<long?> Last)> PostWithRetryAsync(OdealBasketRequest request, CancellationToken ct)
    {
        // Set when an attempt's effect is unknown; after that, no later result can prove that the
        // basket was not created.
        var anyUncertain = false;
        OdealCall<long?>? last = null;
        // Up to three calls are made with the same request body.
        for (var attempt = 1; attempt <= PostAttempts; attempt++)
        {
            last = await _api.CreateBasketAsync(request, ct);
            switch (last.Outcome)
            {
                case OdealCallOutcome.Ok:
                    return (PostVerdict.Created, last);
                // A retry that finds the basket already present counts as created; this covers a
                // first attempt that reached the server but lost its reply.
                case OdealCallOutcome.Rejected when last.ErrorCode == OdealCodeMap.RequestAlreadyExist:
                    return (PostVerdict.Created, last);   // kesin red değil: aynı sepet zaten oluşmuş
                case OdealCallOutcome.Rejected:
                case OdealCallOutcome.CredentialProblem:
                    // After an uncertain attempt, even a definite rejection becomes Uncertain,
                    // because the earlier attempt may have created the basket; with no uncertain
                    // attempt before it, the result is NotCreated.
                    return (anyUncertain ? PostVerdict.Uncertain : PostVerdict.NotCreated, last);   // kesin red
                case OdealCallOutcome.NetworkError:
                    // NetworkError does not set anyUncertain, so a run made only of NetworkError
                    // attempts ends as NotCreated and the journal record becomes NotSent.
                    break;   // istek sunucuya ulaşmadı: yeniden denemek güvenli
                // Every outcome not handled above, Unknown included, counts as uncertain and is
                // retried.
                default:
                    anyUncertain = true;                  // sonucu bilinmiyor: yeniden dene (ödeme sorgusu karar verir)
                    break;
            }
            // The wait grows with the attempt number: 1 second after the first call, 2 seconds
            // after the second, and none after the last. A cancelled wait ends the loop with the
            // verdict reached so far.
            if (attempt < PostAttempts)
            {
                try { await _delay(TimeSpan.FromSeconds(attempt), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
        // Reached only when every attempt ended as NetworkError or uncertain. The last call is never
        // null here because PostAttempts is at least 1.
        return (anyUncertain ? PostVerdict.Uncertain : PostVerdict.NotCreated, last!);
    }

    private enum PostVerdict
    {
        /// <summary>Sepet oluştu (2xx ya da "zaten var").</summary>
        Created,
        /// <summary>Sepet oluşmadı; hiçbir teşebbüs uzlaşma gerektirmedi (kesin red).</summary>
        NotCreated,
        /// <summary>Bir teşebbüs sonucunu bilmiyordu: sepet oluşmuş OLABİLİR.</summary>
        Uncertain,
    }

    // --- Sonuç bekleme ---------------------------------------------------------------------

    /// <summary>
    /// Gönderilen sepetin sonucu beklenir: her turda ödeme raporu ve açık sepet listesi yoklanır.
    /// </summary>
    private async Task<FiscalResult<FiscalReceipt>> AwaitResultAsync(
        OdealBasketRecord record, IReadOnlyList<OdealItem>? items, CancellationToken ct)
    {
        // A monotonic timestamp, so SaleResultTimeout is measured with GetElapsedTime and does not
        // depend on changes to the wall clock.
        var started = _clock.GetTimestamp();
        DateTimeOffset? absentSince = null;   // sepet açık listeden ne zamandır yok
        var readFailures = 0;                 // üst üste başarısız okuma sayısı
        // Holds the latest verdict detail, which is added to the timeout and absent-basket errors.
        string lastDetail = "sonuç yok";

        // Each turn first reads the journal, then probes the API, then checks the timeout and
        // waits PollInterval; the loop ends on a decided verdict, on timeout, or when the wait is
        // cancelled.
        while (true)
        {
            // Eşzamanlı bir iptal diske yazmış olabilir: her turda diskteki son durum okunur.
            var current = _journal.Find(record.ReferenceCode) ?? record;
            // A Completed state written to disk by another path, such as recovery, gives a receipt
            // without calling the API again.
            if (current.State == OdealBasketState.Completed)
            {
                return FiscalResult<FiscalReceipt>.Ok(BuildReceipt(current, items));
            }
            // Abandoned is written by CancelActiveDocumentAsync after it deletes the basket, so a
            // cashier cancel in another call ends this wait.
            if (current.State == OdealBasketState.Abandoned)
            {
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                    FiscalErrorKind.Cancelled,
                    "ODEAL_CANCELLED_BY_CASHIER",
                    "Ödeal ödemesi kasadan iptal edildi; mali belge kesilmedi.",
                    $"ref={current.ReferenceCode}",
                    Condition: FiscalCondition.SaleCancelledBeforeFiscalDocument));
            }
            // A conflict already on disk stops the wait with an unknown outcome rather than
            // guessing a result.
            if (current.State == OdealBasketState.Conflict)
            {
                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                    "ODEAL_CONFLICT",
                    "Ödeal'den çelişkili sonuç geldi; belge kesilmiş olabilir. Ödeal cihazını/panelini kontrol edin.",
                    current.Detail));
            }

            // The record read from disk is probed, so its CreatedUtc sets the report window and
            // its TotalMinor is the amount checked.
            var probe = await ProbeAsync(current, ct);
            if (probe.Error is not null)
            {
                // Only failures in a row count: four failures, then a success, then four more
                // never reach five, because a success resets the counter.
                readFailures++;
                if (readFailures >= 5)
                {
                    return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                        "ODEAL_RESULT_UNREADABLE",
                        "Ödeal'e ulaşılamıyor; ödemenin sonucu bilinmiyor. Cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın.",
                        probe.Error));
                }
            }
            else
            {
                readFailures = 0;
                // Every successful probe replaces the detail, whatever its verdict.
                lastDetail = probe.Verdict!.Detail;

                switch (probe.Verdict.Kind)
                {
                    case OdealVerdictKind.Completed:
                    {
                        // MarkCompleted returns what the journal save returned; if the save yields
                        // a state other than Completed, the loop continues and handles that state
                        // on the next turn.
                        var completed = MarkCompleted(current, probe.Verdict);
                        if (completed.State == OdealBasketState.Completed)
                            return FiscalResult<FiscalReceipt>.Ok(BuildReceipt(completed, items));
                        // Diske başka bir sonuç yazıldıysa bir sonraki turda okunur.
                    }
                    // The continue skips the timeout check and the wait, so the next turn reads
                    // the journal at once.
                    continue;

                    case OdealVerdictKind.Conflict:
                        // The conflict is saved so that later recovery and waits see it, not just
                        // this caller.
                        current.State = OdealBasketState.Conflict;
                        current.Detail = probe.Verdict.Detail;
                        SaveQuietly(current);
                        return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                            "ODEAL_CONFLICT",
                            "Ödeal'den çelişkili sonuç geldi (tutar/durum uyuşmuyor); belge kesilmiş olabilir. Ödeal panelini kontrol edin.",
                            probe.Verdict.Detail));

                    // The record is marked Cancelled on a cancelled verdict before it is saved.
                    case OdealVerdictKind.Cancelled:
                        current.State = OdealBasketState.Cancelled;
                        current.ResolvedUtc = _clock.GetUtcNow();
                        current.Detail = probe.Verdict.Detail;
                        // Kayıt diske başka bir durumla yazıldıysa o durum bir sonraki turda okunur.
                        if (SaveQuietly(current).State != OdealBasketState.Cancelled)
                            continue;
                        return FiscalResult<FiscalReceipt>.Fail(new FiscalError(
                            FiscalErrorKind.Cancelled,
                            "ODEAL_CANCELLED_ON_DEVICE",
                            "Ödeme Ödeal cihazında iptal edildi; mali belge kesilmedi.",
                            probe.Verdict.Detail,
                            Condition: FiscalCondition.SaleCancelledBeforeFiscalDocument));

                    // With no decided verdict, the open-basket result drives the absence timer: a
                    // basket still open means payment is still awaited on the device.
                    default:
                        // Sepet listede kaldıkça ödeme bekliyordur (cihaz ekranında).
                        if (probe.Open == true)
                        {
                            absentSince = null;
                            // Seeing the basket open proves that the post created it, so an
                            // uncertain post is raised to Posted.
                            if (current.State == OdealBasketState.PostUncertain)
                            {
                                current.State = OdealBasketState.Posted;
                                SaveQuietly(current);
                            }
                        }
                        else if (probe.Open == false)
                        {
                            // The timer starts at the first turn the basket is missing, and only a
                            // sighting as open resets it. With a SettleGrace of 30 seconds, turns
                            // that find it missing at 0 and 30 seconds fail on the second. When
                            // the list read fails, Open is null and the timer is left as it is.
                            absentSince ??= _clock.GetUtcNow();
                            if (_clock.GetUtcNow() - absentSince >= _options.SettleGrace)
                            {
                                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
                                    "ODEAL_RESULT_UNKNOWN",
                                    "Sepet Ödeal cihazında artık ödeme beklemiyor ama başarılı ödeme kaydı görünmüyor. Cihazda ödeme alınmadıysa satış kendiliğinden geri alınır; alındıysa birkaç dakika içinde tamamlanır. Emin olmadan yeniden satış yapmayın.",
                                    lastDetail));
                            }
                        }
                        break;
                }
            }

            // Checked after the probe and before the wait, so the last probe runs even when the
            // time is already up.
            if (_clock.GetElapsedTime(started) >= _options.SaleResultTimeout) break;
            // Cancelling ct during the wait ends the loop and gives the timeout error below
            // instead of an exception.
            try { await _delay(_options.PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }

        // A timeout is an unknown outcome, not a failure, because the payment may have been taken
        // after the last probe.
        return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(
            "ODEAL_RESULT_TIMEOUT",
            "Ödeal cihazından süresi içinde ödeme sonucu gelmedi. Ödeme alınmış OLABİLİR; cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın.",
            lastDetail));
    }

    /// <summary>
    /// The report comes first; if it fails, Error is set and no verdict is made. A failed
    /// open-basket read gives Open null and the evaluation still goes ahead.
    /// </summary>
    private async Task<Probe> ProbeAsync(OdealBasketRecord record, CancellationToken ct)
    {
        var (from, to) = ReportWindow(record.CreatedUtc);
        var report = await _api.GetTransactionsAsync(record.ReferenceCode, from, to, ct);
        if (!report.Ok) return new Probe(null, null, "rapor: " + report.Describe());

        var baskets = await _api.ListOpenBasketsAsync(record.ReferenceCode, ct);
        bool? open = baskets.Ok ? IsOpen(baskets.Value, record.ReferenceCode) : null;

        // The evaluator gets the reference, the expected total, the openness (possibly null) and
        // the configured status vocabularies.
        return new Probe(OdealResultEvaluator.Evaluate(report.Value, record.ReferenceCode, record.TotalMinor, open, _options.Statuses), open, null);
    }

    /// <summary>
    /// A probe carries either a verdict with its openness or an error text, and never both.
    /// </summary>
    private sealed record Probe(OdealVerdict? Verdict, bool? Open, string? Error);

    /// <summary>Referansı taşıyan ya da referanssız bir açık sepet varsa sepet açık sayılır.</summary>
    private static bool IsOpen(IReadOnlyList<OdealOpenBasket> baskets, string reference)
        => baskets.Any(b => b.ReferenceCode is null || string.Equals(b.ReferenceCode, reference, StringComparison.Ordinal));

    /// <summary>
    /// Changes the given record in place and saves it; PaymentId and InvoiceNumber are both null
    /// when the verdict has no SuccessRow.
    /// </summary>
    private OdealBasketRecord MarkCompleted(OdealBasketRecord record, OdealVerdict verdict)
    {
        record.State = OdealBasketState.Completed;
        record.ResolvedUtc = _clock.GetUtcNow();
        record.PaymentId = verdict.SuccessRow?.PaymentId;
        record.InvoiceNumber = verdict.SuccessRow?.InvoiceNumber;
        record.Detail = verdict.Detail;
        // A save that fails with an IO or permission error still returns the changed record, so
        // the caller sees Completed.
        return SaveQuietly(record);
    }

    /// <summary>
    /// The receipt total is the record's TotalMinor, and the issue time is ResolvedUtc, or the
    /// current time if it is not set.
    /// </summary>
    private FiscalReceipt BuildReceipt(OdealBasketRecord record, IReadOnlyList<OdealItem>? items)
    {
        // Belge numarası: fatura numarası, yoksa ödeme kimliği, o da yoksa sepet referansı.
        var documentNumber = FirstNonEmpty(record.InvoiceNumber, record.PaymentId, record.ReferenceCode);
        // The document number falls back from invoice number to payment id to reference;
        // Enumerable.First throws if all three are blank.
        return new FiscalReceipt(
            FiscalReceiptNo: documentNumber,
            FiscalReference: record.ReferenceCode,
            Total: new MoneyMinor(record.TotalMinor),
            VatBreakdown: items is null ? Array.Empty<VatBucket>() : OdealSaleMapper.VatBreakdown(items),
            IssuedAtUtc: record.ResolvedUtc ?? _clock.GetUtcNow());
    }

    // --- İptal / satış durumu --------------------------------------------------------------

    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // Only the in-memory sale for the same transaction is dropped; a basket already posted
        // stays on the device, and a handle that does not match still reports success.
        lock (_lock)
        {
            if (_sale is not null && _sale.Handle.DeviceTransactionId == handle.DeviceTransactionId)
                _sale = null;
        }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// The first open "MDY-" basket is the active document; any further ones are not reported.
    /// </summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct)
    {
        var config = ConfigurationError();
        if (config is not null) return FiscalResult<ActiveFiscalDocument?>.Fail(config);

        var baskets = await _api.ListOpenBasketsAsync(null, ct);
        if (!baskets.Ok) return FiscalResult<ActiveFiscalDocument?>.Fail(ReadFailure(baskets, "cihaz"));

        foreach (var basket in baskets.Value)
        {
            if (basket.ReferenceCode is not { } reference || !reference.StartsWith("MDY-", StringComparison.Ordinal)) continue;

            // İşlem kimliği yerel kayıttan okunur; kayıt yoksa referanstan çözülür.
            var record = _journal.Find(reference);
            // The transaction id comes from the journal when a record exists; otherwise it is
            // parsed back from the reference.
            var transactionId = record?.DeviceTransactionId ?? OdealSaleMapper.TransactionIdFromReference(reference);
            return FiscalResult<ActiveFiscalDocument?>.Ok(ToActiveDocument(reference, transactionId,
                record?.PostedUtc ?? record?.CreatedUtc));
        }

        // Açık sepetler referans taşımıyorsa, çözülmemiş yerel kayıtlar referansla tek tek sorulur.
        if (baskets.Value.Count > 0 && baskets.Value.All(b => b.ReferenceCode is null))
        {
            // Used only when every open basket lacks a reference: each unresolved journal record
            // for this device key is queried by its own reference, and the first with an open
            // basket is returned; failed queries are skipped.
            foreach (var record in _journal.Unresolved(_options.ExternalDeviceKey))
            {
                var by_ref = await _api.ListOpenBasketsAsync(record.ReferenceCode, ct);
                if (by_ref.Ok && by_ref.Value.Count > 0)
                    return FiscalResult<ActiveFiscalDocument?>.Ok(ToActiveDocument(record.ReferenceCode, record.DeviceTransactionId,
                        record.PostedUtc));
            }
        }
        // Null when there are no open baskets, or when the open ones carry other prefixes or no
        // record matches.
        return FiscalResult<ActiveFiscalDocument?>.Ok(null);
    }

    /// <summary>
    /// No configuration check is made here; IsOpen also counts a reference-less basket in the
    /// filtered result as this transaction's document.
    /// </summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct)
    {
        var reference = OdealSaleMapper.ReferenceFor(deviceTransactionId);
        var open = await _api.ListOpenBasketsAsync(reference, ct);
        if (!open.Ok) return FiscalResult<ActiveFiscalDocument?>.Fail(ReadFailure(open, "cihaz"));
        return FiscalResult<ActiveFiscalDocument?>.Ok(
            IsOpen(open.Value, reference) ? ToActiveDocument(reference, deviceTransactionId, _journal.Find(reference)?.PostedUtc) : null);
    }


    private static ActiveFiscalDocument ToActiveDocument(string reference, string tx, DateTimeOffset? at) => new(
        reference,
        false,
        null,
        [],
        tx,
        null,
        false,
        null);

    /// <summary>
    /// Steps run in order: find the active basket, check that it is unpaid, delete it, wait two
    /// seconds, check payment again, then mark the record Abandoned.
    /// </summary>
    public async Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        var active = await GetActiveDocumentAsync(ct);
        if (!active.IsSuccess) return FiscalResult<FiscalCancelInfo?>.Fail(active.Error!);

        // No basket is open, but a record still in Posting or PostUncertain may create one soon,
        // so DeviceBusy is returned as retryable instead of reporting that there is nothing to
        // cancel.
        if (active.Value is null)
        {
            // Açık sepet yok; gönderilmekte olan bir sepet varsa iptal için beklenir.
            var record = _journal.Unresolved(_options.ExternalDeviceKey)
                .FirstOrDefault(r => r.State is OdealBasketState.Posting or OdealBasketState.PostUncertain);
            return record is null
                ? FiscalResult<FiscalCancelInfo?>.Ok(null)
                : FiscalResult<FiscalCancelInfo?>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceBusy,
                    "ODEAL_BASKET_IN_FLIGHT",
                    "Ödeal sepeti gönderiliyor; birkaç saniye sonra tekrar deneyin.",
                    $"ref={record.ReferenceCode}",
                    IsRetryable: true,
                    Condition: FiscalCondition.DeviceBusy));
        }

        var reference = active.Value.DocumentId;
        // With no journal record, a Posted record is made up with CreatedUtc now; it is saved only
        // on the conflict or abandon paths below, and its report window runs from the local day
        // before today to tomorrow.
        var activeRecord = _journal.Find(reference) ?? new OdealBasketRecord
        {
            ReferenceCode = reference,
            DeviceTransactionId = active.Value.DeviceTransactionId ?? string.Empty,
            ExternalDeviceKey = _options.ExternalDeviceKey,
            State = OdealBasketState.Posted,
            CreatedUtc = _clock.GetUtcNow(),
        };

        // Silmeden önce ödemenin alınıp alınmadığına bakılır: alınmışsa iptal edilmez.
        var paid = await PaidCheckAsync(activeRecord, ct);
        // A failed report read blocks the delete, since a paid basket must not be removed.
        if (paid.Error is not null) return FiscalResult<FiscalCancelInfo?>.Fail(paid.Error);
        // A payment already taken makes the cancel fail with SaleAlreadyPaid, so the sale goes on
        // to completion instead.
        if (paid.Paid)
        {
            return FiscalResult<FiscalCancelInfo?>.Fail(new FiscalError(
                FiscalErrorKind.Rejected,
                "ODEAL_ALREADY_PAID",
                "Bu sepetin ödemesi Ödeal'de alınmış; iptal edilemez. Satış tamamlanacak.",
                paid.Detail,
                Condition: FiscalCondition.SaleAlreadyPaid));
        }

        // Deletes by reference.
        var delete = await _api.DeleteBasketAsync(reference, ct);
        if (!delete.Ok)
        {
            // This code means the device is in the middle of taking payment, so the cancel becomes
            // a retryable DeviceBusy instead of a read failure.
            if (delete.ErrorCode == OdealCodeMap.CheckPaymentStatus)
            {
                return FiscalResult<FiscalCancelInfo?>.Fail(new FiscalError(
                    FiscalErrorKind.DeviceBusy,
                    "ODEAL_PAYMENT_IN_PROGRESS",
                    "Ödeme Ödeal cihazında sürüyor; kasadan iptal edilemez. Gerekirse cihaz ekranından iptal edin.",
                    delete.Describe(),
                    IsRetryable: true,
                    Condition: FiscalCondition.DeviceBusy));
            }
            return FiscalResult<FiscalCancelInfo?>.Fail(ReadFailure(delete, "sepet silme"));
        }

        // Silme sırasında ödeme tamamlanmış olabilir: kısa bir beklemeden sonra yeniden bakılır.
        try { await _delay(TimeSpan.FromSeconds(2), ct); }
        catch (OperationCanceledException) { }
        // Payment may finish while the delete is under way, so the report is read again after the
        // pause; a cancelled pause does not skip this second check.
        var after = await PaidCheckAsync(activeRecord, ct);
        if (after.Paid)
        {
            // Silme olmuş olsa da kurtarma süreci rapordan tanıyıp devralabilsin.
            activeRecord.State = OdealBasketState.Conflict;
            // Saving the conflict lets recovery find the paid basket from the report even though
            // it was deleted.
            activeRecord.Detail = "iptal sırasında başarılı ödeme: " + after.Detail;
            SaveQuietly(activeRecord);
            return FiscalResult<FiscalCancelInfo?>.Fail(UnknownOutcome(
                "ODEAL_CONFLICT",
                "İptal sırasında Ödeal'de ödeme alınmış görünüyor; satış kurtarma ile doğrulanacak.",
                after.Detail));
        }

        // Abandoned is what a concurrent AwaitResultAsync reads from disk to return
        // cancelled-by-cashier, and what recovery reports as a cancel from the register.
        activeRecord.State = OdealBasketState.Abandoned;
        activeRecord.ResolvedUtc = _clock.GetUtcNow();
        // A false delete result means the basket was already gone, which still counts as a
        // successful cancel.
        activeRecord.Detail = delete.Value ? "sepet silindi" : "sepet zaten yoktu";
        SaveQuietly(activeRecord);
        return FiscalResult<FiscalCancelInfo?>.Ok(new FiscalCancelInfo("CANCELLED", null));
    }

    /// <summary>
    /// A report row counts as paid when it carries this reference or no reference at all, and its
    /// payment status or basket status is in the configured success vocabularies.
    /// </summary>
    private async Task<PaidResult> PaidCheckAsync(OdealBasketRecord record, CancellationToken ct)
    {
        var (from, to) = ReportWindow(record.CreatedUtc);
        var report = await _api.GetTransactionsAsync(record.ReferenceCode, from, to, ct);
        // On a read failure Paid is false and Error is set, so callers must check Error first.
        if (!report.Ok) return new PaidResult(false, report.Describe(), ReadFailure(report, "rapor"));

        var paid = report.Value.Any(r => (r.BasketReferenceCode is null || r.BasketReferenceCode == record.ReferenceCode)
                                         && (OdealStatusVocabulary.In(_options.Statuses.PaymentSucceeded, r.CurrentStatus)
                                             || OdealStatusVocabulary.In(_options.Statuses.BasketCompleted, r.BasketStatus)));
        // All rows are described in the detail, not just the matching ones.
        var detail = string.Join(" | ", report.Value.Select(r => r.Describe()));
        return new PaidResult(paid, detail, null);
    }

    private sealed record PaidResult(bool Paid, string Detail, FiscalError? Error);

    // --- Kurtarma --------------------------------------------------------------------------

    /// <summary>
    /// Yarıda kalan satışın sonucu, yerel kayıt, ödeme raporu ve açık sepet listesinden belirlenir.
    /// </summary>
    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        // A document id with the "MDY-" prefix is taken as the reference itself; any other id, or
        // null, falls back to the reference derived from the transaction id.
        var reference = deviceDocumentId is not null && deviceDocumentId.StartsWith("MDY-", StringComparison.Ordinal)
            ? deviceDocumentId
            : OdealSaleMapper.ReferenceFor(deviceTransactionId);

        // If no record is found by reference, the transaction id is tried next, which covers a
        // record stored under another reference.
        var record = _journal.Find(reference) ?? _journal.FindByTransaction(deviceTransactionId);
        // Completed and NotSent journal states decide the outcome without any API call, even when
        // configuration is missing.
        if (record is not null && record.State == OdealBasketState.Completed)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.Completed,
                BuildReceipt(record, null),
                "Ödeal ödemesi alınmış ve belge kesilmiş."));
        }
        if (record is not null && record.State == OdealBasketState.NotSent)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                FiscalSaleState.NotCreated,
                null,
                "Ödeal sepeti oluşturmadı (kesin red); ödeme alınmadı."));
        }

        // Without usable configuration the report cannot be read, so the outcome is unknown; the
        // error code goes in as the detail.
        if (ConfigurationError() is { } unresolved)
        {
            return FiscalResult<RecoveryOutcome>.Fail(UnknownOutcome("ODEAL_RESULT_UNREADABLE", unresolved.UserMessage, unresolved.Code));
        }

        // Kaydı olmayan işlem için rapor penceresi son altı günü kapsar.
        var windowRecord = record ?? new OdealBasketRecord
        {
            ReferenceCode = reference,
            DeviceTransactionId = deviceTransactionId,
            ExternalDeviceKey = _options.ExternalDeviceKey,
            CreatedUtc = _clock.GetUtcNow() - TimeSpan.FromDays(6),
        };

        // For the six-day-old made-up record, the window runs from seven local days before today
        // to tomorrow, eight days in all and well under the 31-day cap.
        var (from, to) = ReportWindow(windowRecord.CreatedUtc);
        var report = await _api.GetTransactionsAsync(reference, from, to, ct);
        // A report failure is returned as is; recovery does not guess from the journal alone.
        if (!report.Ok) return FiscalResult<RecoveryOutcome>.Fail(ReadFailure(report, "rapor"));

        var baskets = await _api.ListOpenBasketsAsync(reference, ct);
        if (!baskets.Ok) return FiscalResult<RecoveryOutcome>.Fail(ReadFailure(baskets, "cihaz"));
        // The list is filtered by reference, and IsOpen also counts any basket returned without a
        // reference.
        var open = IsOpen(baskets.Value, reference);

        // With a record, its expected total is used; without one, the successful report rows are
        // summed, rows with no amount counting as 0. For example, succeeded rows of 1500 and 500
        // give 2000.
        var total = record is not null
            ? record.TotalMinor
            : report.Value
                .Where(r => OdealStatusVocabulary.In(_options.Statuses.PaymentSucceeded, r.CurrentStatus))
                .Sum(r => r.AmountMinor ?? 0);

        const FiscalSaleState ok = FiscalSaleState.Completed;
        const FiscalSaleState no = FiscalSaleState.NotCreated;
        const FiscalSaleState cancelled = FiscalSaleState.Cancelled;
        const FiscalSaleState pending = FiscalSaleState.PendingVerification;

        // The same evaluator as the poll loop, so recovery and waiting reach the same verdict from
        // the same report.
        var evaluation = OdealResultEvaluator.Evaluate(report.Value, reference, total, open, _options.Statuses);

        // Sepet iptal edilmiş ya da bırakılmışsa ve raporda başarılı ödeme yoksa iptal kesindir.
        if (record is { State: OdealBasketState.Cancelled or OdealBasketState.Abandoned }
            && evaluation.Kind != OdealVerdictKind.Completed)
        {
            // A cancel or abandon in the journal holds unless the report shows a completed
            // payment, so a failed or pending report row cannot undo it.
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                cancelled,
                null,
                record.State == OdealBasketState.Abandoned
                    ? "Ödeal sepeti kasadan iptal edildi; ödeme alınmadı."
                    : "Ödeme Ödeal cihazında iptal edildi."));
        }

        // The verdict is applied in order: completed, conflict, cancelled, and finally the pending
        // cases, which depend on openness and elapsed time.
        switch (evaluation.Kind)
        {
            case OdealVerdictKind.Completed:
            {
                // İptal/bırakma kaydından sonra gelen başarılı ödeme bir çelişkidir.
                if (record is { State: OdealBasketState.Cancelled or OdealBasketState.Abandoned })
                {
                    // A paid basket after a local cancel is saved as a conflict and reported as
                    // PendingVerification, not completed, so it can be checked by hand.
                    record.State = OdealBasketState.Conflict;
                    record.Detail = "iptal/bırakma SONRASI başarılı ödeme: " + evaluation.Detail;
                    SaveQuietly(record);
                    return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                        pending,
                        null,
                        "Ödeal sepeti iptal edildikten sonra ödeme alınmış görünüyor; Ödeal panelinden doğrulayın."));
                }
                // With no record, one is made up and saved by MarkCompleted, so a later recovery
                // of the same transaction returns Completed from the journal without calling the
                // API.
                var completed = MarkCompleted(record ?? new OdealBasketRecord
                {
                    ReferenceCode = reference,
                    DeviceTransactionId = deviceTransactionId,
                    ExternalDeviceKey = _options.ExternalDeviceKey,
                    TotalMinor = total,
                    CreatedUtc = _clock.GetUtcNow(),
                }, evaluation);
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(
                    ok,
                    BuildReceipt(completed, null),
                    $"Ödeal ödemesi alınmış (ödeme {completed.PaymentId ?? "-"}, belge {completed.InvoiceNumber ?? "-"})."));
            }

            // Conflicts are left for verification and are not saved to the journal here.
            case OdealVerdictKind.Conflict:
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(pending, null, $"Ödeal'den çelişkili sonuç: {evaluation.Detail}"));

            case OdealVerdictKind.Cancelled:
                // Only an existing record is marked Cancelled; with no record, the cancel is
                // reported but nothing is written.
                if (record is not null)
                {
                    record.State = OdealBasketState.Cancelled;
                    record.ResolvedUtc = _clock.GetUtcNow();
                    record.Detail = evaluation.Detail;
                    SaveQuietly(record);
                }
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(cancelled, null, "Ödeme Ödeal cihazında iptal edildi."));

            default:
                // Hâlâ cihazda bekliyor.
                if (open)
                {
                    // A basket still open is not judged yet, whatever its age.
                    return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(pending, null, "Sepet Ödeal cihazında hâlâ ödeme bekliyor."));
                }

                if (record is null)
                {
                    // No record, no open basket and no successful payment mean the post never took
                    // place, so the sale was not created.
                    return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(no, null, "Ödeal'de bu işleme ait sepet ya da ödeme yok; sepet gönderilmemiş."));
                }

                // Listede yok, başarılı ödeme de yok: bekleme süresi dolana kadar karar verilmez.
                var overdue = _clock.GetUtcNow() - (record.PostedUtc ?? record.CreatedUtc);
                // A confirmed post waits AbsentResolveAfter; any other unresolved state waits
                // UnconfirmedPostGrace. The time is counted from PostedUtc, or from CreatedUtc
                // when the post time is unknown.
                var grace = record.State == OdealBasketState.Posted
                    ? _options.AbsentResolveAfter
                    : _options.UnconfirmedPostGrace;
                // For example, a basket posted 10 minutes ago with a 15-minute grace gives pending
                // with "10 dk; 15 dk beklenir".
                if (overdue < grace)
                {
                    return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(pending, null, $"Ödeal sonucu henüz kesinleşmedi ({(int)overdue.TotalMinutes} dk; {(int)grace.TotalMinutes} dk beklenir). {evaluation.Detail}"));
                }

                // Süre doldu ve ödeme kaydı yok: sepet ödenmeden kapanmış sayılır.
                record.State = OdealBasketState.Cancelled;
                // After the grace, a basket that is missing and unpaid is saved as Cancelled, so
                // later recoveries return Cancelled from the journal state check above.
                record.ResolvedUtc = _clock.GetUtcNow();
                record.Detail = $"{(int)overdue.TotalMinutes} dk boyunca ödeme kaydı yok: {evaluation.Detail}";
                SaveQuietly(record);
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(cancelled, null, "Ödeal sepeti ödenmeden kapandı (raporda başarılı ödeme yok); mali belge kesilmedi."));
        }
    }

    /// <summary>
    /// The payment is cancelled through the API by reference, chosen the same way as in recovery;
    /// nothing is read from or written to the journal.
    /// </summary>
    public async Task<FiscalResult<FiscalCancelInfo>> CancelCompletedSaleAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct)
    {
        var config = ConfigurationError();
        if (config is not null) return FiscalResult<FiscalCancelInfo>.Fail(config);

        var reference = deviceDocumentId is not null && deviceDocumentId.StartsWith("MDY-", StringComparison.Ordinal)
            ? deviceDocumentId
            : OdealSaleMapper.ReferenceFor(deviceTransactionId);

        // Unknown (a timeout included) becomes an unknown outcome because the cancel may have taken effect.
        // Other non-rejected outcomes go through ReadFailure.
        var cancel = await _api.CancelPaymentAsync(reference, ct);
        // Success carries no extra data beyond the fixed "CANCELLED" status.
        if (cancel.Ok) return FiscalResult<FiscalCancelInfo>.Ok(new FiscalCancelInfo("CANCELLED", null));

        FiscalError error;
        switch (cancel.Outcome)
        {
            // A rejection carries the server message and points to a refund on the device, since
            // the cancel may be refused once the day has been closed.
            case OdealCallOutcome.Rejected:
                error = new FiscalError(
                    FiscalErrorKind.Rejected,
                    "ODEAL_CANCEL_REJECTED",
                    "Ödeal ödeme iptalini kabul etmedi" + (string.IsNullOrWhiteSpace(cancel.Message) ? "." : $": {cancel.Message}") +
                    " Gün sonu alınmışsa iptal yerine iade gerekir (Ödeal cihazından).",
                    cancel.Describe(),
                    Condition: FiscalCondition.RequestInvalid);
                break;

            case OdealCallOutcome.Unknown:
                error = UnknownOutcome(
                    "ODEAL_RESULT_UNKNOWN",
                    "Ödeal iptal isteğine yanıt vermedi; iptalin gerçekleşip gerçekleşmediğini Ödeal panelinden kontrol edin.",
                    cancel.Describe());
                break;

            // Network and credential outcomes go through ReadFailure, the network case as a
            // retryable DeviceUnavailable.
            default:
                error = ReadFailure(cancel, "iptal");
                break;
        }
        return FiscalResult<FiscalCancelInfo>.Fail(error);
    }

    // --- Bilinçli desteklenmeyenler --------------------------------------------------------

    /// <summary>
    /// Ödeal entegrasyon API'si iade çağrısı sunmuyor; açık bir red dönülür.
    /// </summary>
    public Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt>.Fail(Unsupported(
            "Ödeal entegrasyon API'si iadeyi desteklemiyor; iadeyi Ödeal cihazından yapın.")));

    /// <summary>
    /// These report operations fail at once with a Rejected "ODEAL_UNSUPPORTED" error, without
    /// calling the API.
    /// </summary>
    public Task<FiscalResult<FiscalReceipt?>> GetLastReceiptAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt?>.Fail(Unsupported(
            "Ödeal entegrasyon API'sinde son fişi sorgulama çağrısı yok.")));

    public Task<FiscalResult<FiscalTransactionSnapshot?>> GetLastTransactionAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalTransactionSnapshot?>.Fail(Unsupported(
            "Ödeal entegrasyon API'sinde son işlemi sorgulama çağrısı yok.")));

    public Task<FiscalResult<ReportResult?>> PrintXReportAsync(CancellationToken ct)
        => Task.FromResult<FiscalResult<ReportResult?>>(FiscalResult<ReportResult?>.Fail(Unsupported(
            "X raporunu Ödeal cihazının kendi menüsünden alın.")));

    public Task<FiscalResult<ReportResult?>> PrintZReportAsync(CancellationToken ct)
        => Task.FromResult<FiscalResult<ReportResult?>>(FiscalResult<ReportResult?>.Fail(Unsupported(
            "Gün sonu (Z) raporunu Ödeal cihazının kendi menüsünden alın.")));

    // --- Yardımcılar -----------------------------------------------------------------------

    private SaleState? RequireSale(FiscalSaleHandle handle, out FiscalError? error)
    {
        // Must be called while holding _lock; the handle is matched by DeviceTransactionId alone,
        // so its SaleId and start time are not compared.
        if (_sale is null || _sale.Handle.DeviceTransactionId != handle.DeviceTransactionId)
        {
            error = new FiscalError(
                FiscalErrorKind.RequestInvalid,
                "ODEAL_REQUEST_INVALID",
                "Açık Ödeal satışı yok.",
                "BeginFiscalSale çağrılmadan kalem/ödeme/tamamlama istendi",
                Condition: FiscalCondition.RequestInvalid);
            return null;
        }
        error = null;
        return _sale;
    }

    /// <summary>
    /// Returns the record that the journal save returns; on IO or permission errors the in-memory
    /// record is returned unsaved, and other exceptions propagate to the caller.
    /// </summary>
    private OdealBasketRecord SaveQuietly(OdealBasketRecord record)
    {
        try { return _journal.Save(record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return record;
        }
    }

    /// <summary>Rapor aralığı Türkiye yerel gününe göredir: kayıttan bir gün önceden yarına kadar.</summary>
    private (DateOnly From, DateOnly To) ReportWindow(DateTimeOffset createdUtc)
    {
        // The Turkey offset is fixed at +3 hours: a record created at 22:30 UTC falls at 01:30 on
        // the next local day, and the window starts one day before that local date.
        var local = createdUtc.ToOffset(TurkeyOffset);
        var from = DateOnly.FromDateTime(local.DateTime).AddDays(-1);
        var localNow = _clock.GetUtcNow().ToOffset(TurkeyOffset);
        var to = DateOnly.FromDateTime(localNow.DateTime).AddDays(1);
        // Aralık en fazla 31 gün.
        const int maxDays = 31;
        // The span is capped at 31 days by moving the start forward; a record 40 days old gets a
        // window of 31 days ending tomorrow.
        if (to.DayNumber - from.DayNumber > maxDays)
        {
            from = to.AddDays(-maxDays);
        }
        return (from, to);
    }

    /// <summary>
    /// Missing settings are checked before the sandbox rule, so an incomplete sandbox setup reports
    /// what is missing first.
    /// </summary>
    private FiscalError? ConfigurationError()
    {
        var missing = _options.MissingConfiguration();
        if (missing is not null)
        {
            return new FiscalError(
                FiscalErrorKind.DeviceUnavailable,
                "ODEAL_NOT_CONFIGURED",
                $"{missing} Ayarlar ▸ Mali Cihaz'dan Ödeal bilgilerini tamamlayın.",
                missing,
                Condition: FiscalCondition.RequestInvalid);
        }

        if (_options.IsSandbox && !_options.AllowSandbox)
        {
            // Sandbox ortamı açıkça izin verilmeden kullanılmaz: orada kesilen belgeler mali değildir.
            return new FiscalError(
                FiscalErrorKind.NotPermitted,
                "ODEAL_SANDBOX",
                "Ödeal SANDBOX (test) ortamına bağlısınız; burada kesilen belgeler gerçek mali belge DEĞİLDİR. Canlı kullanım için üretim ortamını ve canlı anahtarları girin.",
                "Fiscal:Odeal:Environment=sandbox ve AllowSandbox kapalı",
                Condition: FiscalCondition.RequestInvalid);
        }

        return null;
    }

    /// <summary>
    /// Turns a failed call of any result type into an error; the `what` text names the request in
    /// the message, for example "Ödeal cihaz isteğini kabul etmedi".
    /// </summary>
    private static FiscalError ReadFailure<T>(OdealCall<T> call, string what)
    {
        switch (call.Outcome)
        {
            case OdealCallOutcome.CredentialProblem:
                return new FiscalError(
                    FiscalErrorKind.UnsupportedOperation,
                    "ODEAL_AUTH",
                    "Ödeal anahtarları reddedildi" + (string.IsNullOrWhiteSpace(call.Message) ? "." : $" ({call.Message}).") +
                    " Ayarlar ▸ Mali Cihaz'da Ödeal iş yeri anahtarını ve gizli anahtarı kontrol edin.",
                    call.Describe(),
                    Condition: FiscalCondition.UnsupportedOperation);

            case OdealCallOutcome.Rejected:
                // Account problems get their own code and fall back to the numeric error code when
                // the server sends no message.
                if (OdealCodeMap.IsAccountProblem(call.ErrorCode))
                {
                    return new FiscalError(
                        FiscalErrorKind.Rejected,
                        "ODEAL_ACCOUNT",
                        $"Ödeal hesabı/cihazı satış almaya uygun değil: {call.Message ?? call.ErrorCode?.ToString(CultureInfo.InvariantCulture)}. Ödeal çağrı merkezine başvurun.",
                        call.Describe(),
                        Condition: FiscalCondition.RequestInvalid);
                }
                return new FiscalError(
                    FiscalErrorKind.RequestInvalid,
                    "ODEAL_REQUEST_INVALID",
                    $"Ödeal {what} isteğini kabul etmedi" + (string.IsNullOrWhiteSpace(call.Message) ? "." : $": {call.Message}"),
                    call.Describe(),
                    Condition: FiscalCondition.RequestInvalid);

            // Network errors, unknown outcomes and any other outcomes all map to a retryable
            // DeviceUnavailable error.
            default:
                return new FiscalError(
                    FiscalErrorKind.DeviceUnavailable,
                    "ODEAL_UNREACHABLE",
                    "Ödeal sunucusuna ulaşılamıyor. İnternet bağlantısını kontrol edin; sürerse teknik servise başvurun.",
                    call.Describe(),
                    IsRetryable: true,
                    Condition: FiscalCondition.DeviceUnavailable);
        }
    }

    /// <summary>
    /// Sepet oluşturulamadığında hatanın türüne göre kullanıcı hatası üretilir.
    /// </summary>
    private static FiscalError MapRejection(OdealCall<long?> call)
    {
        // NetworkError reaches here when every post attempt hit the network, since such a run ends
        // as NotCreated; it and the credential and account cases reuse the ReadFailure messages.
        if (call.Outcome == OdealCallOutcome.NetworkError)
        {
            return ReadFailure(call, "sepet");
        }
        if (call.Outcome == OdealCallOutcome.CredentialProblem)
        {
            return ReadFailure(call, "sepet");
        }
        if (OdealCodeMap.IsAccountProblem(call.ErrorCode))
        {
            return ReadFailure(call, "sepet");
        }
        // An amount or payment-count mismatch gets the total-mismatch condition, so callers can
        // tell a pricing problem from other rejections.
        if (call.ErrorCode is OdealCodeMap.UnmatchedPaymentAmount or OdealCodeMap.UnmatchedPaymentCount)
        {
            return new FiscalError(
                FiscalErrorKind.Rejected,
                "ODEAL_TOTAL_MISMATCH",
                "Ödeal sepet tutarını/ödemeleri kabul etmedi; mali belge kesilmedi." +
                (call.Message is null ? string.Empty : $" ({call.Message})"),
                call.Describe(),
                Condition: FiscalCondition.SaleTotalMismatch);
        }
        return new FiscalError(
            FiscalErrorKind.Rejected,
            "ODEAL_REQUEST_INVALID",
            "Ödeal sepeti kabul etmedi; mali belge kesilmedi." +
            (call.Message is null ? string.Empty : $" ({call.Message})"),
            call.Describe(),
            Condition: FiscalCondition.RequestInvalid);
    }

    /// <summary>
    /// The detail falls back to the error code when no detail is given, and the condition is always
    /// SaleOutcomeUnknown.
    /// </summary>
    private static FiscalError UnknownOutcome(string code, string userMessage, string? detail)
        => new(FiscalErrorKind.UnknownOutcome, code, userMessage, detail ?? code, false, true, false, FiscalCondition.SaleOutcomeUnknown);

    private static FiscalError TotalMismatch(string message, string detail)
        => new(FiscalErrorKind.Rejected, "ODEAL_TOTAL_MISMATCH", message, detail, Condition: FiscalCondition.SaleTotalMismatch);

    private static FiscalError PaymentUnsupported(string message, string detail)
        => new(FiscalErrorKind.Rejected, "ODEAL_PAYMENT_UNSUPPORTED", message, detail, Condition: FiscalCondition.RequestInvalid);

    private static FiscalError Unsupported(string message)
        => new(FiscalErrorKind.Rejected, "ODEAL_UNSUPPORTED", message, "desteklenmeyen işlem", Condition: FiscalCondition.RequestInvalid);

    /// <summary>
    /// Returns the first value that is not null or whitespace, in argument order.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.First(v => !string.IsNullOrWhiteSpace(v))!;

    /// <summary>
    /// Trims first and then keeps at most max characters: "  abcdef " with max 3 gives "abc".
    /// </summary>
    private static string Cut(string value, int max)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// State of the sale being built. Its lists are changed under _lock by the add and complete
    /// calls; it lives from BeginFiscalSaleAsync until it is replaced or cleared.
    /// </summary>
    private sealed class SaleState
    {
        public SaleState(
            FiscalSaleHandle handle,
            string reference,
            string? cashierName,
            OdealCustomerAddress? address,
            OdealBasketRecord? resume)
        {
            Handle = handle;
            Reference = reference;
            CashierName = cashierName;
            Address = address;
            Resume = resume;
        }

        public List<FiscalItem> Items { get; } = new();

        /// <summary>
        /// Each entry is the mapped payment type string and a positive minor amount, in the order
        /// the payments were added.
        /// </summary>
        public List<(string, long)> Payments { get; } = new();

        public FiscalSaleHandle Handle { get; }

        public string Reference { get; }

        public string? CashierName { get; }

        public OdealCustomerAddress? Address { get; }

        /// <summary>
        /// Non-null only for a sale resumed from the journal; such a sale is awaited, not posted
        /// again.
        /// </summary>
        public OdealBasketRecord? Resume { get; }

        /// <summary>
        /// The sum of all accepted total discounts, in minor units; it starts at 0.
        /// </summary>
        public long DiscountMinor { get; set; }
    }
}
