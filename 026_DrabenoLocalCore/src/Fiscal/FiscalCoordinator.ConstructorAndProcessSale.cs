/*
 * Decides whether a sale needs a fiscal receipt and, if it does, sends it to a fiscal device.
 * ProcessSaleAsync loads the sale and settles the cheap cases first on a single connection: a
 * receipt already done, integration off, a zero total, a sale fully on credit or fully okc_disi,
 * no device, and an unsupported invoice customer. After that it resolves the device, records and
 * claims an attempt, takes the device activity gate and then an exclusive lease, and checks the
 * VAT rates. Only then does it mark the attempt dispatched, open the device document and pass the
 * sale to RunDeviceSaleAsync. The smaller helpers map credit collection pending rows to outcomes,
 * update those rows, rebuild stored error codes and format minor amounts.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Channels;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Lock paired with the two collections below; they are a plain Dictionary and HashSet, not
    /// concurrent types, so they should be touched only while holding it.
    /// </summary>
    private readonly object _deviceProcessingLogLock = new();
    /// <summary>
    /// Keyed with ordinal comparison, so keys differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _deviceProcessingLastInfo = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deviceProcessingStaleWarned = new(StringComparer.Ordinal);
    /// <summary>
    /// Concurrent cache keyed by a pair of strings; being a ConcurrentDictionary it needs no lock
    /// of its own.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), (string, long, long)> _fiscalModeCache = new();
    /// <summary>
    /// Ordinal-keyed concurrent cache of VAT rate failure entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, VatRateFailureCacheEntry> _vatRateFailureCache = new(StringComparer.Ordinal);

    public FiscalCoordinator(IDbConnectionFactory factory, IFiscalDevice legacyDevice, IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector secretProtector, SqlDialect dialect, TimeProvider clock, FiscalDeviceActivityGate deviceActivity,
        IConfiguration config, FiscalCardFailureStreak cardStreak,
        ILogger<FiscalCoordinator> log)
    {
        _factory = factory;
        _legacyDevice = legacyDevice;
        _deviceFactory = deviceFactory;
        _secretProtector = secretProtector;
        _dialect = dialect;
        _clock = clock;
        _deviceActivity = deviceActivity;
        // Integration counts as enabled when the key is absent; IsIntegrationEnabledAsync receives
        // the tenant id and is consulted per sale.
        _defaultIntegrationEnabled = config.GetValue("Fiscal:IntegrationEnabled", true);
        // Clamped to 2–240 minutes: a configured 1 becomes 2, 500 becomes 240, and a missing key
        // gives 10.
        _deviceProcessingStaleAfter = TimeSpan.FromMinutes(Math.Clamp(
            config.GetValue("Fiscal:PavoProcessingStaleMinutes", 10), 2, 240));
        _mockFallbackLog = new FiscalMockFallbackLog(clock);
        _cardStreak = cardStreak;
        // The mock device stays disallowed unless the config key is set to true.
        _allowMockDevice = config.GetValue(AllowMockDeviceConfigKey, false);
        _log = log;
    }

    /// <summary>
    /// Convenience overload: no explicit device profile and the default busy wait.
    /// </summary>
    public Task<FiscalOutcome> ProcessSaleAsync(string saleId, CancellationToken ct)
        => ProcessSaleAsync(saleId, null, ct, null);

    /// <summary>
    /// A null busyWait falls back to SaleBusyWait when the exclusive device lease is requested.
    /// </summary>
    public async Task<FiscalOutcome> ProcessSaleAsync(string saleId, string? deviceProfileId, CancellationToken ct,
        TimeSpan? busyWait = null)
    {
        // One connection serves every step, including RunDeviceSaleAsync, and is disposed only
        // when this method returns.
        using var conn = _factory.Create();
        conn.Open();

        var sale = await conn.QuerySingleOrDefaultAsync<SaleRow>(
            "SELECT id, tenant_id, branch_id, terminal_id, grand_total, total_discount, fiscal_status FROM sales WHERE id=@Id",
            new { Id = saleId });
        // An unknown sale id throws instead of returning a FiscalOutcome.
        if (sale == null) throw new InvalidOperationException("Satış bulunamadı: " + saleId);

        // Repeat calls for a finished sale do not touch the device; the receipt number is read
        // back from the completed transaction row and is null if no such row exists.
        if (sale.fiscal_status == "FiscalCompleted")
        {
            var fiscalReceiptNo = await conn.ExecuteScalarAsync<string>(
                "SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@Id AND status='FiscalCompleted'", new { Id = saleId });
            return new FiscalOutcome("FiscalCompleted", fiscalReceiptNo, null, false, false);
        }

        var isIntegrationEnabled = await IsIntegrationEnabledAsync(conn, sale.tenant_id, ct);
        if (!isIntegrationEnabled)
        {
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "INTEGRATION_DISABLED");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // Covers zero and negative totals; the sale is closed as NotRequired without device
        // resolution.
        if (sale.grand_total <= 0)
        {
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "ZERO_TOTAL");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // Veresiye: veresiye ödemeleri tahsilatta fişlenmek üzere kaydedilir; satışın tamamı veresiyeyse cihaza gidilmez.
        var creditTotal = await RegisterCreditLegsForCollectionAsync(conn, sale, ct);
        // Example: grand_total 10000 with credit legs of 10000 leaves 0, so the receipt is
        // deferred; with credit legs of 4000 the remaining 6000 continues on.
        if (creditTotal > 0 && sale.grand_total - creditTotal <= 0)
        {
            _log.LogInformation("Veresiye satış: mali fiş tahsilat anında kesilecek, satış anında cihaza gönderilmedi. saleId={SaleId}", saleId);
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "CREDIT_DEFERRED");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // ÖKC dışı tahsilatlar mali cihaza gönderilmez.
        var okcDisiTutar = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + _dialect.AsLong("SUM(amount - change_given)") + ", 0) FROM sale_payments WHERE sale_id=@Id AND okc_disi=1",
            new { Id = saleId }, cancellationToken: ct));
        // Credit is subtracted as well: grand_total 10000, credit 6000 and okc_disi 4000 leave 0,
        // so the sale is OKC_DISI; with okc_disi 3000 it continues.
        if (okcDisiTutar > 0 && sale.grand_total - creditTotal - okcDisiTutar <= 0)
        {
            _log.LogInformation("ÖKC dışı tahsilat: satışın cihaza gidecek tutarı yok, mali fiş kesilmedi. saleId={SaleId} okcDisi={OkcDisi}",
                saleId, okcDisiTutar);
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "OKC_DISI");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // Every rejection from here through the invoice check happens before any attempt row is
        // recorded.
        var resolution = await ResolveDeviceAsync(conn, sale.tenant_id, sale.branch_id, sale.terminal_id, deviceProfileId, ct);
        // A terminal without a device is a failure needing manual retry, not NotRequired.
        if (resolution.Kind == DeviceResolveKind.NoDeviceForTerminal)
        {
            _log.LogWarning("Satış mali cihaza gönderilemedi: bu kasaya bağlı cihaz yok ve ortak kullanım kapalı. saleId={SaleId} terminalId={TerminalId}",
                saleId, sale.terminal_id);
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, null!);
            return new FiscalOutcome("FiscalFailed", null,
                "Bu kasaya mali cihaz tanımlı değil. Yöneticinize başvurun (Ayarlar ▸ Mali Cihaz).",
                RequiresManualRetry: true, IsDuplicate: false);
        }
        // A missing or inactive explicit profile is reported as DefinitelyNotSent, because nothing
        // reached a device.
        if (resolution.Kind == DeviceResolveKind.RequestedProfileNotFound)
        {
            _log.LogWarning("Satış mali cihaza gönderilemedi: istenen cihaz profili yok/pasif. saleId={SaleId} profileId={ProfileId}",
                saleId, deviceProfileId);
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, null!);
            return new FiscalOutcome("FiscalFailed", null,
                "Seçilen mali cihaz profili bulunamadı ya da pasif. Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.",
                RequiresManualRetry: true, IsDuplicate: false, ErrorCode: "FISCAL_PROFILE_NOT_FOUND",
                OutcomeCertainty: "DefinitelyNotSent");
        }
        // Having no fiscal device at all closes the sale as NotRequired, after the no-device entry
        // is written.
        if (resolution.Kind == DeviceResolveKind.NoFiscalDevice)
        {
            await _mockFallbackLog.WriteNoDeviceAsync(conn, _log, sale.tenant_id, sale.branch_id, sale.terminal_id, saleId, ct);
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "NO_FISCAL_DEVICE");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // Mock cihaza düşüldüyse denetlenebilir iz yaz.
        if (resolution.Kind == DeviceResolveKind.LegacyMock)
            await _mockFallbackLog.WriteAsync(conn, _log, sale.tenant_id, sale.branch_id, sale.terminal_id, saleId, resolution.Device.DriverKey, ct);

        // For LegacyMock this is the mock device, and processing continues with it like a real
        // one.
        var device = resolution.Device;
        var resolvedProfileId = resolution.ProfileId;
        LogSingleCardPreAddPilot(resolution);

        var invoiceCustomer = await FiscalInvoiceCustomers.LoadAsync(conn, saleId, ct);
        // A sale with an invoice customer is stopped before the activity gate when the device
        // lacks the CustomerInvoice capability.
        if (invoiceCustomer != null && !device.Capabilities.HasFlag(FiscalDeviceCapabilities.CustomerInvoice))
        {
            _log.LogWarning("Faturalı satış mali cihaza gönderilmedi: cihaz alıcılı belge kesemiyor. saleId={SaleId} driver={Driver}", saleId, device.DriverKey);
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, null!);
            return new FiscalOutcome("FiscalFailed", null, CustomerInvoiceUnsupportedMessage, RequiresManualRetry: true, IsDuplicate: false,
                ErrorCode: "FISCAL_INVOICE_NOT_SUPPORTED", OutcomeCertainty: "DefinitelyNotSent");
        }

        // Aynı mali profile giden işlemler cihaz etkinlik kapısından geçer; özel cihaz kilidi deneme sahiplenildikten sonra alınır.
        using var _deviceBusy = _deviceActivity.Enter(resolvedProfileId);

        var lines = (await conn.QueryAsync<LineRow>(
            "SELECT line_no, product_name, quantity, unit, unit_price, vat_rate_bp, variant_name, tax_mode\r\n" +
            "FROM sale_lines WHERE sale_id=@Id ORDER BY line_no",
            new { Id = saleId })).ToList();

        // Payment amounts are net of change_given, and the flags are read as integers through the
        // dialect. These rows feed CreditTotal and NoChargeTotal in the next check and are passed
        // on to the device run.
        var payments = (await conn.QueryAsync<PaymentRow>(
            $"SELECT id, method, amount - change_given AS amount, {_dialect.BoolAsInt("externally_collected")} AS externally_collected, {_dialect.BoolAsInt("okc_disi")} AS okc_disi FROM sale_payments WHERE sale_id=@Id",
            new { Id = saleId })).ToList();

        // Ödemesiz (İkram/Ödenmez) aracı olmayan cihazlarda veresiye ve ödenmez düşüldükten sonra tutar kalmıyorsa fiş kesilmez.
        if (device.Capabilities.HasFlag(FiscalDeviceCapabilities.NoChargePaymentUnsupported)
            && sale.grand_total - CreditTotal(payments) - NoChargeTotal(payments) <= 0)
        {
            _log.LogInformation("Satışın tamamı İkram/Ödenmez ve cihazda ödemesiz araç yok: mali fiş kesilmedi. saleId={SaleId} driver={Driver}",
                saleId, device.DriverKey);
            await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: "NO_CHARGE_ONLY");
            return new FiscalOutcome("NotRequired", null, null, false, false);
        }

        // now timestamps the attempt row; requestId is a fresh ULID that identifies this attempt
        // in every later mark and fail call.
        var now = _clock.GetUtcNow();
        var requestId = Ulid.NewUlid();
        // The tenant setting picks the claim strategy below and the duplicate recovery path.
        var singleOwner = await IsSingleOwnerAttemptEnabledAsync(conn, sale.tenant_id, ct);

        // The stored request body holds only each line's VAT rate, e.g. two lines at 2000 bp give
        // [{"taxRate":2000},{"taxRate":2000}].
        var requestBody = System.Text.Json.JsonSerializer.Serialize(
            lines.Select(l => new { taxRate = l.vat_rate_bp }));

        var attempt = new AttemptRow(requestId, sale, device.DriverKey, resolvedProfileId, requestBody, now);
        // In single-owner mode the sale is claimed together with recording the attempt; otherwise
        // the attempt is recorded first and claimed by the legacy path.
        var claim = singleOwner
            ? await ClaimSaleAndRecordAttemptAsync(conn, attempt, ct)
            : await RecordAttemptThenClaimLegacyAsync(conn, attempt, ct);

        var deviceTxId = claim.DeviceTxId;

        // An existing attempt for this sale triggers recovery instead of a second dispatch; under
        // single-owner the recovery runs under the lease.
        if (claim.Kind == AttemptClaimKind.DuplicateAttempt)
        {
            _log.LogWarning("Mali işlem zaten mevcut, kurtarma çalıştırılıyor. saleId={SaleId} tx={Tx}", saleId, deviceTxId);
            return singleOwner
                ? await RecoverDuplicateAttemptUnderLeaseAsync(conn, saleId, deviceTxId, device, resolvedProfileId, ct)
                : await RecoverAsync(saleId, deviceTxId, device, ct, null, false);
        }

        // Another request owns the sale, so this one waits for that owner's result and never
        // reaches the device.
        if (claim.Kind == AttemptClaimKind.OwnedElsewhere)
        {
            _log.LogInformation("Mali sahiplik başka bir istekte; bu istek cihaza GİTMEYECEK, sahibin sonucu beklenecek. saleId={SaleId}", saleId);
            return await AwaitOwnerOutcomeAsync(conn, saleId, ct);
        }

        // CancellationToken.None is used so the caller cancelling does not abort the wait; the
        // wait is bounded by busyWait, and a null lease means it was not obtained.
        var deviceLease = await _deviceActivity.TryAcquireExclusiveAsync(resolvedProfileId, busyWait ?? SaleBusyWait, CancellationToken.None);

        // Kilit beklenirken sahiplik değiştiyse deneme cihaza gönderilmeden kapatılır ve sahibin sonucu beklenir.
        if (singleOwner && !await StillOwnsAttemptAsync(conn, saleId, requestId))
        {
            // The lease, if one was obtained, is released before the attempt is closed as not
            // dispatched.
            deviceLease?.Dispose();
            await MarkAttemptNotDispatchedAsync(conn, requestId);
            _log.LogWarning("Mali sahiplik kilit beklenirken değişti; deneme cihaza GÖNDERİLMEDEN kapatıldı. saleId={SaleId} tx={Tx}", saleId, deviceTxId);
            return await AwaitOwnerOutcomeAsync(conn, saleId, ct);
        }

        // A busy device fails the attempt with the DeviceBusy kind; the request was never sent,
        // and the flags passed mark it retryable.
        if (deviceLease == null)
        {
            _log.LogWarning("Mali cihaz meşgul; satış cihaza gönderilmedi. saleId={SaleId} profileId={ProfileId}", saleId, resolvedProfileId);
            return await FailAsync(conn, requestId, saleId, new FiscalError(
                    FiscalErrorKind.DeviceBusy, "FISCAL_DEVICE_BUSY",
                    "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.",
                    "özel cihaz kilidi başka bir ana işlemde; cihaza istek gönderilmedi", true, false, false, default),
                CancellationToken.None, device);
        }

        // Hold keeps the exclusive lease until the method returns, covering the whole device run.
        using var _deviceExclusive = deviceLease.Hold();

        // From here on the caller's token is no longer passed, so device calls and their
        // bookkeeping run to completion.
        var deviceCt = CancellationToken.None;

        // Sepetteki KDV oranları cihazda tanımlı oranların alt kümesi değilse belge hiç açılmadan durdurulur.
        var ratesResult = await device.GetSupportedVatRatesAsync(deviceCt);
        // The check runs only when the device reports a non-empty rate list; a failed or empty
        // query skips it and the sale proceeds.
        if (ratesResult.IsSuccess
            && ratesResult.Value is { Count: > 0 } definedRates)
        {
            // Example: lines at 800 and 2000 bp against device rates 0, 100, 1000 and 2000 give
            // undefined = [800].
            var undefined = lines
                .Select(l => (int)l.vat_rate_bp)
                .Distinct()
                .Where(bp => !definedRates.Contains(bp))
                .OrderBy(bp => bp)
                .ToList();
            if (undefined.Count > 0)
            {
                // Basis points are shown as percentages: 800 becomes %8 and 1050 becomes %10.5.
                var what = string.Join(", ", undefined.Select(bp => $"%{bp / 100.0:0.##}"));
                var defined = string.Join(", ", definedRates.Select(bp => $"%{bp / 100.0:0.##}"));
                _log.LogWarning("Mali cihazda tanımsız KDV oranı; belge açılmadan durduruldu. saleId={SaleId} istenen={Undefined} tanımlı={Defined}",
                    saleId, what, defined);
                return await FailAsync(conn, requestId, saleId, new FiscalError(
                    FiscalErrorKind.Configuration, "ERR_VAT_RATE_NOT_DEFINED_ON_DEVICE",
                    $"Bu satıştaki {what} KDV oranı yazarkasada tanımlı değil " +
                    $"(cihazda tanımlı oranlar: {defined}). Ürünün KDV oranını düzeltin " +
                    "ya da yazarkasada ilgili daireyi tanımlatın.",
                    $"vat_rate_bp tanımsız: [{string.Join(",", undefined)}]; cihazdaki: [{string.Join(",", definedRates)}]",
                    false, false, false, FiscalCondition.ConfigurationError),
                    deviceCt, device);
            }
        }

        // The attempt is marked dispatched before BeginFiscalSaleAsync, so any interruption after
        // this point leaves it recorded as possibly sent.
        await MarkAttemptDispatchedAsync(conn, requestId);
        var begin = await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest(saleId, deviceTxId, sale.terminal_id,
            "POS", null, null, null, invoiceCustomer), deviceCt);
        // A failed result or a missing handle both go through FailAsync with the device's error.
        if (!begin.IsSuccess || begin.Value == null)
            return await FailAsync(conn, requestId, saleId, begin.Error, deviceCt, device);

        var handle = begin.Value;
        // The device document id is stored before the lines and payments are sent, so later
        // recovery can find the open document.
        await PersistDeviceDocumentIdAsync(conn, requestId, handle.DeviceDocumentId, deviceCt);
        return await RunDeviceSaleAsync(conn, sale, lines, payments, device, handle, requestId, saleId, deviceTxId, deviceCt);
    }

    private async Task<FiscalOutcome> RunDeviceSaleAsync(IDbConnection conn, SaleRow sale, List<LineRow> lines, List<PaymentRow> payments,
        IFiscalDevice device, FiscalSaleHandle handle, string requestId, string saleId, string deviceTxId, CancellationToken ct)
    {
        // The trace gathers the card step error from the core run so that TrackCardStreakAsync can
        // update the card failure streak.
        var trace = new CardTourTrace();
        var outcome = await RunDeviceSaleCoreAsync(conn, sale, lines, payments, device, handle, requestId, saleId, deviceTxId, trace, ct);
        return await TrackCardStreakAsync(conn, requestId, saleId, device, payments, outcome, trace.Error);
    }

    /// <summary>
    /// Aynı veresiye tahsilat fişi için başka bir istek kaydı sahiplenmişken, kaydın güncel durumuna göre
    /// kullanıcıya dönecek sonucu üretir.
    /// </summary>
    private static CreditCollectionReceiptOutcome ConcurrentAttemptOutcome(CreditPendingRow r)
    {
        // Statuses map to fixed messages; Open is reported as NotDue, and any other status is
        // treated as a concurrent attempt with ConcurrentAttemptCode.
        switch (r.Status)
        {
            case "Fiscalized":
                return new CreditCollectionReceiptOutcome(r.SaleId, r.CariId, r.DocumentNo, r.Status, r.FiscalReceiptNo, null, null);
            case "CardClosed":
                return new CreditCollectionReceiptOutcome(r.SaleId, r.CariId, r.DocumentNo, r.Status, null, CardClosedMessage, null);
            case "NotRequired":
                // NotRequired reuses the outcome for a receipt closed because no device was
                // present.
                return NoDeviceClosedOutcome(r.SaleId, r.CariId, r.DocumentNo);
            case "Cancelled":
                return new CreditCollectionReceiptOutcome(r.SaleId, r.CariId, r.DocumentNo, r.Status, null,
                    "Satış iptal edilmiş; mali fiş kesilmez.", null);
            case "Invoiced":
                return InvoicedOutcome(r.SaleId, r.CariId, r.DocumentNo);
            case "Open":
                return new CreditCollectionReceiptOutcome(r.SaleId, r.CariId, r.DocumentNo, "NotDue", null,
                    "Bu satışın veresiyesi henüz tamamen tahsil edilmedi.", null);
            default:
                return new CreditCollectionReceiptOutcome(r.SaleId, r.CariId, r.DocumentNo, r.Status, null,
                    "Bu tahsilat fişi için az önce başka bir istek yazarkasaya gitti; listeyi yenileyip gerekiyorsa tekrar deneyin.",
                    ConcurrentAttemptCode);
        }
    }

    /// <summary>
    /// Fixed outcome for a sale invoiced with an e-document, where no fiscal receipt is cut at
    /// collection.
    /// </summary>
    private static CreditCollectionReceiptOutcome InvoicedOutcome(string saleId, string cariId, string documentNo)
        => new CreditCollectionReceiptOutcome(saleId, cariId, documentNo, "Invoiced", null,
            "Bu satış ofiste e-Belgeyle faturalandı; tahsilatta mali fiş kesilmez.", null);

    /// <summary>
    /// A null message keeps the previous last_error_message through COALESCE; row_version is bumped
    /// and the row is matched by sale_id and cari_id.
    /// </summary>
    private Task SetCreditRowAsync(IDbConnection conn, CreditPendingRow row, string status, string message, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE credit_fiscal_pending SET status=@Status, last_error_message=COALESCE(@Message, last_error_message),\r\n" +
            "       updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE sale_id=@SaleId AND cari_id=@CariId",
            new { Status = status, Message = message, Now = _clock.GetUtcNow(), SaleId = row.SaleId, CariId = row.CariId },
            cancellationToken: ct));

    /// <summary>
    /// A blank or whitespace code yields null; otherwise an Unknown-kind error carrying only the
    /// code, with empty texts and false flags.
    /// </summary>
    private static FiscalError? StoredError(string code)
    {
        if (!string.IsNullOrWhiteSpace(code))
            return new FiscalError(FiscalErrorKind.Unknown, code, "", "", false, false, false, default);
        return null;
    }

    /// <summary>
    /// Divides minor units by 100 and formats with the current culture, e.g. 123456 gives "1,234.56
    /// TL" under an English culture.
    /// </summary>
    private static string Kurus(long minor) => $"{minor / 100m:N2} TL";
}
