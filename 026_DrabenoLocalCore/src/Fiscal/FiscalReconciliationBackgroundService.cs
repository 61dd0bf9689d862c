/*
 * Periodically resolves sales whose fiscal outcome was left open by asking the fiscal device what
 * happened and applying that answer to the local sale. Each round, ExecuteAsync calls
 * ReconcileOnceAsync. That method first finalizes Draft sales already marked FiscalCompleted, then
 * selects pending sales for this terminal's branch and passes each sale's latest device
 * transaction to FiscalCoordinator.RecoverAsync. A confirmed cancellation either discards a Draft
 * intent or cancels a completed sale and reopens its linked check, while a completed result queues
 * the deferred receipt. The in-memory backoff persists across rounds and throttles sales that stay
 * uncertain, and the delay each round returns sets when the next round runs.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Options;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Otomatik mali mutabakat: mali sonucu belirsiz kalmış satışları periyodik olarak cihaz gerçeğine göre çözer
/// (SUCCESS → satış FiscalCompleted; CANCELLED → satış geri alınır ya da tamamlanmamış intent atılır).
/// </summary>
public sealed class FiscalReconciliationBackgroundService : BackgroundService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly FiscalCoordinator _fiscal;
    private readonly SalesService _sales;
    private readonly FiscalDeviceActivityGate _deviceActivity;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalReconciliationBackgroundService> _log;
    private readonly StartupState _startup;
    private readonly RestaurantCheckReopener _reopener;
    private readonly PrintQueueService _printQueue;
    // Belirsiz sonuçlu satışlar için aramalar arasındaki artan bekleme bellekte tutulur.
    private readonly FiscalUncertainBackoff _uncertain = new();

    /// <summary>
    /// The last three dependencies are optional; _reopener and _printQueue are checked for null
    /// before each use.
    /// </summary>
    public FiscalReconciliationBackgroundService(
        IDbConnectionFactory factory, SqlDialect dialect,
        FiscalCoordinator fiscal, SalesService sales,
        FiscalDeviceActivityGate deviceActivity,
        IConfiguration config, TimeProvider clock, ILogger<FiscalReconciliationBackgroundService> log,
        StartupState? startup = null,
        RestaurantCheckReopener? reopener = null,
        PrintQueueService? printQueue = null)
    {
        _printQueue = printQueue!;
        _startup = startup!;
        _reopener = reopener!;
        _factory = factory;
        _dialect = dialect;
        _fiscal = fiscal;
        _sales = sales;
        _deviceActivity = deviceActivity;
        _config = config;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Exposes the backoff's attempt counter for one sale without touching its state.
    /// </summary>
    internal int? UncertainAttemptsOf(string saleId) => _uncertain.AttemptsOf(saleId);

    /// <summary>
    /// Three early exits end the service for the lifetime of the process rather than retrying
    /// later: startup readiness not reached, reconciliation disabled, or terminal identity not
    /// configured.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!await StartupReadiness.WaitAsync(_startup, null, _log, "mali mutabakat", ct)) return;
        // A missing key counts as enabled; only an explicit false turns reconciliation off.
        if (!_config.GetValue<bool>("Fiscal:ReconciliationEnabled", true))
        {
            _log.LogInformation("Otomatik mali mutabakat devre dışı (Fiscal:ReconciliationEnabled=false).");
            return;
        }

        var tenantId = _config["Terminal:TenantId"];
        var terminalId = _config["Terminal:Id"];
        // A tenant id of "UNKNOWN" is treated the same as an absent one.
        if (string.IsNullOrWhiteSpace(tenantId) || tenantId == "UNKNOWN" || string.IsNullOrWhiteSpace(terminalId))
        {
            _log.LogInformation("Otomatik mali mutabakat atlandı: Terminal:TenantId/Id yapılandırılmamış.");
            return;
        }

        // Each setting is clamped to a range. The interval defaults to 90 seconds within 15–3600,
        // so a configured 5 becomes 15 and 7200 becomes 3600. The busy retry defaults to 15
        // seconds within 3–120, and the sales per round default to 10 within 1–100.
        var interval = TimeSpan.FromSeconds(Math.Clamp(
            _config.GetValue<int>("Fiscal:ReconciliationIntervalSeconds", 90), 15, 3600));
        var busyRetry = TimeSpan.FromSeconds(Math.Clamp(
            _config.GetValue<int>("Fiscal:ReconciliationBusyRetrySeconds", 15), 3, 120));
        var maxPerRound = Math.Clamp(_config.GetValue<int>("Fiscal:ReconciliationMaxPerRound", 10), 1, 100);

        while (!ct.IsCancellationRequested)
        {
            // If the round throws, nextDelay keeps the normal interval, so a failing round cannot
            // loop without waiting.
            var nextDelay = interval;
            try { nextDelay = await ReconcileOnceAsync(tenantId, terminalId, maxPerRound, interval, busyRetry, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Otomatik mali mutabakat turunda beklenmeyen hata.");
            }
            // Cancellation during the wait ends the loop quietly instead of surfacing as an error.
            try { await Task.Delay(nextDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Returns the wait before the next round: busyRetry when the device profile is busy before any
    /// sale is queried, otherwise the normal interval. Each round opens and disposes its own
    /// connection.
    /// </summary>
    internal async Task<TimeSpan> ReconcileOnceAsync(string tenantId, string terminalId, int maxPerRound,
        TimeSpan interval, TimeSpan busyRetry, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var branchId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@T",
            new { Id = terminalId, T = tenantId }, cancellationToken: ct));
        // A terminal that is not registered for this tenant has no branch, so nothing is
        // reconciled until the next full interval.
        if (string.IsNullOrWhiteSpace(branchId)) return interval;

        // The repair step runs before the profile and busy checks, so Draft sales with a completed
        // fiscal status are finalized even when there is no usable device or the device is busy.
        await RepairFinalizedButUnfinishedSalesAsync(conn, tenantId, branchId, terminalId, maxPerRound, ct);

        // Only the tenant's default profile that is enabled and not deleted is considered, limited
        // to a single row.
        var profile = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(_dialect)
                + " WHERE tenant_id=@TenantId AND is_default=1 AND enabled=1 AND deleted_at IS NULL LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));
        // Without a real device profile there is nothing to query; sales stay as they are.
        if (profile is null || profile.Provider == "mock-fiscal") return interval;
        // When another operation holds the device, this round yields and returns the shorter
        // busyRetry so the check comes back sooner than a full interval.
        if (_deviceActivity.IsBusy(profile.Id)) return busyRetry;

        // A profile that supports transaction lookup also gets attempts that were dispatched but
        // never received a document id; otherwise every candidate attempt must have a document id.
        var byTransaction = await _fiscal.ProfileSupportsTransactionLookupAsync(profile.Id, ct);
        // Both cutoffs are measured back from now. With the default of 180 seconds, AbandonBefore
        // is three minutes ago, and an attempt whose last activity is older than that comes back
        // with Abandoned = 1.
        var rows = await conn.QueryAsync<PendingRow>(new CommandDefinition(
            byTransaction ? PendingByTransactionSql : PendingByDocumentSql,
            new
            {
                T = tenantId,
                B = branchId,
                Tm = terminalId,
                Max = maxPerRound,
                OutOfWindow = "HUGIN_RECOVER_OUT_OF_WINDOW",
                StaleBefore = _clock.GetUtcNow() - FiscalCoordinator.StuckProcessingAge,
                AbandonBefore = _clock.GetUtcNow() - AbandonedOpenDocumentAge()
            }, cancellationToken: ct));
        // Rows with no device transaction id are dropped, because RecoverAsync and the abandon
        // cancel are both called with that id.
        var pending = rows.Where(r => !string.IsNullOrWhiteSpace(r.DeviceTxId)).ToList();
        if (pending.Count == 0)
        {
            // Backoff entries are pruned only in rounds where nothing is pending.
            _uncertain.Prune(_clock.GetUtcNow());
            return interval;
        }

        // Reversals and reopened checks are attributed to the tenant's active super-admin with the
        // lowest id. If there is none, the round stops before any sale is touched.
        var actorUserId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            SuperAdminActorSql, new { T = tenantId }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(actorUserId)) return interval;

        var resolved = 0;
        foreach (var row in pending)
        {
            // The busy check repeats before every sale, so reconciliation stops mid-round when the
            // device is needed elsewhere. The remaining sales wait for the next round, which then
            // uses the normal interval rather than busyRetry.
            if (ct.IsCancellationRequested || _deviceActivity.IsBusy(profile.Id)) break;

            var attemptAt = _clock.GetUtcNow();
            // A sale still inside its backoff window is skipped this round, but the sales after it
            // are still tried.
            if (!_uncertain.IsDue(row.SaleId, row.DeviceTxId, attemptAt))
            {
                _log.LogDebug("Otomatik mutabakat: belirsiz satış bekleme süresinde, bu tur sorulmadı. saleId={SaleId} deneme={Attempts}",
                    row.SaleId, _uncertain.AttemptsOf(row.SaleId));
                continue;
            }

            // Read before the call so RecoverAsync knows whether a warning was already recorded
            // for this sale and transaction pair.
            var alreadyWarned = _uncertain.HasWarned(row.SaleId, row.DeviceTxId);
            try
            {
                var outcome = await _fiscal.RecoverAsync(row.SaleId, row.DeviceTxId!, ct, alreadyWarned);
                // An abandoned open document is cancelled only when recovery neither confirmed a
                // cancellation nor completed the sale, the row's latest attempt is older than the
                // abandon cutoff, and the device is free. A null result from the cancel keeps the
                // recovery outcome.
                if (!outcome.DeviceConfirmedCancelled && outcome.FiscalStatus != "FiscalCompleted"
                    && row.Abandoned == 1 && !_deviceActivity.IsBusy(profile.Id))
                {
                    var cancelled = await _fiscal.CancelAbandonedOpenDocumentAsync(row.SaleId, row.DeviceTxId!, ct);
                    outcome = cancelled ?? outcome;
                }

                // A busy outcome leaves the backoff unchanged, so it neither counts as an attempt
                // nor resets the counter.
                if (outcome.ErrorCode != "FISCAL_DEVICE_BUSY")
                {
                    // An uncertain error code extends the sale's backoff unless the device
                    // confirmed a cancellation; any other outcome clears the sale's entry.
                    if (FiscalUncertainBackoff.IsUncertain(outcome.ErrorCode) && !outcome.DeviceConfirmedCancelled)
                        _uncertain.RecordUncertain(row.SaleId, row.DeviceTxId, attemptAt, true);
                    else
                        _uncertain.Clear(row.SaleId);
                }

                if (outcome.DeviceConfirmedCancelled)
                {
                    // A card charged outside the device blocks automatic reversal. The sale is not
                    // counted as resolved and is left for an operator.
                    if (await _sales.HasExternallyCollectedCardAsync(row.SaleId, ct))
                    {
                        _log.LogWarning("Otomatik mutabakat: cihaz belgeyi CANCELLED bildirdi ama satışta ÖKC dışında çekilmiş kart var → satış geri alınmadı, 'Mali Fiş Bekliyor'da. saleId={SaleId}",
                            row.SaleId);
                        continue;
                    }

                    // A Draft sale was never finalized, so it is discarded as an intent instead of
                    // being cancelled.
                    if (row.SaleStatus == "Draft")
                    {
                        await _sales.AbandonUnfiscalizedSaleAsync(row.SaleId, ct);
                        await ReopenLinkedCheckAsync(tenantId, terminalId, actorUserId, row.SaleId, ct);
                        resolved++;
                        _log.LogInformation("Otomatik mutabakat: cihaz belgeyi CANCELLED bildirdi → tamamlanmamış satış (intent) atıldı. saleId={SaleId}",
                            row.SaleId);
                        continue;
                    }

                    // A completed sale whose document the device cancelled is reversed with reason
                    // PaymentFailed, and its linked check is then reopened.
                    await _sales.CancelSaleAsync(row.SaleId, tenantId, branchId, terminalId, actorUserId, ct, false, "PaymentFailed");
                    await ReopenLinkedCheckAsync(tenantId, terminalId, actorUserId, row.SaleId, ct);
                    resolved++;
                    _log.LogInformation("Otomatik mutabakat: cihaz belgeyi CANCELLED bildirdi → satış otomatik geri alındı. saleId={SaleId}",
                        row.SaleId);
                    continue;
                }

                // Only the outcome is checked here. A sale that is still Draft with fiscal_status
                // FiscalCompleted is picked up by the repair query in the next round.
                if (outcome.FiscalStatus == "FiscalCompleted")
                {
                    resolved++;
                    _log.LogInformation("Otomatik mutabakat: cihaz belgeyi SUCCESS bildirdi → satış FiscalCompleted. saleId={SaleId}",
                        row.SaleId);
                    if (_printQueue is not null)
                    {
                        // A failed receipt enqueue is only logged; the sale still counts as
                        // resolved.
                        try
                        {
                            await ReceiptAutoPrintPolicy.EnqueueDeferredSaleReceiptAsync(_factory, _dialect, _printQueue,
                                new AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, actorUserId ?? string.Empty),
                                row.SaleId, ct);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _log.LogWarning(ex, "Otomatik mutabakat: ertelenen satış fişi kuyruğa alınamadı. saleId={SaleId}", row.SaleId);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure on one sale does not stop the round. The sale comes back next round if
                // it still matches the pending query.
                _log.LogWarning(ex, "Otomatik mutabakat: satış çözülemedi (sonraki tura bırakıldı). saleId={SaleId}", row.SaleId);
            }
        }

        if (resolved > 0)
            _log.LogInformation("Otomatik mali mutabakat turu: {Resolved}/{Total} satış çözüldü.", resolved, pending.Count);

        // TryTakeSummary decides whether a summary is due at this moment; a null result means
        // nothing is logged.
        var summary = _uncertain.TryTakeSummary(_clock.GetUtcNow());
        if (summary is not null)
        {
            _log.LogWarning("LC_FISCAL_UNCERTAIN_SUMMARY: satış={Sales} deneme={Attempts} süre={Duration} cihaz={Device} satışlar={SaleIds}",
                summary.Sales, summary.Attempts, $"{(int)summary.LongestDuration.TotalMinutes}dk",
                profile.Provider, string.Join(",", summary.SaleIds));
        }
        return interval;
    }

    /// <summary>
    /// Finalizes Draft sales already marked FiscalCompleted, oldest first, at most maxPerRound per
    /// round. Each success is logged as a warning because it means the intent stopped partway
    /// through.
    /// </summary>
    internal async Task RepairFinalizedButUnfinishedSalesAsync(IDbConnection conn, string tenantId, string branchId,
        string terminalId, int maxPerRound, CancellationToken ct)
    {
        var saleIds = (await conn.QueryAsync<string>(new CommandDefinition(
            FinalizedButUnfinishedSql,
            new { T = tenantId, B = branchId, Tm = terminalId, Max = maxPerRound }, cancellationToken: ct))).AsList();
        if (saleIds.Count == 0) return;

        foreach (var saleId in saleIds)
        {
            // Cancellation returns normally, without throwing; unprocessed sales remain Draft for
            // the next round.
            if (ct.IsCancellationRequested) return;
            try
            {
                var outcome = await _sales.FinalizeSaleAfterFiscalSuccessAsync(saleId, ct);
                _log.LogWarning("Yerel onarım: mali fişi kesilmiş satış finalize edildi (intent yarıda kalmıştı). saleId={SaleId} sonuç={Outcome}",
                    saleId, outcome);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "Yerel onarım: finalize başarısız (sonraki tura bırakıldı). saleId={SaleId}", saleId);
            }
        }
    }

    /// <summary>
    /// Defaults to 180 seconds within a range of 120 to 14400, so a configured 60 becomes 120.
    /// </summary>
    private TimeSpan AbandonedOpenDocumentAge() =>
        TimeSpan.FromSeconds(Math.Clamp(_config.GetValue<int>("Fiscal:AbandonedOpenDocumentSeconds", 180), 120, 14400));

    /// <summary>
    /// Without a reopener this does nothing and returns a completed task.
    /// </summary>
    private Task ReopenLinkedCheckAsync(string tenantId, string terminalId, string actorUserId, string saleId, CancellationToken ct)
    {
        if (_reopener is not null)
            return _reopener.ReopenAfterSaleReversalAsync(tenantId, terminalId, actorUserId, saleId, "FISCAL_RECONCILIATION", ct);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dapper fills these by the SQL column aliases. Abandoned is a long because the CASE inside
    /// COALESCE yields an integer 0 or 1.
    /// </summary>
    private sealed class PendingRow
    {
        public string SaleId { get; set; } = "";
        public string SaleStatus { get; set; } = "";
        public string? DeviceTxId { get; set; }
        public long Abandoned { get; set; }
    }

    /// <summary>
    /// Draft sales whose fiscal status is already FiscalCompleted, for this terminal only, oldest
    /// first.
    /// </summary>
    private const string FinalizedButUnfinishedSql = """
SELECT id FROM sales
 WHERE tenant_id=@T AND branch_id=@B AND terminal_id=@Tm
   AND status='Draft' AND fiscal_status='FiscalCompleted'
 ORDER BY created_at ASC
 LIMIT @Max
""";

    /// <summary>
    /// Ordering by id makes the chosen actor the same from round to round.
    /// </summary>
    private const string SuperAdminActorSql = """
SELECT u.id FROM users u
  JOIN user_roles ur ON ur.user_id=u.id
  JOIN roles r ON r.id=ur.role_id AND r.tenant_id=@T AND r.code='SUPER_ADMIN' AND r.deleted_at IS NULL
 WHERE u.tenant_id=@T AND u.is_active AND u.deleted_at IS NULL
 ORDER BY u.id LIMIT 1
""";

    /// <summary>
    /// The DeviceTxId subquery and the candidate EXISTS both require dispatched_at for doc-less
    /// attempts. Abandoned still requires a document id, so doc-less attempts never count as
    /// abandoned.
    /// </summary>
    private const string PendingByTransactionSql = """
SELECT s.id AS SaleId, s.status AS SaleStatus,
       (SELECT ft.device_transaction_id FROM fiscal_transactions ft
         WHERE ft.sale_id=s.id
           AND ((ft.device_document_id IS NOT NULL
                 AND ft.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing'))
                OR (ft.status IN ('FiscalRecoveryRequired','FiscalProcessing')
                    AND ft.dispatched_at IS NOT NULL))
         ORDER BY ft.started_at DESC LIMIT 1) AS DeviceTxId,
       COALESCE((SELECT CASE WHEN fa.device_document_id IS NOT NULL
                             AND COALESCE(fa.finished_at, fa.started_at) < @AbandonBefore THEN 1 ELSE 0 END
          FROM fiscal_transactions fa
         WHERE fa.sale_id=s.id
           AND ((fa.device_document_id IS NOT NULL
                 AND fa.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing'))
                OR (fa.status IN ('FiscalRecoveryRequired','FiscalProcessing')
                    AND fa.dispatched_at IS NOT NULL))
         ORDER BY fa.started_at DESC LIMIT 1), 0) AS Abandoned
  FROM sales s
 WHERE s.tenant_id=@T AND s.branch_id=@B AND s.terminal_id=@Tm
   AND s.status IN ('Completed','Draft')
   AND (s.fiscal_status IN ('FiscalFailed','FiscalRecoveryRequired')
        OR (s.fiscal_status='FiscalProcessing' AND EXISTS (
                SELECT 1 FROM fiscal_transactions fp
                 WHERE fp.sale_id=s.id AND fp.status='FiscalProcessing' AND fp.started_at < @StaleBefore)))
   AND EXISTS (
        SELECT 1 FROM fiscal_transactions fx
         WHERE fx.sale_id=s.id
           AND ((fx.device_document_id IS NOT NULL
                 AND fx.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing'))
                OR (fx.status IN ('FiscalRecoveryRequired','FiscalProcessing')
                    AND fx.dispatched_at IS NOT NULL)))
   -- H4: yetkili kararı bekleyen pencere dışı satış taranmaz (asıl sorgudaki gerekçe; Hugin'e özgü, burada zararsız).
   AND NOT EXISTS (
        SELECT 1 FROM fiscal_transactions fo
         WHERE fo.sale_id=s.id AND fo.device_document_id IS NOT NULL
           AND fo.status='FiscalRecoveryRequired' AND fo.device_response_code=@OutOfWindow)
 ORDER BY s.created_at ASC
 LIMIT @Max
""";

    /// <summary>
    /// Every candidate attempt needs a device document id, so unlike the transaction query,
    /// Abandoned here depends on age alone.
    /// </summary>
    private const string PendingByDocumentSql = """
SELECT s.id AS SaleId, s.status AS SaleStatus,
       (SELECT ft.device_transaction_id FROM fiscal_transactions ft
         WHERE ft.sale_id=s.id AND ft.device_document_id IS NOT NULL
           AND ft.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing')
         ORDER BY ft.started_at DESC LIMIT 1) AS DeviceTxId,
       -- Aynı denemenin son cihaz etkinliği terk-eşiğinden eski mi (1/0)? Terk edilmiş açık
       -- belgeyi iptal etme kararının zaman koşulu (bkz. CancelAbandonedOpenDocumentAsync).
       COALESCE((SELECT CASE WHEN COALESCE(fa.finished_at, fa.started_at) < @AbandonBefore THEN 1 ELSE 0 END
          FROM fiscal_transactions fa
         WHERE fa.sale_id=s.id AND fa.device_document_id IS NOT NULL
           AND fa.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing')
         ORDER BY fa.started_at DESC LIMIT 1), 0) AS Abandoned
  FROM sales s
 WHERE s.tenant_id=@T AND s.branch_id=@B AND s.terminal_id=@Tm
   -- 'Draft' = intent aşamasında kalmış satış (mali fiş kesilmeden kalıcı sonuç yazılmaz).
   -- O da cihaz gerçeğine göre çözülmelidir: cihazda belge SUCCESS ise satış finalize
   -- edilecek duruma gelir (yerel onarım dalı tamamlar), CANCELLED ise intent ATILIR.
   AND s.status IN ('Completed','Draft')
   AND (s.fiscal_status IN ('FiscalFailed','FiscalRecoveryRequired')
        -- Takılı 'FiscalProcessing' (süreç tur ortasında öldü): cihaz turu artık canlı değil →
        -- cihaz gerçeğine göre çöz. Genç olanlara dokunma (tur sürüyor olabilir).
        OR (s.fiscal_status='FiscalProcessing' AND EXISTS (
                SELECT 1 FROM fiscal_transactions fp
                 WHERE fp.sale_id=s.id AND fp.status='FiscalProcessing' AND fp.started_at < @StaleBefore)))
   -- H4: belgesi Hugin son-belge penceresinden düşmüş, YETKİLİ KARARI bekleyen satış taranmaz (LIMIT'ten ÖNCE).
   -- Cihaz o belgeyi bir daha BİLDİREMEZ (liste yalnız yeni belgelerle ilerler; Z de sıfırlamaz) → sormak sonuç
   -- üretmez, yalnız kuyruğu tıkar (≥ Max böyle satış yeni belirsizleri ve terk edilmiş açık belge iptalini
   -- durdururdu). Kayıp yok: belge listeye geri dönemez; satış "Mali Fiş Bekliyor"da yetkili kararını bekler
   -- (POST /sales/{id}/fiscal/operator-decision). Cihazda açık belge kalmışsa ödeme öncesi kapı / Optimize çözer.
   AND NOT EXISTS (
        SELECT 1 FROM fiscal_transactions fo
         WHERE fo.sale_id=s.id AND fo.device_document_id IS NOT NULL
           AND fo.status='FiscalRecoveryRequired' AND fo.device_response_code=@OutOfWindow)
   -- Aday filtresi LIMIT'ten ÖNCE (PendingByTransactionSql ile aynı): açık-belge denemesi OLMAYAN satış (belge bağı
   -- çözülmüş / hiç yok) zaten aşağıda (DeviceTxId boş) atlanıyordu; artık ilk sıraları doldurup gerçek adayları
   -- turdan turda dışarıda bırakamaz. Seçilen satırlar ve davranış aynı.
   AND EXISTS (
        SELECT 1 FROM fiscal_transactions fx
         WHERE fx.sale_id=s.id AND fx.device_document_id IS NOT NULL
           AND fx.status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing'))
 ORDER BY s.created_at ASC
 LIMIT @Max
""";
}
