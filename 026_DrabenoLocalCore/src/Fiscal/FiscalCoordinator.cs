/*
 * Lets an operator finish a sale whose fiscal document is stuck open on the device by paying it in
 * cash or by an external card instead of the card the device was still waiting for.
 * GetAlternativeCompletionAsync only reports whether this is allowed.
 * CompleteWithAlternativePaymentAsync stores the new payment and then hands control to
 * FinishAlternativeCompletionAsync, which resumes the document on the device. Both entry points
 * load the candidate sale and then check the device's active document while holding an exclusive
 * lease on the device profile. After the device round trip, the payment change is either kept or
 * reverted, based on the outcome and on a fresh read of the device. Applied and reverted changes
 * are written as audit rows, which ReadAlternativeAuditAsync later nets per method.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    public const string AlternativeMethodCash = "CASH";
    public const string AlternativeMethodExternalCard = "EXTERNAL_CARD";

    private const string HuginPcLinkDriverKey = "hugin-s1-pclink";

    public const string AlternativeCompletionKasaReferenceType = "SaleAlternativeCompletion";

    /// <summary>
    /// Audit action names. ReadAlternativeAuditAsync counts an applied row as +1 and a reverted row
    /// as −1 for its method; the kept-uncertain action is not part of that sum.
    /// </summary>
    private const string AuditApplied = "sale.fiscal.alternative_completion";
    private const string AuditReverted = "sale.fiscal.alternative_completion.reverted";
    private const string AuditKeptUncertain = "sale.fiscal.alternative_completion.kept_uncertain";
    public const string AlternativeRevertFailedCode = "REVERT_FAILED";
    public const string AlternativeShiftClosedDuringDeviceCode = "SHIFT_CLOSED_DURING_DEVICE";
    internal const string ConcurrentAttemptCode = "CREDIT_RECEIPT_CONCURRENT_ATTEMPT";
    private const string CardClosedMessage = "Kredi kartıyla tahsil edildi; yazarkasaya gönderilmedi.";
    private const string DeviceHistoryNeedsDeviceTerminalMessage =
        "Bu kasada mali cihaz tanımlı değil. Bu satışın tahsilat fişi daha önce mali cihazlı bir kasada denendi; fişi o kasadan \"Fişi Kes\" ile kesin.";
    private const string NoDeviceClosedMessage =
        "Mali cihaz tanımlı olmadığı için veresiye fişi gerekmiyor; tahsilat mali fişsiz kapandı.";

    private readonly IDbConnectionFactory _factory;
    private readonly IFiscalDevice _legacyDevice;
    private readonly IFiscalDeviceFactory _deviceFactory;
    private readonly IFiscalSecretProtector _secretProtector;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly FiscalDeviceActivityGate _deviceActivity;
    private readonly ILogger<FiscalCoordinator> _log;
    private readonly bool _defaultIntegrationEnabled;
    private readonly FiscalMockFallbackLog _mockFallbackLog;
    private readonly FiscalCardFailureStreak _cardStreak;

    public const string AllowMockDeviceConfigKey = "Fiscal:AllowMockDevice";

    private readonly bool _allowMockDevice;

    public const string CancelOnDeviceCode = "FISCAL_CANCEL_ON_DEVICE";

    internal const string CustomerInvoiceUnsupportedMessage =
        "Bu kasanın mali cihazı faturalı satış (alıcı bilgisiyle belge) desteklemiyor. Faturalı satış yalnız Pavo yazarkasada yapılabilir.";

    private readonly TimeSpan _deviceProcessingStaleAfter;

    private const int DeviceProcessingLogKeyLimit = 512;

    internal const string ResolutionContextSql = """
        SELECT
          (SELECT enabled_override FROM fiscal_integration_settings WHERE tenant_id=@TenantId) AS EnabledOverride,
          (SELECT allow_shared_device FROM fiscal_integration_settings WHERE tenant_id=@TenantId) AS AllowSharedDevice,
          (SELECT force_shared_device FROM fiscal_integration_settings WHERE tenant_id=@TenantId) AS ForceSharedDevice,
          (SELECT single_card_pre_add FROM fiscal_integration_settings WHERE tenant_id=@TenantId) AS SingleCardPreAdd,
          (SELECT fiscal_shared FROM terminals WHERE id=@TerminalId) AS TerminalFiscalShared,
          (SELECT COUNT(*) FROM terminals
            WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL
              AND terminal_kind IN (@Pos, @Delivery)) AS ActiveTerminalCount,
          (SELECT COUNT(*) FROM fiscal_device_profiles
            WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
              AND enabled=1 AND deleted_at IS NULL AND connection_type <> 'Cloud'
              AND (@IncludeMock = 1 OR provider <> @MockProvider)) AS PushDeviceCount
        """;

    internal const string RequestedProfileWhereSql = " WHERE id=@Id AND tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL";

    /// <summary>
    /// Among the enabled profiles bound to the terminal, the default one sorts first, so a
    /// non-default profile is picked only when no default is bound.
    /// </summary>
    internal const string BoundProfileWhereSql = """
         WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND enabled=1 AND deleted_at IS NULL
         ORDER BY is_default DESC
         LIMIT 1
        """;

    /// <summary>
    /// ORDER BY (branch_id IS NULL) sorts false (0) before true (1), so a default profile for this
    /// branch wins over a tenant-wide one.
    /// </summary>
    internal const string UnboundDefaultProfileWhereSql = """
         WHERE tenant_id=@TenantId AND terminal_id IS NULL AND (branch_id IS NULL OR branch_id=@BranchId)
           AND enabled=1 AND is_default=1 AND deleted_at IS NULL
         ORDER BY (branch_id IS NULL)
         LIMIT 1
        """;

    internal const string BoundToTerminalProfileSql = "terminal_id=@TerminalId";
    internal const string UnboundInBranchProfileSql = "terminal_id IS NULL AND (branch_id IS NULL OR branch_id=@BranchId)";

    private static long s_fiscalModeEpoch;

    internal const string AttemptNotDispatchedCode = "FISCAL_NOT_DISPATCHED";
    /// <summary>
    /// True when the attempt was sent, holds a device document id, or has already completed, so the
    /// device may have seen it.
    /// </summary>
    internal const string MayHaveReachedDeviceSql =
        "(dispatched_at IS NOT NULL OR device_document_id IS NOT NULL OR status='FiscalCompleted')";
    private const int FollowerPollAttempts = 50;
    internal const string PendingNotRequiredReasonKey = "_pendingNotRequiredReason";
    public const string HuginRecoverOutOfWindowCode = "HUGIN_RECOVER_OUT_OF_WINDOW";
    public const string OperatorDecisionIssued = "issued";
    public const string OperatorDecisionNotIssued = "not_issued";
    public const string OperatorDecisionNotAllowedCode = "FISCAL_DECISION_NOT_ALLOWED";
    public const string OperatorDecisionConflictCode = "FISCAL_DECISION_CONFLICT";
    private const string AuditOperatorIssued = "sale.fiscal.operator_decision.issued";
    private const string AuditOperatorNotIssued = "sale.fiscal.operator_decision.not_issued";

    /// <summary>
    /// Read-only eligibility check. It takes the same device lease as the completion path, so a
    /// card wait that is still running is reported as busy and not as an eligible stuck document.
    /// The lease is released when `busy` is disposed on return.
    /// </summary>
    public async Task<AlternativeCompletionEligibility> GetAlternativeCompletionAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var candidate = await LoadAlternativeCandidateAsync(conn, saleId, ct);
        if (candidate.Reject is { } reject)
        {
            return Ineligible(reject.Code, reject.Message, candidate.AmountMinor);
        }

        // A null lease means the profile stayed busy for the whole EligibilityLockWait.
        var lease = await _deviceActivity.TryAcquireExclusiveAsync(candidate.DeviceProfileId, EligibilityLockWait, ct);
        if (lease is null)
        {
            return Ineligible(
                "FISCAL_DEVICE_BUSY",
                "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.",
                candidate.AmountMinor);
        }

        using var busy = lease.Hold();
        var active = await VerifyActiveDocumentAsync(conn, candidate, ct);
        if (active.Reject is { } activeReject)
        {
            return Ineligible(activeReject.Code, activeReject.Message, candidate.AmountMinor);
        }

        // Cash is always offered once the checks pass. External card depends on the device
        // reporting the ExternalCardAsCash capability.
        var externalCardAllowed = candidate.Device.Capabilities.HasFlag(FiscalDeviceCapabilities.ExternalCardAsCash);
        return new AlternativeCompletionEligibility(
            true, null, null, true, externalCardAllowed, candidate.AmountMinor, candidate.DeviceDocumentId);
    }

    /// <summary>
    /// Order matters here: validate the method, answer repeats, lock the device, re-check
    /// everything under the lock, write the payment change, and only then contact the device. If
    /// writing the change fails, the device is never contacted.
    /// </summary>
    public async Task<AlternativeCompletionOutcome> CompleteWithAlternativePaymentAsync(
        string saleId, string method, AuthenticatedScope scope, CancellationToken ct)
    {
        if (method != AlternativeMethodCash && method != AlternativeMethodExternalCard)
        {
            return AlternativeCompletionOutcome.Reject("INVALID_METHOD", "Geçersiz ödeme yöntemi (CASH ya da EXTERNAL_CARD).");
        }

        using var conn = _factory.Create();
        conn.Open();
        // A cheap check before waiting on the lock, so a retried request gets its earlier answer
        // without contending for the device.
        var repeat = await TryIdempotentRepeatAsync(conn, saleId, method, ct);
        if (repeat is not null)
        {
            return repeat;
        }

        var candidate = await LoadAlternativeCandidateAsync(conn, saleId, ct);
        if (candidate.Reject is { } reject)
        {
            return AlternativeCompletionOutcome.Reject(reject.Code, reject.Message);
        }

        var lease = await _deviceActivity.TryAcquireExclusiveAsync(candidate.DeviceProfileId, CompletionLockWait, ct);
        if (lease is null)
        {
            return AlternativeCompletionOutcome.Reject(
                "FISCAL_DEVICE_BUSY",
                "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.");
        }

        using var busy = lease.Hold();
        // Checked again under the lease, because a concurrent request may have completed the same
        // sale while this one was waiting.
        var lockedRepeat = await TryIdempotentRepeatAsync(conn, saleId, method, ct);
        if (lockedRepeat is not null)
        {
            return lockedRepeat;
        }

        var lockedProfileId = candidate.DeviceProfileId;
        // The candidate loaded before the lock may be stale, so it is reloaded now that the device
        // is held.
        candidate = await LoadAlternativeCandidateAsync(conn, saleId, ct);
        if (candidate.Reject is { } lockedReject)
        {
            return AlternativeCompletionOutcome.Reject(lockedReject.Code, lockedReject.Message);
        }

        // The lease protects only the profile it was taken for. If the sale now resolves to
        // another profile, that device is not held, so the request is refused as busy instead of
        // being sent there.
        if (!string.Equals(candidate.DeviceProfileId, lockedProfileId, StringComparison.Ordinal))
        {
            return AlternativeCompletionOutcome.Reject(
                "FISCAL_DEVICE_BUSY",
                "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.");
        }

        var active = await VerifyActiveDocumentAsync(conn, candidate, ct);
        if (active.Reject is { } activeReject)
        {
            return AlternativeCompletionOutcome.Reject(activeReject.Code, activeReject.Message);
        }

        var device = candidate.Device;
        // EXTERNAL_CARD needs the device capability, and it is checked again on the reloaded
        // candidate even if eligibility allowed it earlier.
        if (method == AlternativeMethodExternalCard
            && !device.Capabilities.HasFlag(FiscalDeviceCapabilities.ExternalCardAsCash))
        {
            return AlternativeCompletionOutcome.Reject(
                "EXTERNAL_CARD_NOT_ENABLED",
                "Harici kart ile kapatma bu kasada kapalı: yazarkasa harici kart ödemesini kabul etmiyor. Teknik Servis'ten \"harici kartı mali fişe nakit yaz\" ayarı açılmadan bu seçenek kullanılamaz; \"Nakit ile Kapat\"ı kullanın.");
        }

        // Taken once so that all rows written by ApplyAlternativePaymentAsync share one timestamp.
        var now = _clock.GetUtcNow();
        var oldPayment = "CARD (cihazda çekilecek)";
        var newPayment = method == AlternativeMethodCash ? AlternativeMethodCash : "CARD (harici POS)";
        _log.LogInformation(
            "Takılı belge başka ödemeyle tamamlanıyor: saleId={SaleId} doc={Doc} ödeme {Old} → {New} tutar={Amount} kullanıcı={UserId}",
            saleId, candidate.DeviceDocumentId, oldPayment, newPayment, candidate.AmountMinor, scope.UserId);

        AlternativePaymentSnapshot snapshot;
        try
        {
            // A Reject here means the payment was not changed, so nothing needs to be undone.
            var change = await ApplyAlternativePaymentAsync(conn, candidate, method, scope, now, ct);
            if (change.Reject is { } changeReject)
            {
                return AlternativeCompletionOutcome.Reject(changeReject.Code, changeReject.Message);
            }
            snapshot = change.Snapshot;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Takılı belge: ödeme değişikliği yazılamadı, cihaza gidilmedi. saleId={SaleId}", saleId);
            return AlternativeCompletionOutcome.Reject(
                "PAYMENT_CHANGE_FAILED",
                "Ödeme değişikliği kaydedilemedi; yazarkasaya hiçbir şey gönderilmedi. Tekrar deneyin.");
        }

        return await FinishAlternativeCompletionAsync(conn, candidate, device, snapshot, method, scope);
    }

    /// <summary>
    /// Runs after the payment was already switched. Every step uses CancellationToken.None, so
    /// cancelling the caller cannot leave the payment changed without a decision. Paths: completed,
    /// kept as is; device-cancelled, reverted; definite or confirmed-open failure, reverted;
    /// anything uncertain, kept and audited.
    /// </summary>
    private async Task<AlternativeCompletionOutcome> FinishAlternativeCompletionAsync(
        IDbConnection conn,
        AlternativeCandidate candidate,
        IFiscalDevice device,
        AlternativePaymentSnapshot snapshot,
        string method,
        AuthenticatedScope scope)
    {
        var none = CancellationToken.None;
        var saleId = candidate.Sale.id;
        FiscalOutcome? outcome = null;
        Exception? resumeError = null;
        try
        {
            // Exceptions are caught rather than returned. With a null outcome the code below reads
            // the device itself to decide.
            outcome = await ResumeSaleAsync(
                conn, candidate.Sale, candidate.TxId, candidate.DeviceTxId, candidate.DeviceDocumentId, device, none);
        }
        catch (Exception ex)
        {
            resumeError = ex;
            _log.LogError(ex,
                "Takılı belge: başka ödemeyle tamamlama sırasında beklenmeyen hata; belgenin akıbeti cihazdan okunacak. saleId={SaleId} doc={Doc}",
                saleId, candidate.DeviceDocumentId);
        }

        FiscalOutcome effective;
        try
        {
            if (outcome is not null && outcome.FiscalStatus == "FiscalCompleted")
            {
                _log.LogInformation(
                    "Takılı belge başka ödemeyle TAMAMLANDI: saleId={SaleId} doc={Doc} yöntem={Method} fişNo={ReceiptNo} kullanıcı={UserId}",
                    saleId, candidate.DeviceDocumentId, method, outcome.ReceiptNo, scope.UserId);
                return new AlternativeCompletionOutcome(
                    true, null, null, outcome, false, false, method, snapshot.AmountMinor,
                    method == AlternativeMethodCash
                        ? "Yazarkasadaki belge NAKİT ile tamamlandı; yazarkasa serbest."
                        : "Yazarkasadaki belge harici kart (mali fişte NAKİT) ile tamamlandı; yazarkasa serbest.",
                    false, null);
            }

            // A confirmed cancel means no receipt was printed, so the old card payment is restored
            // without reading the device again.
            if (outcome is not null && outcome.DeviceConfirmedCancelled)
            {
                var cancelledRevert = await RevertAlternativePaymentAsync(snapshot, scope, outcome, "device_cancelled", false);
                if (cancelledRevert.Reverted)
                {
                    _log.LogWarning(
                        "Takılı belge: cihaz belgeyi CANCELLED bildirdi (fiş kesilmedi); ödeme ESKİ haline döndü. saleId={SaleId} doc={Doc} yöntem={Method} kullanıcı={UserId}",
                        saleId, candidate.DeviceDocumentId, method, scope.UserId);
                    return new AlternativeCompletionOutcome(
                        true, null, null, outcome, true, false, method, snapshot.AmountMinor,
                        "Yazarkasa belgeyi iptal etmiş (mali fiş kesilmedi); ödeme eski haline (kart) döndü.",
                        false, null);
                }

                return await RevertNotWrittenOutcomeAsync(
                    snapshot, scope, outcome, cancelledRevert, method, snapshot.AmountMinor, true,
                    "Yazarkasa belgeyi iptal etmiş (mali fiş kesilmedi) ANCAK ödeme eski haline DÖNDÜRÜLEMEDİ; satış geri alınmadı.");
            }

            // When resume threw, a failed outcome is built here so the revert and audit paths
            // still have a FiscalOutcome to record.
            effective = outcome ?? new FiscalOutcome(
                "FiscalFailed", null,
                "Beklenmeyen bir hata oluştu; yazarkasadaki belgenin durumu kontrol edildi.",
                false, false, "ALTERNATIVE_COMPLETION_ERROR", null);

            // These certainties mean the device surely did not complete the document. Any other
            // value, or a null outcome, is treated as uncertain.
            var definiteFailure = outcome is not null
                && outcome.OutcomeCertainty is "DeviceNotReady" or "DefiniteRejection" or "DefinitelyNotSent";
            var deviceMessage = effective.UserMessage ?? "Yazarkasa belgeyi tamamlayamadı.";

            var (readable, stillOpen) = await ReadStillOpenAsync(device, candidate.DeviceDocumentId, saleId);
            // On a definite failure it reverts even when the device cannot be read. Example:
            // DefiniteRejection with an unreadable device gives revert = true.
            var revert = definiteFailure && (stillOpen || !readable);
            // On an uncertain result, a document that still looks open might be finishing right
            // now. The code waits AlternativeRecheckDelay and reads again, and reverts only if the
            // document is still open on that second read.
            if (!definiteFailure && stillOpen)
            {
                await Task.Delay(AlternativeRecheckDelay, none);
                (readable, stillOpen) = await ReadStillOpenAsync(device, candidate.DeviceDocumentId, saleId);
                revert = stillOpen;
                if (!revert)
                {
                    _log.LogWarning(
                        "Takılı belge: belirsiz sonuç sonrası ikinci okumada belge artık açık DEĞİL (ya da okunamadı) → telafi YOK. saleId={SaleId} doc={Doc} okunabilir={Readable}",
                        saleId, candidate.DeviceDocumentId, readable);
                }
            }

            if (revert)
            {
                // The last argument is true only when resume threw and the document was last read
                // as still open.
                var revertResult = await RevertAlternativePaymentAsync(
                    snapshot, scope, effective, "fiscal_not_completed", resumeError != null && stillOpen);
                if (revertResult.Reverted)
                {
                    _log.LogWarning(
                        "Takılı belge başka ödemeyle tamamlanamadı; ödeme ESKİ haline döndü. saleId={SaleId} doc={Doc} yöntem={Method} kod={Code} kullanıcı={UserId}",
                        saleId, candidate.DeviceDocumentId, method, effective.ErrorCode, scope.UserId);
                    return new AlternativeCompletionOutcome(
                        true, null, null, effective, true, false, method, snapshot.AmountMinor,
                        deviceMessage + " Ödeme eski haline (kart) döndü; belge yazarkasada açık. Sorunu giderip tekrar deneyin.",
                        false, null);
                }

                return await RevertNotWrittenOutcomeAsync(
                    snapshot, scope, effective, revertResult, method, snapshot.AmountMinor, readable, deviceMessage);
            }

            // Reached when nothing proved the document stayed open. The device may have closed it
            // with the new payment, so the payment is kept and the decision is audited.
            await AuditAlternativeKeptAsync(snapshot, scope, effective, readable, null);
            _log.LogWarning(
                "Takılı belge başka ödemeyle tamamlanamadı ve belgenin akıbeti KESİN DEĞİL; ödeme yeni yöntemde bırakıldı. saleId={SaleId} doc={Doc} yöntem={Method} kod={Code} kesinlik={Certainty} kullanıcı={UserId}",
                saleId, candidate.DeviceDocumentId, method, effective.ErrorCode, effective.OutcomeCertainty, scope.UserId);
            return KeptUncertainOutcome(effective, method, snapshot.AmountMinor, deviceMessage);
        }
        catch (Exception ex)
        {
            // Any failure while deciding, including a failing revert or audit call, leaves the
            // payment in the new method. It is audited as unreadable, so the sale needs a manual
            // check.
            _log.LogCritical(ex,
                "Takılı belge: telafi kararı verilemedi; ödeme yeni yöntemde bırakıldı — satış elle kontrol edilmeli. saleId={SaleId} yöntem={Method}",
                saleId, method);
            effective = outcome ?? new FiscalOutcome(
                "FiscalFailed", null, null, false, false, "ALTERNATIVE_COMPLETION_ERROR", null);
            await AuditAlternativeKeptAsync(snapshot, scope, effective, false, null);
            return KeptUncertainOutcome(
                effective, method, snapshot.AmountMinor, effective.UserMessage ?? "Yazarkasa belgeyi tamamlayamadı.");
        }
    }

    /// <summary>
    /// Returns (readable, stillOpen). The document counts as still open only when the read
    /// succeeds, the active document id matches case-insensitively, and the device does not flag it
    /// as processing. A successful read with no active document gives (true, false). A thrown read
    /// gives (false, false).
    /// </summary>
    private async Task<(bool Readable, bool StillOpen)> ReadStillOpenAsync(
        IFiscalDevice device, string deviceDocumentId, string saleId)
    {
        try
        {
            var result = await device.GetActiveDocumentAsync(CancellationToken.None);
            var stillOpen = result.IsSuccess
                && result.Value is { } active
                && string.Equals(active.DocumentId, deviceDocumentId, StringComparison.OrdinalIgnoreCase)
                && !active.DeviceProcessing;
            return (result.IsSuccess, stillOpen);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Takılı belge: tamamlama sonrası cihaz durumu okunamadı. saleId={SaleId}", saleId);
            return (false, false);
        }
    }

    /// <summary>
    /// Used when a revert was needed but did not happen. It always audits the kept state with the
    /// revert result. A shift closed during the device round trip gets its own code, and any other
    /// reason gets REVERT_FAILED.
    /// </summary>
    private async Task<AlternativeCompletionOutcome> RevertNotWrittenOutcomeAsync(
        AlternativePaymentSnapshot snapshot,
        AuthenticatedScope scope,
        FiscalOutcome outcome,
        AltRevertResult revert,
        string method,
        long amount,
        bool deviceReadable,
        string deviceMessage)
    {
        await AuditAlternativeKeptAsync(snapshot, scope, outcome, deviceReadable, revert);
        // With the shift closed the revert was not attempted, so the message says "not reverted"
        // rather than "could not revert".
        if (revert.ShiftClosed)
        {
            _log.LogWarning(
                "Takılı belge: telafi gerekiyordu ama satışın vardiyası cihaz turu sırasında KAPANDI → telafi YAPILMADI, ödeme yeni yöntemde. saleId={SaleId} yöntem={Method} kullanıcı={UserId}",
                snapshot.SaleId, method, scope.UserId);
            return new AlternativeCompletionOutcome(
                true, null, null, outcome, false, true, method, amount,
                deviceMessage + " Satışın vardiyası bu sırada kapandığı için ödeme eski haline DÖNDÜRÜLMEDİ (yeni yöntemde kaldı). Yöneticinize bildirin; satışın ödemesini ve yazarkasadaki belgeyi kontrol edin.",
                false, AlternativeShiftClosedDuringDeviceCode);
        }

        return new AlternativeCompletionOutcome(
            true, null, null, outcome, false, true, method, amount,
            deviceMessage + " Ödeme eski haline DÖNDÜRÜLEMEDİ (yeni yöntemde kaldı). Yöneticinize bildirin; satışın ödemesini kontrol edin.",
            false, AlternativeRevertFailedCode);
    }

    /// <summary>
    /// Marks the result as kept with no error code. The operator is asked to check the device
    /// screen and resume.
    /// </summary>
    private static AlternativeCompletionOutcome KeptUncertainOutcome(
        FiscalOutcome outcome, string method, long amount, string deviceMessage)
        => new AlternativeCompletionOutcome(
            true, null, null, outcome, false, true, method, amount,
            deviceMessage + " Yazarkasa belgeyi bu ödemeyle kapatmış olabilir; ödeme yeni yöntemde bırakıldı. Yazarkasa ekranını kontrol edip \"Devam Ettir\"e basın.",
            false, null);

    /// <summary>
    /// Nets the audit trail by method. An applied row reads "alternative" from new_value, and a
    /// reverted row reads it from old_value. Example: applied CASH, reverted CASH, applied CASH
    /// gives {CASH: 1} with RowCount 3. Rows without a readable method still count toward RowCount.
    /// </summary>
    private static async Task<(Dictionary<string, int> NetByAlternative, int RowCount)> ReadAlternativeAuditAsync(
        IDbConnection conn, IDbTransaction? tx, string saleId, CancellationToken ct)
    {
        // The values are cast to TEXT so that JSON columns reach ReadJsonString as strings.
        const string sql = """
            SELECT action AS Action, CAST(old_value AS TEXT) AS OldValue, CAST(new_value AS TEXT) AS NewValue
              FROM audit_logs
             WHERE entity_type='Sale' AND entity_id=@Id AND action IN (@Applied, @Reverted)
            """;
        // tx may be null. When given, the rows are read inside the caller's transaction.
        var rows = await conn.QueryAsync<AltAuditRow>(new CommandDefinition(
            sql,
            new { Id = saleId, Applied = AuditApplied, Reverted = AuditReverted },
            tx,
            cancellationToken: ct));

        var net = new Dictionary<string, int>(StringComparer.Ordinal);
        var rowCount = 0;
        foreach (var row in rows)
        {
            rowCount++;
            var applied = row.Action == AuditApplied;
            var alternative = ReadJsonString(applied ? row.NewValue : row.OldValue, "alternative");
            if (alternative != null)
            {
                net[alternative] = net.GetValueOrDefault(alternative) + (applied ? 1 : -1);
            }
        }
        return (net, rowCount);
    }

    /// <summary>
    /// Returns null for blank input, malformed JSON, a non-object root, or a property that is
    /// missing or is not a string. Only JsonException is caught.
    /// </summary>
    private static string? ReadJsonString(string? json, string property)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(property, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
