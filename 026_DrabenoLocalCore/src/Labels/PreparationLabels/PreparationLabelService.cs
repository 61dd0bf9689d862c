/*
 * Turns completed sales, check send batches and reprint requests into preparation label jobs, and
 * prints those jobs later. Each job is a row in preparation_label_jobs that holds a serialized
 * label payload. The enqueue paths resolve a label printer for each line, group the lines by
 * printer and insert one job per group. The sale and reprint paths also write the job id to the
 * in-process queue signal. A consumer lists job ids through GetPendingJobIdsAsync and runs
 * ProcessJobAsync for each one. ProcessJobAsync moves a job to PROCESSING, prints only the labels
 * past printed_count, then ends it as COMPLETED, FAILED or CANCELLED, or puts it back to PENDING
 * and signals it again after a backoff.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Labels;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Printing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Labels.PreparationLabels;

/// <summary>
/// Hazırlama (mutfak/bar/pastahane) etiketlerini üretir. Satış-iptal etiketinden
/// (<see cref="LabelPrintJobService"/>) ayrı bir altyapıdır: ayrı tablo ve ayrı in-process
/// kuyruk sinyali kullanır.
/// Yazıcı hedefi ve etiket düzeni ise <see cref="LabelPrintJobService"/> ile PAYLAŞILIR
/// (<c>SaleLabelLayout</c>).
/// </summary>
public sealed class PreparationLabelService
{
    /// <summary>Bir hazırlama etiketi işinin en çok deneme sayısı.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; the same options serialize
    /// payload_json at enqueue and deserialize it in ProcessJobAsync, so the payload round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Used by ProcessJobAsync to load the ad-hoc label printer target and to send the built label
    /// documents as one batch.
    /// </summary>
    private readonly LabelPrintJobService _labelJobs;
    /// <summary>
    /// Job ids written here let the consumer start printing without waiting for the next pending-id
    /// listing.
    /// </summary>
    private readonly PreparationLabelQueueSignal _signal;
    private readonly ILogger<PreparationLabelService> _logger;

    /// <summary>
    /// Besides storing dependencies, the constructor passes the logger and the configured
    /// Terminal:Id to PreparationLabelRuntime, which the static batch path and
    /// GetPendingJobIdsAsync read; a missing key passes null.
    /// </summary>
    public PreparationLabelService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        LabelPrintJobService labelJobs,
        PreparationLabelQueueSignal signal,
        IConfiguration configuration,
        ILogger<PreparationLabelService> logger)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _labelJobs = labelJobs;
        _signal = signal;
        _logger = logger;
        // Bu terminalin kimliği; bekleyen işler terminal bazında süzülür.
        PreparationLabelRuntime.Initialize(logger, configuration["Terminal:Id"]);
    }

    /// <summary>
    /// Tamamlanmış bir satış için, ürün/kategori yönlendirmesine göre yazıcı başına bir
    /// hazırlama etiketi işi kuyruğa alır. Satış transaction'ının DIŞINDAN çağrılır: herhangi
    /// bir hata SATIŞI etkilemez; yalnız loglanır ve 0 döner.
    /// </summary>
    public async Task<int> EnqueueForSaleAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // Everything is inside this try, so any failure except cancellation ends as a logged 0,
        // while OperationCanceledException still reaches the caller.
        try
        {
            // No transaction is used, so jobs inserted for earlier printer groups stay in the
            // table even if a later group throws and the method returns 0.
            using var conn = _factory.Create();
            conn.Open();

            // Hazırlama etiketleri bu şubede aktif değilse veya HAZIRLAMA_ETIKETI belgesi
            // kapalıysa atla.
            var probe = await PreparationLabelStore.IsPreparationEnabledAsync(conn, null, _dialect, scope.BranchId, ct);
            if (!probe) return 0;
            var templateEnabled =
                await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId,
                    "HAZIRLAMA_ETIKETI", ct);
            if (!templateEnabled) return 0;

            // Satırların etiket yazıcısını ürün ve kategori ayarından çöz; yazıcısı
            // çözülemeyen satırlar için etiket basılmaz.
            var routes = (await conn.QueryAsync<LineRoute>(new CommandDefinition(
                "SELECT sl.id AS \"SaleLineId\", p.preparation_printer_mode AS \"Mode\",\r\n" +
                "       p.preparation_label_printer_profile_id AS \"ProductLabelPrinterId\",\r\n" +
                "       c.preparation_label_printer_profile_id AS \"CategoryLabelPrinterId\"\r\n" +
                "  FROM sale_lines sl\r\n" +
                "  LEFT JOIN products p ON p.id = sl.product_id\r\n" +
                "  LEFT JOIN categories c ON c.id = p.category_id\r\n" +
                " WHERE sl.sale_id=@SaleId\r\n" +
                " ORDER BY sl.line_no", new { SaleId = saleId }, cancellationToken: ct))).ToList();

            // Example: lines A and B resolve to printer P1, line C to P2, line D to nothing; this
            // gives two groups, P1 with [A, B] and P2 with [C], and D is dropped. Ordinal
            // comparison treats ids that differ only in case as different printers.
            var groups = routes
                .Select(static r => (r.SaleLineId,
                    PrinterId: PreparationLabelStore.ResolveLabelPrinterId(r.Mode, r.ProductLabelPrinterId, r.CategoryLabelPrinterId)))
                .Where(static x => x.PrinterId is not null)
                .GroupBy(static x => x.PrinterId!, StringComparer.Ordinal)
                .ToList();
            // Checked before loading the sale, so unrouted sales cost no further queries.
            if (groups.Count == 0) return 0;

            // Yalnız tamamlanmış ve mali durumu uygun satışlar etiketlenir.
            var sale = await SaleLabelService.LoadSaleAsync(conn, _dialect, scope, saleId, ct);
            // A null FiscalStatus also matches the "is not" pattern, so such sales are skipped
            // like any other status outside the two allowed ones.
            if (sale is null || sale.Status != "Completed" ||
                (sale.FiscalStatus is not ("FiscalCompleted" or "NotRequired"))) return 0;

            var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
            // Adisyondan gelen satışlarda etiket yalnız AFTER_PAYMENT zamanlamasında ve adisyon
            // için henüz (tekrar basım dışı) etiket işi yoksa basılır.
            if (sale.CheckId is not null)
            {
                // Check-based sales with ON_SEND timing get their labels from
                // EnqueueForCheckBatchAsync when the check is sent, not here.
                if (settings.PrepLabelTiming != "AFTER_PAYMENT") return 0;
                // Any original job for the check, whether from a send batch or an earlier sale,
                // blocks this path; reprint jobs are excluded from the count.
                var printedSentCheck = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM preparation_label_jobs WHERE tenant_id=@TenantId AND check_id=@CheckId AND is_reprint=0",
                    new { TenantId = scope.TenantId, CheckId = sale.CheckId }, cancellationToken: ct));
                if (printedSentCheck > 0) return 0;
            }

            var queued = 0;
            foreach (var group in groups)
            {
                // BAYAT AYAR KORUMASI: satırdaki yazıcı kimliği artık olmayan/pasif bir
                // yazıcıyı gösterebilir; bu durumda etiket basılmaz.
                if (!await PreparationLabelStore.PrinterAvailableAsync(
                        conn, null, scope.TenantId, scope.BranchId, group.Key, ct))
                {
                    _logger.LogWarning(
                        "PREP_LABEL_NO_PRINTER: hazırlama etiketi yazıcısı yok/pasif/silinmiş; etiket basılmadı. saleId={SaleId} printerId={PrinterId}",
                        saleId, group.Key);
                    continue;
                }

                // The line-id set restricts the payload to the lines routed to this group's
                // printer.
                var lineIds = group.Select(static x => x.SaleLineId).ToHashSet(StringComparer.Ordinal);
                var payload = await SaleLabelService.BuildPayloadAsync(conn, scope, sale, settings, ct, lineIds);
                if (payload.Labels.Count == 0) continue;
                // Table name and queue number are folded into the customer text so kitchen staff
                // can match the label to an order.
                payload = WithRoutingInfo(payload, sale.TableName, sale.QueueNo, payload.CustomerName);

                var now = _clock.GetUtcNow();
                // The job id is a ULID built from the same timestamp used for created_at.
                var jobId = Ulid.NewUlid(now);
                // Every group of one sale passes the same key, "SALE:" plus the sale id; only a
                // true result from InsertAsync is counted and signalled.
                var ok = await PreparationLabelStore.InsertAsync(
                    conn, null, new PreparationLabelJobInsert(
                        jobId, scope.TenantId, scope.BranchId, PreparationLabelRuntime.OwnerFor(scope), saleId, sale.CheckId,
                        "SALE:" + saleId,
                        group.Key, JsonSerializer.Serialize(payload, JsonOptions), payload.Labels.Count,
                        IsReprint: false, now), ct);
                if (ok)
                {
                    queued++;
                    // The TryWrite result is ignored; the inserted row stays in the table whether
                    // or not the signal was accepted.
                    _signal.Writer.TryWrite(jobId);
                }
            }

            return queued;
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            // Dış koruma: etiket hatası satış sonucunu ETKİLEMEZ.
            _logger.LogError(exc, "Hazırlama etiketi kuyruğa alınamadı; satış sonucu ETKİLENMEDİ. saleId={SaleId}", saleId);
            return 0;
        }
    }

    /// <summary>
    /// Yönlendirilmiş hazırlama etiketlerini transaction içinde kuyruğa alır. Bu yol yalnızca
    /// POS PrepLabelTiming=ON_SEND iken ve HAZIRLAMA_ETIKETI belgesi etkinse çalışır.
    /// SAVEPOINT, etiket hatasını gönderim transaction'ından ayırır.
    /// </summary>
    internal static async Task<int> EnqueueForCheckBatchAsync(
        IDbConnection conn, IDbTransaction? tx, TimeProvider clock,
        AuthenticatedScope scope, string checkId, string? checkNo, string? tableName,
        string? customerName, string batchId, IReadOnlyList<CheckBatchLabelLine> lines, CancellationToken ct)
    {
        // Grouping happens before the savepoint, so a batch with no routed lines issues no SQL at
        // all.
        var groups = lines
            .Select(l => (Line: l, PrinterId: PreparationLabelStore.ResolveLabelPrinterId(
                l.Mode, l.ProductLabelPrinterId, l.CategoryLabelPrinterId)))
            .Where(x => x.PrinterId is not null)
            .GroupBy(x => x.PrinterId!, StringComparer.Ordinal)
            .ToList();
        if (groups.Count == 0) return 0;

        // The savepoint is set before the settings query, so a failure in any label step rolls
        // back only label work and keeps the caller's send transaction usable.
        await conn.ExecuteAsync(new CommandDefinition("SAVEPOINT prep_label_sp", transaction: tx, cancellationToken: ct));
        try
        {
            var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct, tx);
            if (settings.PrepLabelTiming != "ON_SEND" ||
                !await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId,
                    "HAZIRLAMA_ETIKETI", ct))
            {
                // Releasing on the early return keeps the savepoint from outliving this call.
                await conn.ExecuteAsync(new CommandDefinition(
                    "RELEASE SAVEPOINT prep_label_sp", transaction: tx, cancellationToken: ct));
                return 0;
            }

            // Firma başlığı tüm gruplar için bir kez okunur.
            var companyInfo = await SaleLabelCompanyInfoStore.LoadAsync(conn, scope.TenantId, scope.BranchId, ct, tx);
            var header = SaleLabelCompanyInfoStore.ResolveHeader(companyInfo);

            // One timestamp is shared by every job of the batch, both for its ULID and its
            // created_at.
            var now = clock.GetUtcNow();
            var queued = 0;
            foreach (var group in groups)
            {
                // BAYAT AYAR KORUMASI: bkz. EnqueueForSaleAsync.
                if (!await PreparationLabelStore.PrinterAvailableAsync(
                        conn, tx, scope.TenantId, scope.BranchId, group.Key, ct))
                {
                    PreparationLabelRuntime.Logger.LogWarning(
                        "PREP_LABEL_NO_PRINTER: hazırlama etiketi yazıcısı yok/pasif/silinmiş; etiket basılmadı. checkId={CheckId} printerId={PrinterId}",
                        checkId, group.Key);
                    continue;
                }

                // Compose receives this group's lines and the label mode from POS settings;
                // modifiers are passed only when the line has any.
                var composed = SaleLabelComposer.Compose(
                    group.Select(static x => new SaleLabelLine(
                        x.Line.ProductName, null, x.Line.Quantity, x.Line.LineTotal, 0, x.Line.Unit,
                        x.Line.UnitPrice, x.Line.Modifiers.Count > 0 ? x.Line.Modifiers : null)),
                    settings.SaleLabelMode);
                if (composed.Items.Count == 0) continue;

                // The check path has no queue number, so the info text holds only table and
                // customer.
                var info = JoinInfo(tableName, null, customerName);
                // The customer field is forced visible when a table name exists, the same
                // promotion WithRoutingInfo applies on the sale path.
                var options = new SaleLabelOptions(
                    settings.SaleLabelShowProductName, settings.SaleLabelShowPrice,
                    settings.SaleLabelShowCustomer || !string.IsNullOrWhiteSpace(tableName),
                    false, true, settings.SaleLabelOffsetXMm, settings.SaleLabelOffsetYMm);
                var payload = new SaleLabelPayload(
                    checkId, checkNo, info, options, composed.Items, composed.LabelCountExceeded,
                    now, header, checkNo);
                // Jobs here have no sale id and use the key "BATCH:" plus the batch id; no queue
                // signal is written on this path.
                var inserted = await PreparationLabelStore.InsertAsync(
                    conn, tx, new PreparationLabelJobInsert(
                        Ulid.NewUlid(now), scope.TenantId, scope.BranchId, PreparationLabelRuntime.OwnerFor(scope), null, checkId,
                        "BATCH:" + batchId, group.Key, JsonSerializer.Serialize(payload, JsonOptions),
                        composed.Items.Count, false, now), ct);
                if (inserted) queued++;
            }

            await conn.ExecuteAsync(new CommandDefinition(
                "RELEASE SAVEPOINT prep_label_sp", transaction: tx, cancellationToken: ct));
            return queued;
        }
        catch (Exception exc) when (exc is not OperationCanceledException &&
                                    !TransactionRetry.IsTransientSerializationFailure(exc))
        {
            // Yalnız etiket adımları savepoint'e geri alınır; gönderim transaction'ı sürer.
            // Geçici serileştirme hataları dış yeniden deneme çerçevesine bırakılır.
            PreparationLabelRuntime.Logger.LogError(exc, "Hazırlama etiketi kuyruğa alınamadı; adisyon gönderimi ETKİLENMEDİ. checkId={CheckId}", checkId);
            // Rolling back to the savepoint undoes any label jobs inserted so far, and the release
            // that follows drops the savepoint so the outer transaction can continue. Cancellation
            // and transient serialization failures skip this block and leave the savepoint to the
            // outer transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "ROLLBACK TO SAVEPOINT prep_label_sp", transaction: tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "RELEASE SAVEPOINT prep_label_sp", transaction: tx, cancellationToken: ct));
            return 0;
        }
    }

    /// <summary>
    /// Bir satışın (ve ona bağlı adisyonun) hazırlama etiketlerini yeniden basar. Her özgün iş,
    /// isteğe bağlı olarak tek bir yazıcıyla sınırlanıp tekrar basım işi (is_reprint=1) olarak
    /// yeniden kuyruğa alınır.
    /// </summary>
    public async Task<IReadOnlyList<PreparationLabelJobSummary>> ReprintForSaleAsync(
        AuthenticatedScope scope, string saleId, string? printerProfileId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Belge kapalıysa boş liste döner.
        var templateEnabled =
            await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId,
                "HAZIRLAMA_ETIKETI", ct);
        // A disabled preparation-label document yields an empty list, and nothing is queued.
        if (!templateEnabled) return Array.Empty<PreparationLabelJobSummary>();

        // Selects original, non-cancelled jobs linked to the sale directly or through a check
        // whose sale_id is this sale, which is how batch jobs with a null sale_id are found. A
        // blank printer id becomes null and matches every printer.
        var originals = (await conn.QueryAsync<OriginalJob>(new CommandDefinition(
            "SELECT id AS \"Id\", printer_profile_id AS \"PrinterProfileId\", payload_json AS \"PayloadJson\", label_count AS \"LabelCount\",\r\n" +
            "       sale_id AS \"SaleId\", check_id AS \"CheckId\"\r\n" +
            "  FROM preparation_label_jobs\r\n" +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_reprint=0 AND status <> 'CANCELLED'\r\n" +
            "   AND (sale_id=@SaleId OR check_id IN (SELECT id FROM restaurant_checks WHERE sale_id=@SaleId AND tenant_id=@TenantId))\r\n" +
            "   AND (@PrinterId IS NULL OR printer_profile_id=@PrinterId)\r\n" +
            " ORDER BY created_at",
            new
            {
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                SaleId = saleId,
                PrinterId = string.IsNullOrWhiteSpace(printerProfileId) ? null : printerProfileId,
            }, cancellationToken: ct))).ToList();

        var results = new List<PreparationLabelJobSummary>();
        foreach (var original in originals)
        {
            // Each reprint gets a fresh ULID, and its key "REPRINT:" plus that id is distinct from
            // every SALE: or BATCH: key.
            var now = _clock.GetUtcNow();
            var jobId = Ulid.NewUlid(now);
            var ok = await PreparationLabelStore.InsertAsync(conn, null, new PreparationLabelJobInsert(
                jobId, scope.TenantId, scope.BranchId, PreparationLabelRuntime.OwnerFor(scope), original.SaleId ?? saleId, original.CheckId, "REPRINT:" + jobId,
                original.PrinterProfileId, original.PayloadJson, (int)original.LabelCount,
                IsReprint: true, now), ct);
            if (ok)
            {
                _signal.Writer.TryWrite(jobId);
                // Only jobs that were inserted are reported and signalled; a false insert is
                // silently left out of the result.
                results.Add(new PreparationLabelJobSummary(jobId, original.PrinterProfileId, (int)original.LabelCount));
            }
        }

        return results;
    }

    /// <summary>
    /// Bekleyen (PENDING/PROCESSING) iş kimliklerini oluşturulma sırasıyla döner; terminal kimliği
    /// biliniyorsa yalnız bu terminalin işleri.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingJobIdsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var terminalId = PreparationLabelRuntime.LocalTerminalId;
        // PROCESSING jobs are listed too, so a job left mid-run is picked up again;
        // ProcessJobAsync accepts both statuses. Ordering by created_at keeps print order.
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            terminalId is null
                ? "SELECT id FROM preparation_label_jobs WHERE status IN ('PENDING','PROCESSING') ORDER BY created_at"
                : "SELECT id FROM preparation_label_jobs WHERE status IN ('PENDING','PROCESSING') AND terminal_id=@TerminalId ORDER BY created_at",
            new { TerminalId = terminalId }, cancellationToken: ct));
        return ids.ToList();
    }

    public async Task ProcessJobAsync(string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var job = await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition(
            "SELECT id AS \"Id\", sale_id AS \"SaleId\", check_id AS \"CheckId\", printer_profile_id AS \"PrinterProfileId\",\r\n" +
            "       payload_json AS \"PayloadJson\", printed_count AS \"PrintedCount\", status AS \"Status\", attempts AS \"Attempts\"\r\n" +
            "  FROM preparation_label_jobs WHERE id=@Id", new { Id = jobId }, cancellationToken: ct));
        // A missing job or one already in a final state is ignored, so a repeated signal for a
        // finished job does nothing.
        if (job is null || job.Status is not ("PENDING" or "PROCESSING")) return;

        // Kaynak satış/adisyon iptal edildiyse hiç basmadan kapat.
        if (await IsSourceCancelledAsync(conn, job, ct))
        {
            // The source check comes before the attempt count is raised, so cancelled jobs never
            // use up attempts.
            await FinishAsync(conn, jobId, "CANCELLED",
                "Satış/adisyon iptal edildi; etiket basılmadı.", ct);
            return;
        }

        // Example: a fresh job with attempts 0 is stored as 1 before printing starts, so a crash
        // during printing still counts as an attempt.
        var attempts = job.Attempts + 1;
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE preparation_label_jobs SET status='PROCESSING', attempts=@Attempts, updated_at=@Now WHERE id=@Id",
            new { Id = jobId, Attempts = attempts, Now = _clock.GetUtcNow() }, cancellationToken: ct));

// A missing printer profile ends the job as FAILED at once, without retries.
var target = await _labelJobs.LoadAdHocTargetAsync(conn, job.PrinterProfileId, "LABEL", ct);
        if (target is null)
        {
            await FinishAsync(conn, jobId, "FAILED",
                "Etiket yazıcı profili artık mevcut değil.", ct);
            return;
        }

        // An unreadable payload throws out of this method, leaving the job in PROCESSING.
        var payload = JsonSerializer.Deserialize<SaleLabelPayload>(job.PayloadJson, JsonOptions)
            ?? throw new InvalidOperationException("preparation_label_jobs.payload_json okunamadı (jobId=" + jobId + ").");
        // Labels without their own QR value encode the document number instead.
        var qrValue = payload.QrValue ?? payload.DocumentNo;
        DateTimeOffset? soldAt = payload.SoldAt.HasValue ? ReceiptDisplayTime.ToLocal(payload.SoldAt.Value) : null;
        // Daha önce basılmış etiketler (printed_count) atlanır; kalanlardan devam edilir.
        var startIndex = (int)job.PrintedCount;
        var documents = new List<ResolvedLabelDocument>(Math.Max(0, payload.Labels.Count - startIndex));
        for (var i = startIndex; i < payload.Labels.Count; i++)
        {
            var labelContent = new SaleLabelContent(
                payload.Labels[i], payload.DocumentNo, payload.CustomerName, qrValue,
                payload.Options, soldAt, payload.Header, payload.QrCaption);
            documents.Add(SaleLabelLayout.Build(labelContent, target.Dpi, target.RawCommandMode));
        }

        // When every label was already printed, the job skips sending and goes straight to
        // COMPLETED.
        if (documents.Count > 0)
        {
            // A cancellation at this point leaves the job in PROCESSING, where
            // GetPendingJobIdsAsync will list it again.
            ct.ThrowIfCancellationRequested();
            string? error;
            try
            {
                var result = await _labelJobs.PrintAdHocBatchAsync(documents, target, ct);
                // A failed result without a message gets a default error text so last_error is
                // never empty on failure.
                error = result.Success ? null : (result.ErrorMessage ?? "Etiket yazıcıya gönderilemedi.");
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                _logger.LogError(exc, "Hazırlama etiketi basılırken beklenmeyen hata. jobId={JobId} labels={Labels}", jobId, documents.Count);
                error = exc.Message;
            }

            if (error is not null)
            {
                _logger.LogWarning(
                    "PREP_LABEL_PRINT_FAILED jobId={JobId} attempt={Attempt} error={Error}",
                    jobId, attempts, error);
                // With MaxAttempts 3, failures on attempts 1 and 2 return the job to PENDING, and
                // a failure on attempt 3 marks it FAILED.
                if (attempts < MaxAttempts)
                {
                    // İş yeniden PENDING'e alınır ve bekleme süresinden sonra tekrar sinyallenir.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE preparation_label_jobs SET status='PENDING', last_error=@Error, updated_at=@Now WHERE id=@Id AND status='PROCESSING'",
                        new { Id = jobId, Error = error, Now = _clock.GetUtcNow() }, cancellationToken: ct));
                    ScheduleRetry(jobId, SaleLabelService.RetryBackoff(attempts));
                    return;
                }

                await FinishAsync(conn, jobId, "FAILED", error, ct);
                return;
            }

            // The batch is treated as all-or-nothing: success sets printed_count to the full label
            // count, and a failure leaves it unchanged so the next attempt resends all remaining
            // labels.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE preparation_label_jobs SET printed_count=@Printed, updated_at=@Now WHERE id=@Id AND status='PROCESSING'",
                new { Id = jobId, Printed = payload.Labels.Count, Now = _clock.GetUtcNow() }, cancellationToken: ct));
        }

        await FinishAsync(conn, jobId, "COMPLETED", null, ct);
    }

    /// <summary>
    /// The sale takes precedence over the check. A missing sale row gives a null status, which
    /// counts as cancelled; refunded sales still print. A missing check counts as not cancelled,
    /// and a job with neither id is never cancelled.
    /// </summary>
    private static async Task<bool> IsSourceCancelledAsync(IDbConnection conn, JobRow job, CancellationToken ct)
    {
        if (job.SaleId is not null)
        {
            var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT status FROM sales WHERE id=@SaleId", new { SaleId = job.SaleId }, cancellationToken: ct));
            return status is not ("Completed" or "PartiallyRefunded" or "Refunded");
        }
        if (job.CheckId is not null)
        {
            var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT lifecycle_status FROM restaurant_checks WHERE id=@CheckId", new { CheckId = job.CheckId }, cancellationToken: ct));
            return status == "Cancelled";
        }
        return false;
    }

    /// <summary>
    /// The delay takes no cancellation token and the task is not awaited, so the caller returns at
    /// once and the job id is written after the backoff whatever happens in between.
    /// </summary>
    private void ScheduleRetry(string jobId, TimeSpan backoff) => Task.Run(async () =>
    {
        await Task.Delay(backoff);
        _signal.Writer.TryWrite(jobId);
    });

    /// <summary>
    /// Only PENDING or PROCESSING rows change, which makes COMPLETED, FAILED and CANCELLED final.
    /// updated_at and completed_at receive the same instant.
    /// </summary>
    private async Task FinishAsync(IDbConnection conn, string jobId, string status, string? error, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE preparation_label_jobs SET status=@Status, last_error=@Error, updated_at=@Now, completed_at=@Now\r\n" +
            " WHERE id=@Id AND status IN ('PENDING','PROCESSING')",
            new { Id = jobId, Status = status, Error = error, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Example: table " T4 ", queue 12 and no customer produce "T4 · Sıra 12", and the customer
    /// field is shown even if the options hid it. Other payload fields are kept by the with
    /// expression.
    /// </summary>
    private static SaleLabelPayload WithRoutingInfo(SaleLabelPayload payload, string? tableName, long? queueNo, string? customerName)
    {
        var info = JoinInfo(tableName, queueNo, customerName);
        var promote = !string.IsNullOrWhiteSpace(tableName) || (queueNo.HasValue && queueNo.Value > 0);
        return payload with { CustomerName = info, Options = payload.Options with { ShowCustomer = payload.Options.ShowCustomer || promote } };
    }

    private static string? JoinInfo(string? tableName, long? queueNo, string? customerName)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(tableName)) parts.Add(tableName.Trim());
        // Queue numbers of zero or below are left out, matching the promotion test in
        // WithRoutingInfo.
        if (queueNo is > 0) parts.Add("Sıra " + queueNo.Value.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(customerName)) parts.Add(customerName.Trim());
        // Null, not an empty string, is returned when no part is present, so the customer field
        // stays empty on the label.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Row shape for the routing query; Mode and both printer ids are null when the product or
    /// category join finds nothing.
    /// </summary>
    private sealed class LineRoute
    {
        public string SaleLineId { get; set; } = string.Empty;
        public string? Mode { get; set; }
        public string? ProductLabelPrinterId { get; set; }
        public string? CategoryLabelPrinterId { get; set; }
    }

    /// <summary>
    /// Row shape for original jobs read by the reprint path; LabelCount is read as long and cast to
    /// int when a job is queued.
    /// </summary>
    private sealed class OriginalJob
    {
        public string Id { get; set; } = string.Empty;
        public string PrinterProfileId { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        public long LabelCount { get; set; }
        public string? SaleId { get; set; }
        public string? CheckId { get; set; }
    }

    /// <summary>
    /// Row shape for one job in ProcessJobAsync; PrintedCount is the resume index and Attempts the
    /// retry counter, both read as long.
    /// </summary>
    private sealed class JobRow
    {
        public string Id { get; set; } = string.Empty;
        public string? SaleId { get; set; }
        public string? CheckId { get; set; }
        public string PrinterProfileId { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        public long PrintedCount { get; set; }
        public string Status { get; set; } = string.Empty;
        public long Attempts { get; set; }
    }
}
