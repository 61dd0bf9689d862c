/*
 * Implements the fiscal device contract on top of a Token bridge client, which talks either to a
 * local bridge or to the Token cloud, as its Channel reports. A sale is built in memory.
 * BeginFiscalSaleAsync checks the device and stores one SaleState under _lock, together with a
 * copy of the device's sections. The item, discount and payment calls validate their input and
 * append to that state. CompleteSaleAsync checks the totals, posts a single basket (or reuses a
 * resumed basket record), then polls the bridge until the basket leaves its slot-holding state or
 * the timeout ends, and maps the final state to a receipt or an error. Recovery and
 * active-document queries read basket records back from the bridge by transaction or basket id,
 * and every failure is turned into a FiscalError.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using Drabeno.TokenBridge;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Beko X30 TR (Token X Connect) mali cihaz sürücüsü — mali cihaz sözleşmesinin (<see cref="IFiscalDevice"/>)
/// Token köprüsü ya da Token bulutu üzerinden gerçekleştirilmesi.
/// </summary>
public sealed class TokenFiscalAdapter : IFiscalDevice
{
    /// <summary>
    /// Driver key used when no explicit provider code is given and the bridge channel is anything
    /// other than Cloud.
    /// </summary>
    public const string ProviderCode = "token-x30-tr";
    /// <summary>Bulut üzerinden çalışan Token kablosuz hattı.</summary>
    public const string WirelessProviderCode = "token-x30-tr-wireless";

    /// <summary>
    /// Upper bound for one long-poll wait in AwaitResultAsync. The overall deadline is
    /// SaleResultTimeout, so a longer timeout is covered by several polls of at most 30 seconds
    /// each.
    /// </summary>
    private static readonly TimeSpan MaxPoll = TimeSpan.FromSeconds(30);

    private readonly ITokenBridgeClient _bridge;
    private readonly TokenConnectionOptions _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards _sale. Every method that reads or changes the open sale takes this lock, so calls
    /// running at the same time see one consistent SaleState.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _providerCode;

    /// <summary>
    /// The single open sale. It is replaced by each BeginFiscalSaleAsync or BeginResumeAsync, and
    /// in this class it is set back to null only by CancelSaleAsync when the transaction id
    /// matches.
    /// </summary>
    private SaleState? _sale;

    /// <summary>
    /// The clock defaults to the system clock. When providerCode is null, the key follows the
    /// channel: Cloud gives WirelessProviderCode, and any other channel gives ProviderCode.
    /// </summary>
    public TokenFiscalAdapter(ITokenBridgeClient bridge, TokenConnectionOptions options, TimeProvider? clock = null, string? providerCode = null)
    {
        _bridge = bridge;
        _options = options;
        _clock = clock ?? TimeProvider.System;
        _providerCode = providerCode ?? (bridge.Channel == TokenChannel.Cloud ? WirelessProviderCode : ProviderCode);
    }

    // Aynı Beko X30 TR, iki hat — sağlayıcı kodu hatta göre seçilir.
    public string DriverKey => _providerCode;

    /// <summary>
    /// Affects only user-facing wording, some error codes and the pairing id prefix; the requests
    /// sent to the bridge are the same on both channels.
    /// </summary>
    private bool IsCloud => _bridge.Channel == TokenChannel.Cloud;
    private string Link => IsCloud ? "Token bulutu" : "Token köprüsü";

    /// <summary>
    /// Stored error codes are classified by the shared Token code table, the same table MapRecord
    /// uses for failed sales.
    /// </summary>
    public FiscalCondition ClassifyStoredCode(string code) => TokenCodeMap.Classify(code);

    /// <summary>
    /// Only these three capabilities are advertised. ApplyLineDiscountAsync exists to satisfy the
    /// contract but always fails.
    /// </summary>
    public FiscalDeviceCapabilities Capabilities =>
        FiscalDeviceCapabilities.SaleTransaction
        | FiscalDeviceCapabilities.DiscountAmount
        | FiscalDeviceCapabilities.PaymentTypes;

    /// <summary>
    /// The config is ignored; initialization is just a device read with the same checks as
    /// GetDeviceInfoAsync.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct)
        => await GetDeviceInfoAsync(ct);

    /// <summary>
    /// The result comes from ReadDeviceAsync, so bridge failures and disallowed mock or test modes
    /// fail first. After that, the device must be connected and its fiscal id must match the
    /// configured serial number.
    /// </summary>
    public async Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct)
    {
        var (device, error) = await ReadDeviceAsync(ct);
        if (error is not null) return FiscalResult<DeviceInfo>.Fail(error);
        // A missing snapshot and a disconnected device are reported the same way, through
        // MapRefusal with the DEVICE_DISCONNECTED reason.
        if (device is null || !device.Connected) return FiscalResult<DeviceInfo>.Fail(MapRefusal("DEVICE_DISCONNECTED", null));
        // The serial check runs only when both the configured serial and the device fiscal id are
        // non-blank, and it ignores case. Both values go through Mask in the detail text, so only
        // their last four characters appear.
        if (!string.IsNullOrWhiteSpace(_options.SerialNumber)
            && !string.IsNullOrWhiteSpace(device.FiscalId)
            && !string.Equals(device.FiscalId, _options.SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            return FiscalResult<DeviceInfo>.Fail(new FiscalError(
                FiscalErrorKind.DeviceMismatch, "TOKEN_SERIAL_MISMATCH",
                "Bağlanan Token yazarkasasının numarası, ayarlarda kayıtlı numarayla uyuşmuyor.",
                $"beklenen={Mask(_options.SerialNumber)} cihaz={Mask(device.FiscalId)}", false, false, false,
                FiscalCondition.ServiceUnavailable));
        }

        // For the mock and cloud-test modes the model text is replaced by labels saying it is a
        // simulation or a test environment; every other mode reports device.Model as is. These
        // labels are only reachable when AllowMockBridge lets ReadDeviceAsync pass those modes.
        string model;
        switch (device.Mode)
        {
            case "mock":      model = "Beko X30 TR (SİMÜLASYON — gerçek cihaz değil)"; break;
            case "cloud-test": model = "Beko X30 TR (TOKEN TEST ORTAMI — gerçek mali fiş değil)"; break;
            default:          model = device.Model; break;
        }

        // The version text differs by channel. On Cloud it is the SDK version, or "Token Cloud"
        // when that is null. On the bridge it is the SDK version, or "?", plus the bridge version.
        // The boolean is true only when the device reported a non-blank fiscal id.
        return FiscalResult<DeviceInfo>.Ok(new DeviceInfo(
            model,
            device.FiscalId ?? string.Empty,
            IsCloud
                ? $"{(device.SdkVersion ?? "Token Cloud")} · kablosuz"
                : $"Token SDK {device.SdkVersion ?? "?"} · köprü {device.BridgeVersion}",
            !string.IsNullOrWhiteSpace(device.FiscalId),
            _clock.GetUtcNow()));
    }

    /// <summary>
    /// Pairing needs the full device check first. The pairing id is the channel prefix plus the
    /// serial; for example, serial "ABC123" over Cloud gives "token-cloud:ABC123".
    /// </summary>
    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct)
    {
        var device = await GetDeviceInfoAsync(ct);
        if (!device.IsSuccess) return FiscalResult<PairingInfo>.Fail(device.Error!);

        return FiscalResult<PairingInfo>.Ok(new PairingInfo(
            (IsCloud ? "token-cloud:" : "token-wired:") + device.Value.SerialNumber,
            _clock.GetUtcNow(),
            device.Value.SerialNumber));
    }

    /// <summary>
    /// No bridge call is made; unpairing always succeeds, because nothing is held on the device
    /// side.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct) => Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));

    /// <summary>
    /// Reports healthy when the device is Ready, and also when it is busy only because a basket is
    /// in flight. For example, ReadyReason "BASKET_IN_FLIGHT" with Ready false gives a healthy
    /// "BUSY" status. Any other not-ready state becomes an error built from ReadyReason, defaulting
    /// to the disconnected reason.
    /// </summary>
    public async Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct)
    {
        var (device, error) = await ReadDeviceAsync(ct);
        if (error is not null) return FiscalResult<HealthStatus>.Fail(error);
        if (device is null) return FiscalResult<HealthStatus>.Fail(MapRefusal("DEVICE_DISCONNECTED", null));
        if (device.Ready || device.ReadyReason == "BASKET_IN_FLIGHT")
        {
            return FiscalResult<HealthStatus>.Ok(new HealthStatus(
                true,
                device.Ready ? "READY" : "BUSY",
                $"{device.Model} · kısım {device.Sections.Count}" + (device.Mode == "mock" ? " · SİMÜLASYON" : string.Empty),
                _clock.GetUtcNow()));
        }
        return FiscalResult<HealthStatus>.Fail(MapRefusal(device.ReadyReason ?? "DEVICE_DISCONNECTED", device.Problem));
    }

    /// <summary>
    /// Calls the bridge directly, so the mock and test-mode check in ReadDeviceAsync does not apply
    /// here. A failed read, fiscal info that is not loaded yet, or an empty section list all give
    /// Ok(null) instead of an error.
    /// </summary>
    public async Task<FiscalResult<IReadOnlyList<int>?>> GetSupportedVatRatesAsync(CancellationToken ct)
    {
        // Token'da KDV oranları yazarkasadaki kısımlardan okunur.
        var read = await _bridge.GetDeviceAsync(ct);
        var device = read.Ok ? read.Value : null;
        if (device is null || !device.FiscalInfoLoaded || device.Sections.Count == 0) return FiscalResult<IReadOnlyList<int>?>.Ok(null);
        return FiscalResult<IReadOnlyList<int>?>.Ok(TokenSaleMapper.DistinctVatRates(device.Sections));
    }

    /// <summary>
    /// Asks the bridge to re-read the device. A failed call is mapped with sentSomething false,
    /// because a refresh sends no sale data.
    /// </summary>
    public async Task<FiscalResult<string>> RefreshTerminalDataAsync(CancellationToken ct)
    {
        // Cihaz bilgileri yeniden okunur ve dönüş notuna yansıtılır.
        var read = await _bridge.RefreshDeviceAsync(ct);
        if (!read.Ok) return FiscalResult<string>.Fail(MapBridgeFailure(read.Failure, read.Detail, sentSomething: false));
        var device = read.Value;
        return device.Connected
            ? FiscalResult<string>.Ok($"{device.Model}: kısım/ürün bilgisi yeniden okunuyor (şu an {device.Sections.Count} kısım).")
            : FiscalResult<string>.Fail(MapRefusal("DEVICE_DISCONNECTED", null));
    }

    /// <summary>
    /// The handle is created before any device read, so a resumed sale and a fresh sale return the
    /// same kind of handle. A non-blank ResumeDeviceDocumentId skips the readiness check entirely
    /// and continues an existing basket instead.
    /// </summary>
    public async Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct)
    {
        var handle = new FiscalSaleHandle(request.DeviceTransactionId, request.SaleId, _clock.GetUtcNow());
        if (!string.IsNullOrWhiteSpace(request.ResumeDeviceDocumentId)) return await BeginResumeAsync(request, handle, ct);

        var (device, error) = await ReadDeviceAsync(ct);
        if (error is not null) return FiscalResult<FiscalSaleHandle>.Fail(error);
        // A fresh sale needs a Ready device. Its ReadyReason and Problem are passed to MapRefusal,
        // and a missing snapshot falls back to the disconnected reason.
        if (device is null || !device.Ready) return FiscalResult<FiscalSaleHandle>.Fail(MapRefusal(device?.ReadyReason ?? "DEVICE_DISCONNECTED", device?.Problem));
        // Any previous open sale is overwritten. The sections are copied with ToList, so later
        // device reads do not change the list this sale checks VAT rates against. The basket id
        // comes from BasketIdFor, the same helper RecoverInterruptedTransactionAsync uses to look
        // baskets up.
        lock (_lock)
        {
            _sale = new SaleState(handle, TokenSaleMapper.BasketIdFor(request.DeviceTransactionId), device.Sections.ToList(), null);
        }
        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    /// <summary>
    /// Continues a basket that is already known to the bridge. Its record is read with a zero wait,
    /// and any read failure or missing record is reported as an unknown outcome, because the basket
    /// may already have reached the device.
    /// </summary>
    private async Task<FiscalResult<FiscalSaleHandle>> BeginResumeAsync(BeginFiscalSaleRequest request, FiscalSaleHandle handle, CancellationToken ct)
    {
        var previous = await _bridge.GetBasketAsync(request.ResumeDeviceDocumentId!, TimeSpan.Zero, ct);
        if (!previous.Ok) return FiscalResult<FiscalSaleHandle>.Fail(UnknownOutcome("TOKEN_RESULT_UNREADABLE", "Önceki sepetin durumu okunamadı.", previous.Detail));
        if (previous.Value is null) return FiscalResult<FiscalSaleHandle>.Fail(UnknownOutcome("TOKEN_RESULT_UNREADABLE", "Devam ettirilecek sepet köprü kaydında bulunamadı.", $"basket={request.ResumeDeviceDocumentId}"));
        var record = previous.Value;
        // Yarım kalmış sepet yerinde devam ettirilir; yalnız odacığı tutan ya da fişi kesilmiş sepet kabul edilir.
        if (!record.State.HoldsSlot() && record.State != BasketState.Completed)
        {
            return FiscalResult<FiscalSaleHandle>.Fail(UnknownOutcome("TOKEN_RESULT_UNKNOWN", "Önceki sepet artık devam ettirilemez; durumu kurtarma ile belirlenecek.", $"state={record.State}"));
        }
        // A device read error is ignored here. The sections may then be empty, which AddItem
        // handles for resumed sales by using a placeholder section.
        var (device, _) = await ReadDeviceAsync(ct);
        lock (_lock)
        {
            // The found record is kept as Resume, so CompleteSaleAsync compares totals against it
            // instead of posting a new basket.
            _sale = new SaleState(handle, record.BasketId, device?.Sections.ToList() ?? [], record);
        }
        return FiscalResult<FiscalSaleHandle>.Ok(handle);
    }

    /// <summary>
    /// Runs synchronously; the work happens in AddItem under the lock.
    /// </summary>
    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct)
        => Task.FromResult(AddItem(handle, item, null));

    /// <summary>
    /// A department sale becomes one generic item named "KISIM n". The department number is also
    /// passed separately, so the section lookup in AddItem uses it.
    /// </summary>
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct)
    {
        // Kısım, kısım numarasıyla tek bir kalem gibi gönderilir.
        var asItem = new FiscalItem(0, $"KISIM {item.DepartmentNo}", new QuantityScaled(1000), "Adet", item.Amount, item.VatRate, item.DepartmentNo);
        return Task.FromResult(AddItem(handle, asItem, item.DepartmentNo));
    }

    /// <summary>
    /// Each item must map to a device section with the same VAT rate, optionally narrowed by
    /// department number, and must pass the mapper's price and quantity limits. Otherwise the whole
    /// call fails and the sale state is left unchanged.
    /// </summary>
    private FiscalResult<Unit> AddItem(FiscalSaleHandle handle, FiscalItem item, int? departmentNo)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return FiscalResult<Unit>.Fail(error!);
            var section = TokenSaleMapper.SectionForVat(sale.Sections, item.VatRate.BasisPoints, departmentNo ?? item.DepartmentNo);
            // A resumed basket is not posted again, so its items only feed the total check and the
            // VAT breakdown. A placeholder section 0 carrying the item's own rate lets them
            // through even when no section matches.
            if (section is null && sale.Resume is not null)
            {
                section = new SectionInfo { SectionNo = 0, TaxPercent = item.VatRate.BasisPoints };
            }
            if (section is null)
            {
                // Lists the device's rates for the message by turning basis points into percent
                // with up to two decimals. For example, 2000 becomes "%20" and 850 becomes "%8.5".
                var rates = string.Join(", ", TokenSaleMapper.DistinctVatRates(sale.Sections).Select(r => "%" + (r / 100d).ToString("0.##", CultureInfo.InvariantCulture)));
                return FiscalResult<Unit>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_VAT_NOT_DEFINED",
                    $"'{item.Name}': %{item.VatRate.BasisPoints / 100d:0.##} KDV oranı Token cihazında tanımlı bir kısımla eşleşmiyor " +
                    $"(cihazdaki oranlar: {rates}).",
                    $"vat_bp={item.VatRate.BasisPoints} kısım_sayısı={sale.Sections.Count}", false, false, false, FiscalCondition.TaxMismatch));
            }
            // ToBasketItem returns null when the price or quantity is outside what the device
            // accepts; that is reported as a total mismatch.
            var line = TokenSaleMapper.ToBasketItem(item, section, _options.QuantityMode);
            if (line is null)
            {
                return FiscalResult<Unit>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_TOTAL_MISMATCH",
                    $"'{item.Name}': fiyat/miktar Token cihazının kabul edeceği sınırların dışında.",
                    $"unit={item.UnitPrice.Minor} qty={item.Quantity.Scaled}", false, false, false,
                    FiscalCondition.TotalMismatch));
            }
            // Items and VatLines grow in step. VatLines keeps each line total with its basis
            // points, so BuildReceipt can later split the total by VAT rate.
            sale.Items.Add(line);
            sale.VatLines.Add((line.LineTotalMinor, item.VatRate.BasisPoints));
            return FiscalResult<Unit>.Ok(Unit.Value);
        }
    }

    /// <summary>
    /// Always fails. The discount would only be possible on the whole basket, and moving it there
    /// would change the line amounts.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct)
    {
        // Token indirimi yalnız bütün sepete uygulanır; kalem bazlı değil.
        // Sessizce sepet indirimine çevirmek satır tutarlarını bozar: açık şekilde reddedilir.
        return Task.FromResult(FiscalResult<Unit>.Fail(Unsupported("Kalem bazlı indirim Token cihazında desteklenmiyor (yalnız sepet indirimi).")));
    }

    /// <summary>
    /// Sets the single basket-wide discount. A later call overwrites an earlier one, and because
    /// zero is rejected, a discount cannot be cleared by passing 0.
    /// </summary>
    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            // The upper bound exists because CompleteSaleAsync casts the discount to int for
            // BasketAdjust.
            if (amount.Minor <= 0 || amount.Minor > int.MaxValue)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                    "TOKEN_TOTAL_MISMATCH", "İndirim tutarı geçersiz.", $"discount={amount.Minor}", false, false, false,
                    FiscalCondition.TotalMismatch)));
            }
            sale.DiscountMinor = amount.Minor;
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// Payments add up; each accepted call appends one BasketPayment. The amount must fit in an int
    /// because it is cast when stored.
    /// </summary>
    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct)
    {
        lock (_lock)
        {
            var sale = RequireSale(handle, out var error);
            if (sale is null) return Task.FromResult(FiscalResult<Unit>.Fail(error!));
            // Harici POS'ta tahsil edilmiş kart ödemesi cihaza bildirilemez; reddedilir.
            if (payment.Method == FiscalPaymentMethod.Card && !payment.CollectOnDevice)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                    "TOKEN_PAYMENT_UNSUPPORTED",
                    "Harici POS'ta tahsil edilmiş kart ödemesi Token cihazında henüz desteklenmiyor.",
                    "CollectOnDevice=false", false, false, false, FiscalCondition.SaleUnsupported)));
            }
            // PaymentFor returns null for methods the device has no type for. That, a non-positive
            // amount, or an amount above int.MaxValue gives the same unsupported-payment error.
            var mapped = TokenSaleMapper.PaymentFor(payment.Method);
            if (mapped is null || payment.Amount.Minor <= 0 || payment.Amount.Minor > int.MaxValue)
            {
                return Task.FromResult(FiscalResult<Unit>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                    "TOKEN_PAYMENT_UNSUPPORTED", $"'{payment.Method}' ödeme yöntemi Token cihazında desteklenmiyor.",
                    $"method={payment.Method} amount={payment.Amount.Minor}", false, false, false,
                    FiscalCondition.SaleUnsupported)));
            }
            sale.Payments.Add(new BasketPayment { Type = mapped.Value.Code, Description = mapped.Value.Name, AmountMinor = (int)payment.Amount.Minor });
            return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
        }
    }

    /// <summary>
    /// Only the reference to the sale is taken under the lock; the totals are then computed from
    /// it. Line totals minus the discount must be positive and must equal the sum of payments
    /// exactly. For example, items of 15000 and 5000 with a 1000 discount give 19000; payments of
    /// 18000 and 1000 pass, while a 20000 payment fails.
    /// </summary>
    public async Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        SaleState sale;
        long itemsTotal, expectedTotal, paid;
        lock (_lock)
        {
            var current = RequireSale(handle, out var error);
            if (current is null) return FiscalResult<FiscalReceipt>.Fail(error!);
            sale = current;
        }
        itemsTotal = sale.Items.Sum(i => i.LineTotalMinor);
        expectedTotal = itemsTotal - sale.DiscountMinor;
        paid = sale.Payments.Sum(p => p.AmountMinor);
        if (sale.Items.Count == 0 || sale.Payments.Count == 0 || expectedTotal <= 0 || paid != expectedTotal)
        {
            return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                "TOKEN_TOTAL_MISMATCH", "Kalem toplamı ile ödemeler tutmuyor; mali fiş kesilmedi.",
                $"kalemler={itemsTotal} indirim={sale.DiscountMinor} ödemeler={paid} kalem_sayısı={sale.Items.Count} ödeme_sayısı={sale.Payments.Count}",
                false, false, false, FiscalCondition.TotalMismatch));
        }

        BasketRecord record;
        // A resumed basket is already on the device, so only its recorded total is checked. A
        // difference cannot be told apart from a different sale, so it is reported as an unknown
        // outcome.
        if (sale.Resume is not null)
        {
            // Devam ettirilen sepet yeniden gönderilmez; tutarı satış tutarıyla aynı olmalıdır.
            if (sale.Resume.TotalMinor != expectedTotal)
            {
                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome("TOKEN_TOTAL_MISMATCH",
                    "Devam ettirilen sepetin tutarı satış tutarıyla uyuşmuyor; durumu kurtarma ile belirlenecek.",
                    $"sepet={sale.Resume.TotalMinor} satış={expectedTotal}"));
            }
            record = sale.Resume;
        }
        else
        {
            // The basket sends the sale's items and payments as they are. Adjust is attached only
            // when a discount was set, and the expected total is included for the bridge to check.
            var basket = new BasketRequest
            {
                BasketId = sale.BasketId,
                DeviceTransactionId = sale.Handle.DeviceTransactionId,
                SaleId = sale.Handle.SaleId,
                DocumentType = 0,
                Items = sale.Items,
                Payments = sale.Payments,
                Adjust = sale.DiscountMinor > 0 ? new BasketAdjust { Description = "INDIRIM", DiscountOrSurcharge = 0, ValueMinor = (int)sale.DiscountMinor } : null,
                ExpectedTotalMinor = expectedTotal
            };
            // sentSomething is true here, so a failure that is neither unreachable, unauthorized
            // nor a bridge error becomes an unknown outcome instead of a plain unreachable error.
            var post = await _bridge.PostBasketAsync(basket, ct);
            if (!post.Ok) return FiscalResult<FiscalReceipt>.Fail(MapBridgeFailure(post.Failure, post.Detail, sentSomething: true));
            // An outright refusal means the basket was not accepted; its reason is translated by
            // MapRefusal.
            if (post.Value!.Outcome == PostOutcome.Refused)
            {
                return FiscalResult<FiscalReceipt>.Fail(MapRefusal(post.Value.Record.Reason ?? "UNKNOWN", post.Value.Record.Detail));
            }
            record = post.Value.Record;
        }
        return await AwaitResultAsync(sale, record, ct);
    }

    /// <summary>
    /// Waits for the final basket state. SendRejected is treated as uncertain rather than failed,
    /// because the device may still have queued the basket.
    /// </summary>
    private async Task<FiscalResult<FiscalReceipt>> AwaitResultAsync(SaleState sale, BasketRecord record, CancellationToken ct)
    {
        if (record.State == BasketState.SendRejected)
        {
            return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome("TOKEN_SEND_UNCERTAIN", "Sepet Token cihazına iletilemedi, ancak cihaz sepeti kuyruğa almış olabilir. Cihaz ekranını kontrol edin: fiş kesildiyse satış tamamlanır; kesilmediyse işlem elle bırakılabilir.", $"reason={record.Reason} {record.Detail}"));
        }
        // The deadline is measured with the injected clock's timestamps, so a test clock can drive
        // timeouts.
        var started = _clock.GetTimestamp();
        var failures = 0;
        while (record.State.HoldsSlot())
        {
            // Each poll waits for what is left of SaleResultTimeout, capped at MaxPoll. For
            // example, with a 90-second timeout and 70 seconds elapsed, the next poll waits 20
            // seconds; with 10 seconds elapsed, it waits 30.
            var remaining = _options.SaleResultTimeout - _clock.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero) break;
            var poll = await _bridge.GetBasketAsync(record.BasketId, remaining < MaxPoll ? remaining : MaxPoll, ct);
            // A successful poll resets the failure count and loops straight back, because a long
            // poll has already waited.
            if (poll.Ok && poll.Value is not null)
            {
                failures = 0;
                record = poll.Value;
                continue;
            }
            // Five failed polls in a row, each followed by a one-second pause, end the wait with
            // an unknown outcome.
            if (++failures >= 5)
            {
                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome("TOKEN_RESULT_UNKNOWN", $"{Link} ile bağlantı koptu; işlemin sonucu bilinmiyor. Cihaz ekranını kontrol edin.", poll.Detail));
            }
            // Cancellation during the pause stops polling, and the last record read is then mapped
            // as it stands.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { break; }
        }
        // Reached when the basket has left its slot-holding state, when the deadline passed, or
        // after cancellation; MapRecord decides from the last state alone.
        return MapRecord(sale, record);
    }

    /// <summary>
    /// Turns a final basket state into a receipt or an error. States where a receipt may or may not
    /// exist go through UnknownOutcome, and plain refusals and cancellations do not.
    /// </summary>
    private FiscalResult<FiscalReceipt> MapRecord(SaleState sale, BasketRecord record)
    {
        switch (record.State)
        {
            case BasketState.Completed:
                return FiscalResult<FiscalReceipt>.Ok(BuildReceipt(sale, record));
            // A failure counts as a customer cancellation only with the cancel reason and no
            // receipt evidence. Otherwise the third flag is set when any non-cash payment was
            // involved.
            case BasketState.Failed:
                // Müşteri ekranda İptal etti: vazgeçiş, arıza değil — el ile işlem bırakılabilir.
                if (IsCancelledOnDevice(record))
                {
                    return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.Cancelled,
                        "TOKEN_CANCELLED_ON_DEVICE", "Müşteri Token cihazında ödemeden vazgeçti. Mali fiş kesilmedi, para çekilmedi.",
                        $"callback_status={record.CallbackStatus} reason={record.Reason}", false, false, false,
                        FiscalCondition.DeviceCancelled));
                }
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                    "TOKEN_SALE_FAILED", "Token cihazı işlemi tamamlayamadı (başarısız). Mali fiş kesilmedi.",
                    $"callback_status={record.CallbackStatus}", false, false,
                    HasDeviceCollectedLeg(record.PaymentTypes), TokenCodeMap.Classify("TOKEN_SALE_FAILED")));
            case BasketState.Voided:
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.Cancelled,
                    "TOKEN_RECEIPT_VOIDED", "Fiş Token cihazında iptal edildi.", $"callback_status={record.CallbackStatus}",
                    false, false, false, FiscalCondition.DeviceCancelled));
            // The only state here that gives a retryable busy error: the basket was not processed
            // because the sale screen was closed.
            case BasketState.ScreenClosed:
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.RetryableDeviceBusy,
                    "TOKEN_SCREEN_CLOSED", "Token cihazında satış ekranı açık değil; sepet işlenmedi. Cihazda Token satış uygulamasını açıp tekrar deneyin.",
                    "callback tip 9", true, false, false, FiscalCondition.DeviceNotReady));
            case BasketState.NotSent:
                return FiscalResult<FiscalReceipt>.Fail(MapRefusal(record.Reason ?? "UNKNOWN", record.Detail));
            // Abandoned normally means it was confirmed that nothing was issued, but receipt
            // evidence on the record overrides that and turns it into a conflict.
            case BasketState.Abandoned:
                if (record.HasReceiptEvidence())
                {
                    return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome("TOKEN_CONFLICT", "Token sepeti bırakılmış görünüyor ama fiş kanıtı var; fiş kesilmiş olabilir. Cihaz ekranını kontrol edin.", $"state={record.State} reason={record.Reason} receipt={record.ReceiptNo}"));
                }
                return FiscalResult<FiscalReceipt>.Fail(new FiscalError(FiscalErrorKind.ManualActionRequired,
                    "TOKEN_ABANDONED", "İşlem operatör tarafından bırakıldı (cihazda oluşmadığı doğrulandı).", record.Detail ?? "abandoned", false, false, false,
                    FiscalCondition.None));
            // Covers Conflict and every state not listed above, including a state that still holds
            // the slot after the timeout or cancellation; all of these are reported as unknown
            // outcomes.
            default:
                // Çelişki ve zaman aşımı: kanıt olmadan sonuç bilinemez.
                return FiscalResult<FiscalReceipt>.Fail(UnknownOutcome(record.State == BasketState.Conflict ? "TOKEN_CONFLICT" : "TOKEN_CALLBACK_TIMEOUT",
                    record.State == BasketState.Conflict
                        ? "Token cihazından çelişkili sonuç geldi; fiş kesilmiş olabilir. Cihaz ekranını kontrol edin."
                        : "Token cihazından süresi içinde sonuç gelmedi. Fiş kesilmiş ve para çekilmiş OLABİLİR; cihaz ekranını kontrol edin, emin olmadan yeniden satış yapmayın. Ekranda \"Kağıt yok ya da kapak açık\" yazıyorsa kağıdı takıp kapağı kapatın: cihaz fişi kendiliğinden tamamlar, sonuç otomatik alınır.", $"state={record.State} reason={record.Reason}"));
        }
    }

    /// <summary>
    /// The receipt number falls back to "0" and the id falls back to the basket id. The total comes
    /// from the device record, not the sale. The VAT split comes from the sale's lines, reduced by
    /// the discount through VatBreakdown.
    /// </summary>
    private FiscalReceipt BuildReceipt(SaleState sale, BasketRecord record)
    {
        return new FiscalReceipt(
            record.ReceiptNo?.ToString(CultureInfo.InvariantCulture) ?? "0",
            record.ReceiptUuid ?? record.BasketId,
            new MoneyMinor(record.TotalMinor),
            TokenSaleMapper.VatBreakdown(sale.VatLines, sale.DiscountMinor),
            TokenSaleMapper.IssuedAt(record),
            record.ZNo?.ToString(CultureInfo.InvariantCulture));
    }

    // Nakit (tip 1) dışındaki her ödeme cihazda tahsil edilmiş sayılır.
    private static bool HasDeviceCollectedLeg(IEnumerable<int> paymentTypes) => paymentTypes.Any(t => t != 1);

    // Yalnız sağlam kanıt: cihazda vazgeçildi ve hiç fiş kanıtı görülmedi. Fiş kanıtı görüldüyse
    // fiş kesilmiş olabilir: bu "İptal" demek değildir.
    private static bool IsCancelledOnDevice(BasketRecord record)
        => string.Equals(record.Reason, "CALLBACK_CANCELLED_ON_DEVICE", StringComparison.Ordinal)
           && !record.HasReceiptEvidence() && string.IsNullOrWhiteSpace(record.ReceiptUuid);

    /// <summary>
    /// Always succeeds. It clears the in-memory sale only when the transaction id matches, and
    /// nothing is sent to the bridge.
    /// </summary>
    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct)
    {
        // Yalnız bellekteki açık satış temizlenir; cihazdaki işlem iptal edilmez.
        lock (_lock)
        {
            if (_sale is not null && _sale.Handle.DeviceTransactionId == handle.DeviceTransactionId) _sale = null;
        }
        return Task.FromResult(FiscalResult<Unit>.Ok(Unit.Value));
    }

    /// <summary>
    /// Reports the first unresolved record that still holds the device slot, or null when none
    /// does.
    /// </summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct)
    {
        var list = await _bridge.ListUnresolvedAsync(ct);
        if (!list.Ok) return FiscalResult<ActiveFiscalDocument?>.Fail(MapBridgeFailure(list.Failure, list.Detail, sentSomething: false));
        var open = list.Value!.FirstOrDefault(r => r.State.HoldsSlot());
        return FiscalResult<ActiveFiscalDocument?>.Ok(open is null ? null : ToActiveDocument(open));
    }

    /// <summary>
    /// A record that exists but no longer holds the slot is reported as no open document.
    /// </summary>
    public async Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct)
    {
        var found = await _bridge.FindByTransactionAsync(deviceTransactionId, ct);
        if (!found.Ok) return FiscalResult<ActiveFiscalDocument?>.Fail(MapBridgeFailure(found.Failure, found.Detail, sentSomething: false));
        return FiscalResult<ActiveFiscalDocument?>.Ok(found.Value is not null && found.Value.State.HoldsSlot() ? ToActiveDocument(found.Value) : null);
    }

    /// <summary>
    /// The timestamp is the SDK call time, or the creation time when that is missing, in round-trip
    /// "o" format; no amounts are given.
    /// </summary>
    private static ActiveFiscalDocument ToActiveDocument(BasketRecord r)
        => new ActiveFiscalDocument(r.BasketId, true, (r.SdkCalledUtc ?? r.CreatedUtc).ToString("o", CultureInfo.InvariantCulture), Array.Empty<MoneyMinor>(),
            DeviceTransactionId: r.DeviceTransactionId);

    /// <summary>
    /// Never cancels anything. With no slot-holding basket it returns Ok(null); otherwise it
    /// returns an unsupported error that tells the operator to finish or clear the basket on the
    /// device.
    /// </summary>
    public async Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct)
    {
        var list = await _bridge.ListUnresolvedAsync(ct);
        if (!list.Ok) return FiscalResult<FiscalCancelInfo?>.Fail(MapBridgeFailure(list.Failure, list.Detail, sentSomething: false));
        if (!list.Value!.Any(r => r.State.HoldsSlot())) return FiscalResult<FiscalCancelInfo?>.Ok(null);
        return FiscalResult<FiscalCancelInfo?>.Fail(Unsupported(
            "Token cihazında sonuçlanmamış işlem API ile iptal edilemez. Cihaz ekranından tamamlayın/iptal edin; cihazda işlem oluşmadıysa Ayarlar ▸ Mali Cihaz'dan \"Takılı işlemi bırak\" ile temizleyin."));
    }

    /// <summary>
    /// Looks the basket up by transaction id first. Only if that finds nothing does it try the
    /// given document id and then the derived basket id, skipping blanks and duplicates. For
    /// example, when the document id equals BasketIdFor(id), only one basket read is made. Any read
    /// failure is an unknown outcome.
    /// </summary>
    public async Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(string deviceTransactionId, string? deviceDocumentId, CancellationToken ct)
    {
        var found = await _bridge.FindByTransactionAsync(deviceTransactionId, ct);
        if (!found.Ok) return FiscalResult<RecoveryOutcome>.Fail(ReadFailure(found));
        var record = found.Value;
        if (record is null)
        {
            foreach (var candidate in new[] { deviceDocumentId, TokenSaleMapper.BasketIdFor(deviceTransactionId) }
                     .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                var byBasket = await _bridge.GetBasketAsync(candidate!, TimeSpan.Zero, ct);
                if (!byBasket.Ok) return FiscalResult<RecoveryOutcome>.Fail(ReadFailure(byBasket));
                if (byBasket.Value is not null) { record = byBasket.Value; break; }
            }
        }
        // With no record anywhere, the sale is treated as never sent to the device.
        if (record is null)
        {
            return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.NotStarted, null,
                "Köprü kayıtlarında bu işleme ait sepet yok; cihaza gönderilmedi."));
        }
        switch (record.State)
        {
            case BasketState.Completed:
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.Completed, BuildRecoveredReceipt(record),
                    $"Token cihazı fişi kesmiş (fiş {record.ReceiptNo}, Z {record.ZNo})."));
            case BasketState.Voided:
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.Cancelled, null, "Fiş Token cihazında iptal edilmiş."));
            // This guarded case must stay above the plain Abandoned case; otherwise abandoned
            // baskets with receipt evidence would be reported as cancelled.
            case BasketState.Abandoned when record.HasReceiptEvidence():
                // Bırakılmış görünüyor ama fiş kanıtı varsa fiş kesilmiş olabilir: iptal gibi gösterilmez,
                // kanıt açıklamaya yazılır.
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.RequiresManualAction, null,
                    $"Token sepeti bırakılmış görünüyor ama fiş kanıtı var (fiş {record.ReceiptNo?.ToString(CultureInfo.InvariantCulture) ?? "-"}, neden {record.Reason}); fiş kesilmiş olabilir. Cihaz ekranından/fişten doğrulayın."));
            case BasketState.Abandoned:
            case BasketState.NotSent:
            case BasketState.ScreenClosed:
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.Cancelled, null, "Sepet cihazda işlenmedi (" + record.Reason + ")."));
            // A failed basket is a safe cancellation when the customer cancelled with no receipt
            // evidence, or when every payment type is cash. For example, types [1] give Cancelled,
            // while [1, 3] need manual action.
            case BasketState.Failed:
                if (IsCancelledOnDevice(record))
                {
                    return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.Cancelled, null,
                        "Müşteri Token cihazında ödemeden vazgeçti; fiş kesilmedi, para çekilmedi."));
                }
                return FiscalResult<RecoveryOutcome>.Ok(HasDeviceCollectedLeg(record.PaymentTypes)
                    ? new RecoveryOutcome(FiscalSaleState.RequiresManualAction, null,
                        "Token cihazı işlemi başarısız bildirdi ancak kart/yemek kartı gibi cihazda tahsil edilen bir ödeme vardı; paranın çekilmediği doğrulanamadı. Cihaz ekranını/slipini kontrol edin.")
                    : new RecoveryOutcome(FiscalSaleState.Cancelled, null, "Token cihazı işlemi başarısız bildirdi (nakit); fiş kesilmedi."));
            // Conflict and every unlisted state, including baskets still waiting for a result,
            // need manual checking.
            default:
                return FiscalResult<RecoveryOutcome>.Ok(new RecoveryOutcome(FiscalSaleState.RequiresManualAction, null,
                    record.State == BasketState.Conflict
                        ? "Token cihazından çelişkili sonuç geldi; cihaz ekranından doğrulanmalı."
                        : "Token cihazından henüz sonuç gelmedi (sepet gönderilmiş, callback yok). Fiş kesilmiş olabilir; cihazı kontrol edin."));
        }
    }

    /// <summary>
    /// Unlike BuildReceipt, no VAT buckets are given, because only the bridge record is available
    /// during recovery.
    /// </summary>
    private FiscalReceipt BuildRecoveredReceipt(BasketRecord record)
        => new(record.ReceiptNo?.ToString(CultureInfo.InvariantCulture) ?? "0", record.ReceiptUuid ?? record.BasketId,
            new MoneyMinor(record.TotalMinor), Array.Empty<VatBucket>(), TokenSaleMapper.IssuedAt(record),
            record.ZNo?.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Refunds, last receipt, last transaction and X and Z reports all fail with the same
    /// unsupported error and make no bridge call.
    /// </summary>
    public Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt>.Fail(Unsupported("Token X30 TR üzerinden iade bu sürümde desteklenmiyor.")));

    public Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalReceipt>.Fail(Unsupported("Token X Connect arayüzünde son fişi sorgulama çağrısı yok.")));

    public Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<FiscalTransactionSnapshot>.Fail(Unsupported("Token X Connect arayüzünde son işlemi sorgulama çağrısı yok.")));

    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<ReportResult>.Fail(Unsupported("X raporunu Token cihazının kendi ekranından alın (Token X Connect arayüzünde rapor çağrısı yok).")));

    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct)
        => Task.FromResult(FiscalResult<ReportResult>.Fail(Unsupported("Z raporunu Token cihazının kendi ekranından alın (Token X Connect arayüzünde rapor çağrısı yok).")));

    /// <summary>
    /// Callers hold _lock while calling this. The sale is matched only by DeviceTransactionId, so a
    /// handle with the same id but a different SaleId still matches.
    /// </summary>
    private SaleState? RequireSale(FiscalSaleHandle handle, out FiscalError? error)
    {
        if (_sale is null || _sale.Handle.DeviceTransactionId != handle.DeviceTransactionId)
        {
            error = new FiscalError(FiscalErrorKind.BridgeProtocolMismatch, "TOKEN_REQUEST_INVALID", "Açık Token satışı yok.",
                "BeginFiscalSale çağrılmadan kalem/ödeme/tamamlama istendi", false, false, false, FiscalCondition.SaleUnsupported);
            return null;
        }
        error = null;
        return _sale;
    }

    /// <summary>
    /// Every device read used for sales and health goes through here. Bridge failures are mapped
    /// with sentSomething false, and the mock and cloud-test modes are refused unless
    /// AllowMockBridge is set, each with its own error code.
    /// </summary>
    private async Task<(DeviceSnapshot? Device, FiscalError? Error)> ReadDeviceAsync(CancellationToken ct)
    {
        var read = await _bridge.GetDeviceAsync(ct);
        if (!read.Ok) return (null, MapBridgeFailure(read.Failure, read.Detail, sentSomething: false));
        var device = read.Value!;
        if ((device.Mode == "mock" || device.Mode == "cloud-test") && !_options.AllowMockBridge)
        {
            return (null, device.Mode == "mock"
                ? new FiscalError(FiscalErrorKind.MockDeviceConfigured, "TOKEN_MOCK_BRIDGE",
                    "Token köprüsü SİMÜLASYON modunda; gerçek cihaz olmadan mali fiş kesilmiş gibi gösterilemez. Köprüyü gerçek (sdk) modda başlatın.",
                    "bridge.mode=mock ve Fiscal:Token:AllowMock kapalı", false, false, false, FiscalCondition.SaleUnsupported)
                : new FiscalError(FiscalErrorKind.MockDeviceConfigured, "TOKEN_TEST_ENVIRONMENT",
                    "Token TEST ortamına bağlısınız; burada kesilen fişler gerçek mali fiş DEĞİLDİR. Canlı kullanım için üretim (production) adreslerini ve kimlik bilgilerini girin.",
                    "cloud.environment=test ve Fiscal:Token:AllowMock kapalı", false, false, false, FiscalCondition.SaleUnsupported));
        }
        return (read.Value, null);
    }

    /// <summary>
    /// Translates bridge refusal reasons into user errors. Detail uses the given detail unless it
    /// is blank, in which case it uses the reason. DEVICE_DISCONNECTED always uses the reason as
    /// its detail, and an unlisted reason falls to the default branch with the detail "reason:
    /// detail".
    /// </summary>
    internal static FiscalError MapRefusal(string reason, string? detail)
    {
        string Detail(string fallback) => string.IsNullOrWhiteSpace(detail) ? fallback : detail!;
        return reason switch
        {
            "DEVICE_DISCONNECTED" => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_DEVICE_DISCONNECTED",
                "Token yazarkasa bağlı değil. USB/kablo bağlantısını ve cihazdaki Token uygulamasını kontrol edin.", reason, true, false, false, FiscalCondition.DeviceNotFound),
            "SDK_MISSING" => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_SDK_MISSING",
                "Token SDK bu bilgisayarda yüklü değil; Token cihazı kullanılamaz. Teknik servise başvurun.",
                Detail(reason), false, false, false, FiscalCondition.SaleUnsupported),
            "DEVICE_MODEL_UNKNOWN" or "FISCAL_INFO_NOT_LOADED" => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_DEVICE_NOT_READY",
                "Token cihazı henüz hazır değil (kısım/ürün bilgisi okunuyor). Birkaç saniye sonra tekrar deneyin.", Detail(reason), true, false, false, FiscalCondition.DeviceNotReady),
            "DEVICE_MODEL_UNSUPPORTED" => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_MODEL_UNSUPPORTED",
                "Bağlı Token cihazı bu sürümde desteklenmiyor (yalnız Beko X30 TR).", Detail(reason), false, false, false,
                FiscalCondition.SaleUnsupported),
            "BASKET_IN_FLIGHT" => new FiscalError(FiscalErrorKind.RetryableDeviceBusy, "TOKEN_BASKET_IN_FLIGHT",
                "Token cihazında sonuçlanmamış bir işlem var. Önce onun sonucunu bekleyin ya da cihazdan tamamlayın.",
                Detail(reason), true, false, false, FiscalCondition.DeviceBusy),
            "SECTION_MISMATCH" => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_VAT_NOT_DEFINED",
                "Satıştaki bir KDV oranı Token cihazındaki kısımlarla eşleşmiyor.", Detail(reason), false, false, false, FiscalCondition.TaxMismatch),
            "TOTAL_MISMATCH" or "TOTAL_NOT_POSITIVE" or "PAYMENT_INVALID" or "ITEM_INVALID" => new FiscalError(FiscalErrorKind.ManualActionRequired,
                "TOKEN_TOTAL_MISMATCH", "Sepet tutarları tutarsız; mali fiş kesilmedi.", Detail(reason), false, false, false,
                FiscalCondition.TotalMismatch),
            // Köprünün işlem kaydı yazılamadı: sepet gönderilmedi.
            "JOURNAL_WRITE_FAILED" => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_BRIDGE_ERROR",
                "Token işlem kaydı diske yazılamadı; sepet gönderilmedi. Teknik servise başvurun.",
                Detail(reason), true, false, false, FiscalCondition.SaleUnsupported),
            "TERMINAL_NOT_INSTANT_MODE" => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_TERMINAL_MODE",
                "Token cihazı 'sepet ödemesini hemen al' modunda değil. Cihazdaki TokenX Connect (Kablosuz) uygulamasının sağ üstündeki düğmeden modu değiştirin.",
                Detail(reason), true, false, false, FiscalCondition.DeviceNotReady),
            "TERMINAL_NOT_FOUND" => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_TERMINAL_UNKNOWN",
                "Token'da bu terminal bulunamadı. Terminal numarasını ve cihazdaki entegrasyon kurulumunu (Token entegrasyon satın alımı) kontrol edin.",
                Detail(reason), false, false, false, FiscalCondition.SaleUnsupported),
            // Kablosuz (Cloud) hattı: bulut parametreleri / kimlik / biçim.
            "CLOUD_NOT_CONFIGURED" => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_CLOUD_NOT_CONFIGURED",
                "Token kablosuz (bulut) bağlantısı yapılandırılmamış (adresler / client-id / client-secret). Teknik servise başvurun.",
                Detail(reason), false, false, false, FiscalCondition.SaleUnsupported),
            "CLOUD_AUTH_FAILED" => new FiscalError(FiscalErrorKind.Unauthenticated, "TOKEN_CLOUD_AUTH",
                "Token bulutu kimlik bilgilerini reddetti (client-id / client-secret). Teknik servise başvurun.",
                Detail(reason), false, false, false, FiscalCondition.ServiceUnavailable),
            "CLOUD_FORBIDDEN" => new FiscalError(FiscalErrorKind.Unauthenticated, "TOKEN_CLOUD_FORBIDDEN",
                "Token bu terminal için erişime izin vermiyor (entegrasyon satın alımı/eşleşmesi tamamlanmamış olabilir).",
                Detail(reason), false, false, false, FiscalCondition.ServiceUnavailable),
            "REQUEST_REJECTED" => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_REQUEST_INVALID",
                "Token bulutu sepeti kabul etmedi; mali fiş kesilmedi.", Detail(reason), false, false, false, FiscalCondition.SaleUnsupported),
            _ => new FiscalError(FiscalErrorKind.ManualActionRequired, "TOKEN_REQUEST_INVALID",
                "Token köprüsü sepeti kabul etmedi; mali fiş kesilmedi.", $"{reason}: {detail}", false, false, false, FiscalCondition.SaleUnsupported)
        };
    }

    /// <summary>
    /// Maps transport-level failures. sentSomething goes into the second flag of BridgeError, and
    /// it decides whether the remaining failure kinds become an unknown outcome (basket possibly
    /// delivered) or a retryable unreachable error.
    /// </summary>
    private FiscalError MapBridgeFailure(BridgeFailure failure, string? detail, bool sentSomething)
    {
        return failure switch
        {
            BridgeFailure.NotReached => new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_BRIDGE_UNREACHABLE",
                IsCloud ? "Token bulutuna ulaşılamıyor. İnternet bağlantısını kontrol edin; sürerse teknik servise başvurun." : "Token köprü servisi çalışmıyor. Uygulamayı yeniden başlatın; sürerse teknik servise başvurun.",
                detail ?? "ulaşılamadı", true, false, false, FiscalCondition.DeviceNotFound),
            BridgeFailure.Unauthorized => new FiscalError(FiscalErrorKind.Unauthenticated, IsCloud ? "TOKEN_CLOUD_AUTH" : "TOKEN_BRIDGE_AUTH",
                IsCloud ? "Token bulutu kimlik bilgilerini reddetti (client-id / client-secret)." : "Token köprüsü bu uygulamayı yetkilendirmedi.",
                detail ?? "401", false, false, false, FiscalCondition.ServiceUnavailable),
            BridgeFailure.BridgeError => new FiscalError(FiscalErrorKind.BridgeProtocolMismatch, "TOKEN_BRIDGE_ERROR",
                $"{Link} beklenmeyen bir hata döndürdü.", detail ?? "hata", false, sentSomething, false, FiscalCondition.SaleUnsupported),
            _ => sentSomething
                ? UnknownOutcome("TOKEN_RESULT_UNKNOWN",
                    (IsCloud ? "Token bulutundan" : "Token köprüsünden") + " yanıt alınamadı; sepetin cihaza iletilip iletilmediği bilinmiyor. Cihaz ekranını kontrol edin.", detail)
                : new FiscalError(FiscalErrorKind.DeviceUnavailable, "TOKEN_BRIDGE_UNREACHABLE",
                    IsCloud ? "Token bulutu yanıt vermiyor." : "Token köprü servisi yanıt vermiyor.", detail ?? "yanıt yok",
                    true, false, false, FiscalCondition.DeviceNotFound)
        };
    }

    /// <summary>
    /// Used during recovery, where any failed read leaves the money outcome unknown, whatever the
    /// failure kind.
    /// </summary>
    private FiscalError ReadFailure<T>(BridgeCall<T> call)
        => UnknownOutcome("TOKEN_RESULT_UNREADABLE", (IsCloud ? "Token bulutundan" : "Token köprüsünden") + " işlem durumu okunamadı.", call.Detail);

    // Parasal sonucun belirsiz olduğu tüm yollar aynı hatayı kullanır.
    private static FiscalError UnknownOutcome(string code, string userMessage, string? detail)
        => new(FiscalErrorKind.TransactionStateUnknown, code, userMessage, detail ?? code, false, true, false, FiscalCondition.OutcomeUnknown);

    /// <summary>
    /// Shared error for every operation this driver does not offer; only the message changes.
    /// </summary>
    private static FiscalError Unsupported(string message)
        => new(FiscalErrorKind.ManualActionRequired, "TOKEN_UNSUPPORTED", message, "desteklenmeyen işlem", false, false, false, FiscalCondition.SaleUnsupported);

    /// <summary>
    /// Keeps the last four characters and replaces the rest with stars. For example, "ABCDEFGH"
    /// becomes "****EFGH", and any value of four characters or fewer becomes "****".
    /// </summary>
    private static string Mask(string value) => value.Length > 4 ? new string('*', value.Length - 4) + value[^4..] : "****";

    /// <summary>
    /// The in-memory basket under construction. Its lists are changed only inside _lock by the Add
    /// and Apply methods.
    /// </summary>
    private sealed class SaleState
    {
        public SaleState(FiscalSaleHandle handle, string basketId, List<SectionInfo> sections, BasketRecord? resume)
        {
            Handle = handle;
            BasketId = basketId;
            Sections = sections;
            Resume = resume;
        }
        public FiscalSaleHandle Handle { get; }
        public string BasketId { get; }
        /// <summary>
        /// A copy of the device sections taken when the sale began; it is empty for a resumed sale
        /// whose device read failed.
        /// </summary>
        public List<SectionInfo> Sections { get; }
        public List<BasketItem> Items { get; } = new();
        /// <summary>
        /// Parallel to Items: each entry pairs a line total with its VAT basis points for the
        /// receipt's VAT breakdown.
        /// </summary>
        public List<(long LineTotal, int VatBp)> VatLines { get; } = new();
        public List<BasketPayment> Payments { get; } = new();
        /// <summary>
        /// Zero means no discount. Any set value is between 1 and int.MaxValue, as checked by
        /// ApplyTotalDiscountAsync.
        /// </summary>
        public long DiscountMinor { get; set; }
        /// <summary>
        /// Non-null only for resumed sales. When set, CompleteSaleAsync checks totals against it
        /// and never posts a basket.
        /// </summary>
        public BasketRecord? Resume { get; }
    }
}
