/*
 * Handles what happens after a fiscal sale on the cash register device was interrupted or left
 * unclear, and also prints Z and X reports. The public recovery entry points read the
 * fiscal_transactions row and resolve the device profile it used. They then take that profile's
 * exclusive device lock without waiting and run the device-level recovery. If the sale still needs
 * recovery but the device holds our own open document that is unprinted and has nothing collected,
 * the sale is moved back to a resendable FiscalFailed state. ResumeSaleAsync reloads a sale's
 * lines and payments, reopens the same transaction on the device and maps every non-completed
 * result. Abandoned documents and documents left by an aborted card tour are cancelled on the
 * device only after the same ownership check passes.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.DeviceSdk.Fiscal;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Returns false, not an error, when the profile resolves to no device. Otherwise it returns
    /// true only if the device advertises transaction-state queries.
    /// </summary>
    public async Task<bool> ProfileSupportsTransactionLookupAsync(string profileId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var device = await ResolveDeviceExactAsync(conn, profileId, ct);
        return device is not null
               && device.Capabilities.HasFlag(FiscalDeviceCapabilities.QueryTransactionState);
    }

    /// <summary>
    /// Belgenin yazarkasadaki durumu okunamadı → çift fiş olmaması için yeni satış gönderilmez.
    /// </summary>
    private static FiscalOutcome PreviousAttemptUnreadableOutcome(string fiscalStatus, IFiscalDevice? device, FiscalError? error)
    {
        // Only RecoveryRequired and TransportFailed errors count as harmful, and a null error
        // counts as not harmful. The device's user message is added in parentheses only when it is
        // not blank.
        var harmful = error?.Kind is FiscalErrorKind.RecoveryRequired or FiscalErrorKind.TransportFailed;
        return new FiscalOutcome(fiscalStatus, null,
            "Önceki denemenin yazarkasadaki durumu okunamadı"
            + (string.IsNullOrWhiteSpace(error?.UserMessage) ? "" : $" ({error.UserMessage})")
            + ". Çift fiş olmaması için yeni satış gönderilmedi; birkaç saniye sonra tekrar deneyin.",
            harmful, !harmful, error?.Code, "DefinitelyNotSent", false, ConditionOf(device, error));
    }

    /// <summary>
    /// Recovery'de belge cihazca bulundu → <c>device_document_id</c> henüz boşsa bulunan değer yazılır.
    /// </summary>
    private static Task AdoptOpenDocumentIdAsync(System.Data.IDbConnection conn, string txRowId, string documentId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions SET device_document_id=@Doc WHERE id=@Id AND device_document_id IS NULL",
            new { Doc = documentId, Id = txRowId }, cancellationToken: ct));

    /// <summary>
    /// Continues a sale on the device under the transaction id it already has. Any document id
    /// already stored is passed along, so the device can pick up the same document instead of
    /// starting a new identity.
    /// </summary>
    private async Task<FiscalOutcome> ResumeSaleAsync(
        System.Data.IDbConnection conn,
        SaleRow sale,
        string requestId,
        string deviceTxId,
        string? deviceDocumentId,
        IFiscalDevice device,
        CancellationToken ct)
    {
        // Lines are read ordered by line_no, so they reach the device in the order they were
        // stored.
        var lineRows = await conn.QueryAsync<LineRow>(
            "SELECT line_no, product_name, quantity, unit, unit_price, vat_rate_bp, variant_name, tax_mode " +
            "FROM sale_lines WHERE sale_id=@Id ORDER BY line_no",
            new { Id = sale.id });
        var lines = lineRows.ToList();

        // The payment amount is net of change given: paying 100 with change_given 20 sends 80.
        // Both boolean columns go through the dialect's BoolAsInt so they map to PaymentRow the
        // same way on every supported database.
        var payRows = await conn.QueryAsync<PaymentRow>(
            $"SELECT id, method, amount - change_given AS amount, {_dialect.BoolAsInt("externally_collected")} AS externally_collected, {_dialect.BoolAsInt("okc_disi")} AS okc_disi FROM sale_payments WHERE sale_id=@Id",
            new { Id = sale.id });
        var payments = payRows.ToList();

        // The sale is marked FiscalProcessing before anything is sent to the device.
        await SetSaleFiscalStatusAsync(conn, sale.id, "FiscalProcessing", ct);

        // The request carries the sale id, the existing deviceTxId, the terminal and the stored
        // deviceDocumentId. Three optional slots stay null.
        var begin = await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest(
            sale.id,
            deviceTxId,
            sale.terminal_id,
            "POS",
            null,
            deviceDocumentId,
            null,
            null), ct);

        // A failed result and a successful result with no handle are both handled as a begin
        // failure.
        if (!begin.IsSuccess || begin.Value is null)
        {
            // A failed begin is expected to carry an Error, which is why it is accessed with the
            // null-forgiving operator.
            if (begin.Error!.RequiresRecovery)
            {
                // Recovery-required is recorded on both the sale and the fiscal transaction before
                // recovery runs. This overload receives the device directly, so no device lock is
                // taken here.
                await SetSaleFiscalStatusAsync(conn, sale.id, "FiscalRecoveryRequired", ct, begin.Error);
                await UpdateFiscalTxAsync(conn, requestId, "FiscalRecoveryRequired", begin.Error, null, ct);
                return await RecoverAsync(sale.id, deviceTxId, device, ct);
            }

            // Every other begin failure goes through FailAsync with the device, so its condition
            // can be classified.
            return await FailAsync(conn, requestId, sale.id, begin.Error!, ct, device);
        }

        // sale.id is passed twice: once inside the sale row and once as the explicit sale id
        // argument.
        var outcome = await RunDeviceSaleAsync(
            conn, sale, lines, payments, device, begin.Value, requestId, sale.id, deviceTxId, ct);
        // A completed sale is returned untouched, since RunDeviceSaleAsync already produced the
        // final outcome.
        if (outcome.FiscalStatus == "FiscalCompleted")
        {
            return outcome;
        }

        // A cancellation the device confirmed is also returned as-is, without the FiscalFailed
        // downgrade below.
        if (outcome.DeviceConfirmedCancelled)
        {
            return outcome;
        }

        // When the device can query transaction state, a recovery-required outcome is returned
        // unchanged so recovery can resolve it. Any other result becomes FiscalFailed with
        // DeviceNotReady, and the device's message is kept when it has one.
        if (device.Capabilities.HasFlag(FiscalDeviceCapabilities.QueryTransactionState))
        {
            if (outcome.FiscalStatus == "FiscalRecoveryRequired")
            {
                return outcome;
            }

            await SetSaleFiscalStatusAsync(conn, sale.id, "FiscalFailed", ct);
            return outcome with
            {
                DeviceNotReady = true,
                UserMessage = string.IsNullOrWhiteSpace(outcome.UserMessage)
                    ? "Mali cihaz satışı henüz tamamlayamadı. Birkaç saniye bekleyip tekrar deneyin."
                    : outcome.UserMessage
            };
        }

        // Without transaction-state queries the outcome always becomes FiscalFailed. The message
        // is replaced so the user is told to wait and press resume.
        await SetSaleFiscalStatusAsync(conn, sale.id, "FiscalFailed", ct);
        return outcome with
        {
            DeviceNotReady = true,
            UserMessage = "Mali cihaz fişi henüz tamamlayamadı (kağıt/işlem oturuyor olabilir). Birkaç saniye bekleyip tekrar “Devam Ettir”e basın."
        };
    }

    /// <summary>Recovery-bekleyen işe belge no'yu geri yaz (periyodik kurtarma uygun).</summary>
    private static Task PersistDeviceDocumentIdAsync(
        System.Data.IDbConnection conn,
        string requestId,
        string? documentId,
        CancellationToken ct)
    {
        // A blank document id writes nothing, so an id already stored is never cleared. A
        // non-blank id overwrites any stored value, unlike AdoptOpenDocumentIdAsync, which only
        // fills an empty column.
        if (string.IsNullOrWhiteSpace(documentId))
        {
            return Task.CompletedTask;
        }

        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions SET device_document_id=@Doc WHERE id=@Id",
            new { Doc = documentId, Id = requestId }, cancellationToken: ct));
    }

    /// <summary>
    /// Satışın EN SON gönderilmiş girişimini bulup kurtarır; hiç yoksa <c>FTX{saleId}</c> ile denenir.
    /// </summary>
    public async Task<FiscalOutcome> RecoverLatestAsync(string saleId, CancellationToken ct)
    {
        string? latest;
        // A separate short-lived connection is used only for the lookup and is disposed before
        // recovery opens its own.
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Only attempts that were dispatched, got a document id or completed are considered.
            // The newest by started_at is picked, and id breaks ties in descending order.
            latest = await conn.ExecuteScalarAsync<string>(
                "SELECT device_transaction_id FROM fiscal_transactions WHERE sale_id=@Id " +
                "AND (dispatched_at IS NOT NULL OR device_document_id IS NOT NULL OR status='FiscalCompleted') " +
                "ORDER BY started_at DESC, id DESC LIMIT 1",
                new { Id = saleId });
        }

        // With no such attempt, the default transaction id is used: sale "S42" gives "FTXS42".
        return await RecoverAsync(saleId, latest ?? $"FTX{saleId}", ct);
    }

    public async Task<FiscalOutcome> RecoverAsync(string saleId, string deviceTxId, CancellationToken ct, bool quietUncertain = false,
        bool trackCardOutcome = true)
    {
        using var lookupConn = _factory.Create();
        lookupConn.Open();
        // The profile comes from the transaction row. If no row matches, the value is null and is
        // passed to resolution as-is.
        var usedProfileId = await lookupConn.ExecuteScalarAsync<string>(
            "SELECT device_profile_id FROM fiscal_transactions WHERE device_transaction_id=@Tx",
            new { Tx = deviceTxId });
        var device = await ResolveDeviceExactAsync(lookupConn, usedProfileId, ct);
        if (device is null)
        {
            var st = await lookupConn.ExecuteScalarAsync<string>("SELECT fiscal_status FROM sales WHERE id=@Id", new { Id = saleId });
            // The sale's current fiscal status is kept in the outcome. A missing sale row falls
            // back to FiscalRecoveryRequired.
            return ProfileNotFoundOutcome(st ?? "FiscalRecoveryRequired");
        }

        // TimeSpan.Zero means the lock is tried once without waiting. Null means another operation
        // holds the device, and the sale's stored status is reported as busy.
        var deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(usedProfileId, TimeSpan.Zero, ct);
        if (deviceBusy is null)
        {
            return await BusyOutcomeAsync(lookupConn, saleId);
        }

        // The lock is released when this method returns, so the open-document check and the status
        // updates below also run while the lock is held.
        using var _deviceBusy = deviceBusy.Hold();
        var outcome = await RecoverAsync(saleId, deviceTxId, device, ct, quietUncertain: quietUncertain, trackCardOutcome: trackCardOutcome);

        // Kurtarma kod döndürmediyse cihazın saklanan yanıt kodu sonuca eklenir.
        if (outcome.ErrorCode is null)
        {
            // A stored response code of "OK" or a blank one is ignored. Any other code becomes the
            // ErrorCode, and the device classifies it into the Condition.
            var storedRepeat = await lookupConn.ExecuteScalarAsync<string>(
                "SELECT device_response_code FROM fiscal_transactions WHERE device_transaction_id=@Tx",
                new { Tx = deviceTxId });
            if (!string.IsNullOrWhiteSpace(storedRepeat) && storedRepeat != "OK")
            {
                outcome = outcome with { ErrorCode = storedRepeat, Condition = device.ClassifyStoredCode(storedRepeat)! };
            }
        }

        // Only a FiscalRecoveryRequired result moves on to the open-document check. Every other
        // status is final here.
        if (outcome.FiscalStatus != "FiscalRecoveryRequired")
        {
            return outcome;
        }

        // Belge cihazda açık, basılmamış ve kart çekilmemişse satış yeniden gönderilebilir hâle getirilir.
        var docIdStored = await lookupConn.ExecuteScalarAsync<string>(
            "SELECT device_document_id FROM fiscal_transactions WHERE device_transaction_id=@Tx",
            new { Tx = deviceTxId });
        // The stored document id and the transaction id are both offered, so the check can match
        // whichever reference the device reports.
        var unpricedOpenDocument = await IsOwnOpenDocumentUnprintedWithoutCardAsync(
            device, docIdStored, deviceTxId, ct);
        if (!unpricedOpenDocument)
        {
            return outcome;
        }

        // The transaction row and the sale are both set to FiscalFailed, while the document stays
        // open on the device so a resend can reuse it.
        await lookupConn.ExecuteAsync(
            "UPDATE fiscal_transactions SET status='FiscalFailed' WHERE device_transaction_id=@Tx",
            new { Tx = deviceTxId });
        await SetSaleFiscalStatusAsync(lookupConn, saleId, "FiscalFailed", ct);
        _log.LogInformation(
            "Kurtarma: belge cihazda AÇIK, basılmamış, kart çekilmemiş → FiscalFailed (belge korunur). saleId={SaleId} doc={Doc}",
            saleId, docIdStored);
        // This outcome replaces the recovery result entirely. The error code and Condition set
        // above are dropped, and the result is tagged FISCAL_OPEN_DOCUMENT_UNPRINTED.
        return new FiscalOutcome(
            FiscalStatus: "FiscalFailed",
            HqStatus: null,
            UserMessage: "Kart çekilmedi, mali fiş kesilmedi; belge yazarkasada açık bekliyor. Kartı yeniden okutmak için “Tekrar Gönder”e, vazgeçmek için “İptal Et”e basın.",
            ProfileNotFound: false,
            DeviceBusy: false,
            ErrorCode: "FISCAL_OPEN_DOCUMENT_UNPRINTED",
            OutcomeCertainty: null,
            DeviceNotReady: false);
    }

    /// <summary>
    /// Cihazdaki aktif belge bizim belgemizse (işlem kimliği ya da belge no eşleşir) ve basımı başlamamış,
    /// kart/nakit tahsilatı yok, cihaz da işlem yapmıyorsa <c>true</c>.
    /// </summary>
    private static async Task<bool> IsOwnOpenDocumentUnprintedWithoutCardAsync(
        IFiscalDevice device, string? deviceDocumentId, string? deviceTransactionId, CancellationToken ct)
    {
        // A transaction id counts as a usable reference only if the device can query transaction
        // state. Without it, the stored document id is the only reference.
        var hasOwnDocumentRef =
            device.Capabilities.HasFlag(FiscalDeviceCapabilities.QueryTransactionState)
            && !string.IsNullOrWhiteSpace(deviceTransactionId);
        // With neither reference, false is returned without querying the device at all.
        if (!hasOwnDocumentRef && string.IsNullOrWhiteSpace(deviceDocumentId))
        {
            return false;
        }

        // A failed active-document query and a successful one with no document both collapse to
        // null, which yields false.
        var doc = await device.GetActiveDocumentAsync(ct) is { IsSuccess: true, Value: { } aktif } ? aktif : null;
        // When the device reports no transaction id, the match is made on document id, ignoring
        // case, and needs our id to be non-blank. For example, device "a12" matches stored "A12".
        // Otherwise the transaction ids must be exactly equal. Printing must not have started,
        // nothing may be collected by card or cash, and the device must not be busy.
        if (doc is not null
            && (string.IsNullOrWhiteSpace(doc.DeviceTransactionId)
                ? !string.IsNullOrWhiteSpace(deviceDocumentId) && string.Equals(doc.DocumentId, deviceDocumentId, StringComparison.OrdinalIgnoreCase)
                : string.Equals(doc.DeviceTransactionId, deviceTransactionId, StringComparison.Ordinal))
            && !doc.PrintStarted
            && doc.CollectedEft.Count == 0
            && !doc.HasCollectedCash
            && !doc.DeviceProcessing)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Terk edilmiş açık belgeyi, yazarkasada hiçbir şey basılmamış ve kart çekilmemişse cihazda iptal eder.
    /// <c>null</c>→sonraki tur.
    /// </summary>
    public async Task<FiscalOutcome?> CancelAbandonedOpenDocumentAsync(string saleId, string deviceTxId, CancellationToken ct)
    {
        // A null return means "nothing done, try again next round". It covers a missing row, no
        // document id, no device, a busy lock, a failed ownership check and a failed cancel.
        using var conn = _factory.Create();
        conn.Open();

        // Columns are aliased so they bind to AbandonedTxRow's property names.
        var tx = await conn.QuerySingleOrDefaultAsync<AbandonedTxRow>(new CommandDefinition(
            "SELECT device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId\r\n  FROM fiscal_transactions WHERE device_transaction_id=@Tx",
            new { Tx = deviceTxId }, cancellationToken: ct));

        // Without a stored document id there is nothing to match on the device, so the round is
        // skipped.
        if (tx is null || string.IsNullOrWhiteSpace(tx.DeviceDocumentId))
        {
            return null;
        }

        var device = await ResolveDeviceExactAsync(conn, tx.DeviceProfileId, ct);
        if (device is null)
        {
            return null;
        }

        var deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(tx.DeviceProfileId, TimeSpan.Zero, ct);
        if (deviceBusy is null)
        {
            return null; // başka bir iş devam ediyor; bu tur atlanır, sonraki turda tekrar
        }

        using var _deviceBusy = deviceBusy.Hold(); // dispose (döngü hangi yoldan sonlanırsa) serbest bırakır

        // Ownership is checked only after the lock is held, so no other operation can change the
        // document between the check and the cancel.
        if (!await IsOwnOpenDocumentUnprintedWithoutCardAsync(device, tx.DeviceDocumentId, deviceTxId, ct))
        {
            return null; // artık aynı-belge durumu yok
        }

        // A failed cancel is only logged. The next round tries again.
        var cancel = await device.CancelActiveDocumentAsync(ct);
        if (!cancel.IsSuccess)
        {
            _log.LogWarning("Terk edilmiş açık belge iptal edilemedi (sonraki tur). saleId={SaleId} doc={Doc} code={Code}",
                saleId, tx.DeviceDocumentId, cancel.Error?.Code);
            return null;
        }

        // The cancel document number may be null. It is recorded on the sale either way.
        var cancelNo = cancel.Value?.CancelDocumentNo;
        await MarkDeviceDocumentCancelledAsync(conn, saleId, cancelNo, ct);
        _log.LogInformation("Terk edilmiş açık belge cihazda iptal edildi (basılmamış, kart çekilmemiş). saleId={SaleId} doc={Doc} iptalBelgeNo={CancelNo}", saleId, tx.DeviceDocumentId, cancelNo);
        // DeviceNotReady is set even though the cancel succeeded, and no error code is attached.
        return new FiscalOutcome(
            FiscalStatus: "FiscalFailed",
            HqStatus: null,
            UserMessage: "Yazarkasada uzun süre bekleyen açık belge iptal edildi; satış geri alındı.",
            ProfileNotFound: false,
            DeviceBusy: false,
            ErrorCode: null,
            OutcomeCertainty: null,
            DeviceNotReady: true);
    }

    /// <summary>
    /// Kart turu kullanıcıca iptal edildi ya da kart beklerken zaman aşımı oldu ve belge basılmamış, tahsilat
    /// yoksa açık belge cihazda iptal edilir. Koşul sağlanmazsa ya da iptal başarısızsa <c>null</c> (kurtarma yolu).
    /// </summary>
    private async Task<FiscalOutcome?> TryCancelDocumentAfterAbortedCardTourAsync(
        System.Data.IDbConnection conn,
        string requestId,
        string saleId,
        string deviceTxId,
        IFiscalDevice device,
        FiscalSaleHandle handle,
        FiscalError error,
        CancellationToken ct)
    {
        // The condition is computed once and reused, both for the timeout test and in the returned
        // outcome.
        var condition = ConditionOf(device, error);
        var userCancelled = error.Kind == FiscalErrorKind.UserCancelled;
        // A card timeout is recognized as a TransportFailed error whose condition is
        // RequiresUserAction. Any other error kind returns null right away.
        var cardTimeout = error.Kind == FiscalErrorKind.TransportFailed
                          && condition == FiscalCondition.RequiresUserAction;
        if (!userCancelled && !cardTimeout)
        {
            return null;
        }

        // The handle's document id is used, so the check applies to the document this sale attempt
        // opened.
        if (!await IsOwnOpenDocumentUnprintedWithoutCardAsync(device, handle.DeviceDocumentId, deviceTxId, ct))
        {
            return null; // açık belge şartı sağlanmadı → kurtarma yoluna düş
        }

        var cancel = await device.CancelActiveDocumentAsync(ct);
        if (!cancel.IsSuccess)
        {
            _log.LogWarning("Kart turu kesildi (code {Code}) ama açık belge iptal edilemedi; kurtarma yoluna geçiliyor. saleId={SaleId} doc={Doc} iptalKodu={CancelCode}", error.Code, saleId, handle.DeviceDocumentId, cancel.Error?.Code);
            return null;
        }

        var cancelNo = cancel.Value?.CancelDocumentNo;
        // The fiscal transaction is stored as FiscalFailed even when the user cancelled. Only the
        // returned outcome tells the two cases apart.
        await UpdateFiscalTxAsync(conn, requestId, "FiscalFailed", error, null, ct);
        await MarkDeviceDocumentCancelledAsync(conn, saleId, cancelNo, ct);
        _log.LogInformation("Kart turu cihazda kesildi (code {Code}); belge basılmamış ve kart çekilmemişti → cihazda iptal edildi, satış geri alınacak. saleId={SaleId} doc={Doc} iptalBelgeNo={CancelNo}", error.Code, saleId, handle.DeviceDocumentId, cancelNo);

        // The user-cancel and timeout paths differ only in status and message. Both report
        // DefiniteRejection and DeviceNotReady.
        return new FiscalOutcome(
            FiscalStatus: userCancelled ? "FiscalCancelledByUser" : "FiscalFailed",
            HqStatus: null,
            UserMessage: userCancelled
                ? "İşlem yazarkasada iptal edildi; kart çekilmedi, mali fiş kesilmedi. Satış geri alındı."
                : "Kart okutulmadı (zaman aşımı); kart çekilmedi, mali fiş kesilmedi. Yazarkasadaki belge iptal edildi, satış geri alındı.",
            ProfileNotFound: false,
            DeviceBusy: false,
            ErrorCode: error.Code,
            OutcomeCertainty: "DefiniteRejection",
            DeviceNotReady: true,
            Condition: condition);
    }

    /// <summary>
    /// Cihaz özel kilidi başka bir işlemde; satış cihaza gönderilmedi.
    /// </summary>
    private static FiscalOutcome BusyOutcome(string fiscalStatus) =>
        new(
            FiscalStatus: fiscalStatus,
            HqStatus: null,
            UserMessage: "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.",
            ProfileNotFound: false,
            DeviceBusy: true,
            ErrorCode: "FISCAL_DEVICE_BUSY",
            OutcomeCertainty: "DefinitelyNotSent",
            DeviceNotReady: false);

    /// <summary>
    /// The busy outcome reports the sale's stored fiscal status. A missing sale row falls back to
    /// FiscalRecoveryRequired.
    /// </summary>
    private static async Task<FiscalOutcome> BusyOutcomeAsync(System.Data.IDbConnection conn, string saleId)
    {
        var status = await conn.ExecuteScalarAsync<string>(
            "SELECT fiscal_status FROM sales WHERE id=@Id", new { Id = saleId });
        return BusyOutcome(status ?? "FiscalRecoveryRequired");
    }

    /// <summary>
    /// Report printing uses this as a FiscalError, in place of the busy outcome the sale paths
    /// return.
    /// </summary>
    private static FiscalError DeviceBusyError() =>
        new(FiscalErrorKind.DeviceBusy,
            "FISCAL_DEVICE_BUSY",
            "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.",
            "özel cihaz kilidi başka bir ana işlemde",
            true, false, false);

    /// <summary>
    /// The status passed in is kept, so a missing profile does not change what the sale shows.
    /// </summary>
    private static FiscalOutcome ProfileNotFoundOutcome(string fiscalStatus) =>
        new(
            FiscalStatus: fiscalStatus,
            HqStatus: null,
            UserMessage: "Bu satışın mali cihaz profili bulunamadı (silinmiş ya da pasif). Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.",
            ProfileNotFound: true,
            DeviceBusy: false,
            ErrorCode: "FISCAL_PROFILE_NOT_FOUND",
            OutcomeCertainty: "DefinitelyNotSent",
            DeviceNotReady: false);

    // === Raporlar (Z / X) ===

    /// <summary>
    /// Z (gün sonu) veya X (ara) raporu basar; cihaz özel kilidi alınamazsa <see cref="FiscalErrorKind.DeviceBusy"/> döner.
    /// </summary>
    public async Task<FiscalResult<ReportResult>> PrintReportAsync(
        string tenantId,
        string branchId,
        string terminalId,
        string kind, // "Z" | "X"
        string? deviceProfileId,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The two no-device kinds fail with their own errors before any lock is tried. For every
        // other kind, resolution.Device is used as the device.
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, deviceProfileId, ct);
        if (resolution.Kind == DeviceResolveKind.NoDeviceForTerminal)
        {
            return FiscalResult<ReportResult>.Fail(NoDeviceForTerminalError());
        }

        if (resolution.Kind == DeviceResolveKind.NoFiscalDevice)
        {
            return FiscalResult<ReportResult>.Fail(NoFiscalDeviceError());
        }

        var device = resolution.Device;
        // Only "Z", ignoring case, prints a Z report. For example, "z" prints Z, while "X", "" or
        // any other value prints X.
        var isZ = string.Equals(kind, "Z", StringComparison.OrdinalIgnoreCase);
        var tur = isZ ? "Z" : "X";
        // The profile id falls back to "-" so the log line never carries a null.
        var profil = resolution.ProfileId ?? "-";
        var surucu = device.DriverKey;

        // As in recovery, the lock is tried once without waiting, and a busy device fails at once
        // with DeviceBusyError.
        var deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(resolution.ProfileId, TimeSpan.Zero, ct);
        if (deviceBusy is null)
        {
            _log.LogWarning("LC_FISCAL_REPORT tur={Tur} sonuc=mesgul profil={Profil} surucu={Surucu}", tur, profil, surucu);
            return FiscalResult<ReportResult>.Fail(DeviceBusyError());
        }

        using var _deviceBusy = deviceBusy.Hold();
        // The start timestamp is taken after the lock is held, so the logged duration covers only
        // the device call.
        var started = _clock.GetTimestamp();
        FiscalResult<ReportResult> result;
        try
        {
            result = isZ
                ? await device.PrintZReportAsync(ct)
                : await device.PrintXReportAsync(ct);
        }
        catch (Exception ex)
        {
            // Exceptions are logged with their type and elapsed time, then rethrown. The lock is
            // still released by the using declaration.
            _log.LogWarning("LC_FISCAL_REPORT tur={Tur} sonuc=istisna tip={Tip} profil={Profil} surucu={Surucu} sureMs={SureMs}",
                tur, ex.GetType().Name, profil, surucu, (long)_clock.GetElapsedTime(started).TotalMilliseconds);
            throw;
        }

        var elapsedMs = (long)_clock.GetElapsedTime(started).TotalMilliseconds;
        // Success logs the report number, or "-" when none is returned. Failure logs the error
        // code and user message.
        if (result.IsSuccess)
        {
            _log.LogInformation("LC_FISCAL_REPORT tur={Tur} sonuc=ok raporNo={RaporNo} profil={Profil} surucu={Surucu} sureMs={SureMs}",
                tur, result.Value?.ReportNo ?? "-", profil, surucu, elapsedMs);
        }
        else
        {
            _log.LogWarning("LC_FISCAL_REPORT tur={Tur} sonuc=hata kod={Kod} profil={Profil} surucu={Surucu} sureMs={SureMs} mesaj={Mesaj}",
                tur, result.Error?.Code ?? "-", profil, surucu, elapsedMs, result.Error?.UserMessage ?? "-");
        }

        // The device result is returned unchanged. This method only adds logging and the lock
        // around it.
        return result;
    }


    // === Cihaz açık belgeyi iptal =====================================================================================================

    public Task<FiscalResult<FiscalCancelInfo>> CancelActiveDocumentAsync(
        string tenantId,
        string branchId,
        string terminalId,
        string deviceProfileId,
        CancellationToken ct)
        => CancelActiveDocumentCoreAsync(tenantId, branchId, terminalId, deviceProfileId, false, ct);



}
