/*
 * Queues, prints, reprints and previews the labels produced for a completed sale, using one
 * `sale_label_jobs` row per tenant and sale. `EnqueueAfterSaleAsync` and `ReprintAsync` check the
 * sale and settings, resolve a printer and build a JSON payload with `BuildPayloadAsync`, store it
 * as a PENDING job and push the job id onto the shared `signal` channel. A worker reads ids from
 * that channel, and from `GetPendingJobIdsAsync` at startup, and calls `ProcessJobAsync` for each
 * one. That method moves the row through PROCESSING to COMPLETED, FAILED or CANCELLED and
 * re-signals failed jobs after a delay. `TestPrintAsync` and `RenderPreviewAsync` build sample
 * content and never touch the queue.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>
/// Satış etiket yazdırma: satış AKIŞINI ETKİLEMEZ — etiketler <c>sale_label_jobs</c> kuyruğu +
/// <c>SaleLabelWorker</c> üzerinden asenkron basılır. Hata toleransı: basım sırasındaki hata
/// yalnızca loglanır, iş sınırlı sayıda yeniden denenir.
///
/// Yeniden yazdırma satışın mevcut işini sıfırlayıp yeniden kuyruğa alır; ödeme/fiş akışını
/// etkilemez.
/// </summary>
public sealed class SaleLabelService(
    IDbConnectionFactory factory,
    SqlDialect dialect,
    TimeProvider clock,
    LabelPrintJobService labelJobs,
    SaleLabelQueueSignal signal,
    ILogger<SaleLabelService> logger)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the same options are used to
    /// write `payload_json` and to read it back in `ProcessJobAsync`, so the payload round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Bir iş en fazla bu kadar basım denemesi yapar.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Satış gönderiminin yan etkisi. Satış tamamlanmamışsa ya da mali durumu kesinleşmemişse
    /// iş kuyruğa hiç alınmaz.
    /// </summary>
    public async Task<SaleLabelEnqueueOutcome> EnqueueAfterSaleAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // Every failure except cancellation is logged and turned into `Failed`, so the caller's
        // sale result never depends on the label queue.
        try
        {
            using var conn = factory.Create();
            conn.Open();

            // Both the terminal switch and the branch-level document print setting must be on;
            // either one being off returns `Disabled` before the sale is even loaded.
            var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
            if (!settings.SaleLabelEnabled) return SaleLabelEnqueueOutcome.Disabled;
            if (!await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId, "SATIS_ETIKETI", ct))
                return SaleLabelEnqueueOutcome.Disabled;

            var sale = await LoadSaleAsync(conn, dialect, scope, saleId, ct);
            // Only a sale whose status is exactly "Completed" is queued here, while `ReprintAsync`
            // also accepts "PartiallyRefunded". A missing sale gives `GateClosed`, the same as an
            // unsettled one.
            if (sale is null || sale.Status != "Completed" || !IsFiscalSettled(sale.FiscalStatus))
                return SaleLabelEnqueueOutcome.GateClosed;

            // Cheap pre-check that avoids building the payload for a sale that already has a job.
            // The insert below still handles the race between two concurrent calls.
            var alreadyQueued = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sale_label_jobs WHERE tenant_id=@TenantId AND sale_id=@SaleId",
                new { scope.TenantId, SaleId = saleId }, cancellationToken: ct));
            if (alreadyQueued > 0) return SaleLabelEnqueueOutcome.AlreadyQueued;

            // Hiç yazıcı yoksa (ne terminal seçimi ne de şube varsayılanı) iş alınmaz —
            // yapılandırma eksik olduğu için operatör fark eder.
            var printer = await SaleLabelPrinterResolver.ResolveAsync(
                conn, scope.TenantId, scope.BranchId, settings.SaleLabelPrinterId, settings.SaleLabelPrinterKind, ct);
            if (printer is null)
            {
                // Satıcı haber verilmeden etiket düşerse anlayamaz — terminal kimliği de loglanır
                // (grep: SALE_LABEL_NO_PRINTER).
                logger.LogWarning(
                    "SALE_LABEL_NO_PRINTER: satış etiketi açık ama yazıcı yok (seçim yok/silinmiş, " +
                    "şube varsayılan etiket yazıcısı yok). saleId={SaleId} terminalId={TerminalId}",
                    saleId, scope.TerminalId);
                return SaleLabelEnqueueOutcome.NoPrinter;
            }

            // The payload is built and serialized once at enqueue time, so later changes to
            // settings or company info do not affect this job; only a reprint rebuilds it.
            var payload = await BuildPayloadAsync(conn, scope, sale, settings, ct);
            // An empty label list, for example a sale with no lines, stores no job at all.
            if (payload.Labels.Count == 0) return SaleLabelEnqueueOutcome.NoLines;

            var now = clock.GetUtcNow();
            // Ulid ids built from the current time sort roughly by creation order.
            var jobId = Ulid.NewUlid(now);
            // ON CONFLICT (tenant_id, sale_id): aynı satış için paralel iki gönderimde (çift tıklama gibi)
            // tek iş kalsın — etiketin dedup noktası BU.
            var inserted = await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO sale_label_jobs
                 (id, tenant_id, branch_id, terminal_id, sale_id, printer_profile_id, printer_kind, payload_json,
                  label_count, printed_count, status, attempts, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @SaleId, @PrinterId, @PrinterKind, @Payload,
                  @LabelCount, 0, 'PENDING', 0, @Now, @Now)
                ON CONFLICT (tenant_id, sale_id) DO NOTHING
                """, new
            {
                Id = jobId, scope.TenantId, scope.BranchId, scope.TerminalId, SaleId = saleId,
                PrinterId = printer.Value.Item1, PrinterKind = printer.Value.Item2,
                Payload = JsonSerializer.Serialize(payload, JsonOptions),
                LabelCount = payload.Labels.Count, Now = now,
            }, cancellationToken: ct));
            // Zero rows inserted means a concurrent call stored the job between the COUNT check
            // and this insert.
            if (inserted == 0) return SaleLabelEnqueueOutcome.AlreadyQueued;

            // The composer reports through `Truncated` that it cut the label list; the job still
            // prints the labels that were kept.
            if (payload.Truncated)
                logger.LogWarning("SALE_LABEL_TRUNCATED: satış {Max} etiketten fazlası içeriyor; ilk {Max} basılacak. saleId={SaleId}",
                    30, 30, saleId);

            signal.Writer.TryWrite(jobId);   // DB iş zaten commit'li — tam tarama bunu alır
            return SaleLabelEnqueueOutcome.Queued;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown by the filter above, so only real faults reach this log.
            logger.LogError(ex, "Satış etiketi kuyruğa alınamadı; satış sonucu ETKİLENMEDİ. saleId={SaleId}", saleId);
            return SaleLabelEnqueueOutcome.Failed;
        }
    }

    /// <summary>
    /// Yeniden yazdırma — satışın mevcut işi sıfırlanıp yeniden kuyruğa alınır; o anda basılmakta
    /// olan iş değiştirilmez. Ödemesi kesinleşmemiş ya da iptal edilmiş satışta açılmaz.
    /// </summary>
    public async Task<SaleLabelReprintResult> ReprintAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // Unlike enqueueing, reprint errors are not caught here; expected refusals come back as a
        // result with an error code.
        using var conn = factory.Create();
        conn.Open();

        var sale = await LoadSaleAsync(conn, dialect, scope, saleId, ct);
        if (sale is null) return new SaleLabelReprintResult(false, null, 0, "SALE_NOT_FOUND", "Satış bulunamadı.");
        // Refunded sales are rejected here, even though `ProcessJobAsync` still prints an already
        // queued job for a sale that later became Refunded.
        if (sale.Status is not ("Completed" or "PartiallyRefunded") || !IsFiscalSettled(sale.FiscalStatus))
            return new SaleLabelReprintResult(false, null, 0, "SALE_NOT_SETTLED",
                "Bu satışın ödemesi kesinleşmemiş ya da satış iptal edilmiş; etiket basılamaz.");

        // Belge yazdırma ayarı kapalıysa basılmaz.
        if (!await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId, "SATIS_ETIKETI", ct))
            return new SaleLabelReprintResult(false, null, 0, "DOCUMENT_PRINT_DISABLED",
                DocumentPrintCatalog.DisabledMessage("SATIS_ETIKETI"));

        // The printer and payload are resolved again from current settings, so a reprint uses the
        // terminal's present printer choice and label options.
        var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
        var printer = await SaleLabelPrinterResolver.ResolveAsync(
            conn, scope.TenantId, scope.BranchId, settings.SaleLabelPrinterId, settings.SaleLabelPrinterKind, ct);
        if (printer is null)
            return new SaleLabelReprintResult(false, null, 0, "SALE_LABEL_NO_PRINTER",
                "Etiket yazıcısı bulunamadı. Terminal ayarlarından yazıcı seçin ya da varsayılan etiket yazıcısı tanımlayın.");

        var payload = await BuildPayloadAsync(conn, scope, sale, settings, ct);
        if (payload.Labels.Count == 0)
            return new SaleLabelReprintResult(false, null, 0, "NO_LINES", "Satışta etiket basılacak ürün yok.");

        // The new Ulid is only used when no row exists yet; on conflict the update keeps the
        // existing row's id.
        var now = clock.GetUtcNow();
        // Satış başına tek iş: var olan kayıt güncel yazıcı/içerikle sıfırlanıp yeniden kuyruğa alınır.
        // 'PROCESSING' satırı (worker baskıyı sürdürüyorsa) üzerine yazılmaz (WHERE).
        var changed = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO sale_label_jobs
             (id, tenant_id, branch_id, terminal_id, sale_id, printer_profile_id, printer_kind, payload_json,
              label_count, printed_count, status, attempts, created_at, updated_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @SaleId, @PrinterId, @PrinterKind, @Payload,
              @LabelCount, 0, 'PENDING', 0, @Now, @Now)
            ON CONFLICT (tenant_id, sale_id) DO UPDATE
               SET terminal_id=EXCLUDED.terminal_id, printer_profile_id=EXCLUDED.printer_profile_id,
                   printer_kind=EXCLUDED.printer_kind, payload_json=EXCLUDED.payload_json,
                   label_count=EXCLUDED.label_count, printed_count=0, status='PENDING', attempts=0,
                   last_error=NULL, updated_at=EXCLUDED.updated_at, completed_at=NULL
             WHERE sale_label_jobs.status <> 'PROCESSING'
            """, new
        {
            Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, SaleId = saleId,
            PrinterId = printer.Value.Item1, PrinterKind = printer.Value.Item2,
            Payload = JsonSerializer.Serialize(payload, JsonOptions),
            LabelCount = payload.Labels.Count, Now = now,
        }, cancellationToken: ct));
        // Zero rows changed means a row exists but is PROCESSING, because the upsert's WHERE
        // skipped it; that running print is left alone.
        if (changed == 0)
            return new SaleLabelReprintResult(false, null, 0, "SALE_LABEL_PRINTING", "Bu satışın etiketleri şu anda basılıyor.");

        // The id is read back because after the conflict update the row keeps its old id rather
        // than the freshly generated one.
        var jobId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT id FROM sale_label_jobs WHERE tenant_id=@TenantId AND sale_id=@SaleId",
            new { scope.TenantId, SaleId = saleId }, cancellationToken: ct));
        // The worker is signalled with the row's actual id so it picks up the reset job at once.
        signal.Writer.TryWrite(jobId!);
        return new SaleLabelReprintResult(true, jobId, payload.Labels.Count, null, null);
    }

    /// <summary>Satışın etiket işi durumu — hafif yoklama.</summary>
    public async Task<object?> GetStatusAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // Light polling query; it returns null when the sale has no label job in this tenant and
        // branch.
        using var conn = factory.Create();
        conn.Open();
        // The column aliases match the `JobStatusRow` property names so Dapper can map them.
        var row = await conn.QueryFirstOrDefaultAsync<JobStatusRow>(new CommandDefinition("""
            SELECT id AS "Id", status AS "Status", label_count AS "LabelCount", printed_count AS "PrintedCount", last_error AS "LastError"
              FROM sale_label_jobs WHERE tenant_id=@TenantId AND branch_id=@BranchId AND sale_id=@SaleId
            """, new { scope.TenantId, scope.BranchId, SaleId = saleId }, cancellationToken: ct));
        // Projected into an anonymous object so callers see only these five fields.
        return row is null ? null : new { row.Id, row.Status, row.LabelCount, row.PrintedCount, row.LastError };
    }

    /// <summary>Test Yazdır — kuyruğa iş yazmadan örnek etiketi doğrudan yazıcıya gönderir.</summary>
    public async Task<(bool ok, string? errorCode, string? error)> TestPrintAsync(
        AuthenticatedScope scope, SaleLabelTestPrintRequest request, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
        // A null `PrinterId` means "use the terminal settings" for both id and kind. An empty or
        // blank id keeps the request's kind but passes a null reference, so the resolver can fall
        // back to whatever it chooses without an explicit id.
        var printerId = request.PrinterId?.Trim();
        var kind = printerId is null ? settings.SaleLabelPrinterKind : request.PrinterKind?.Trim().ToUpperInvariant();
        var printerRef = printerId is null ? settings.SaleLabelPrinterId : (printerId.Length == 0 ? null : printerId);
        var printer = await SaleLabelPrinterResolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, printerRef, kind, ct);
        if (printer is null)
            return (false, "SALE_LABEL_NO_PRINTER", "Etiket yazıcısı bulunamadı. Bir yazıcı seçin ya da varsayılan etiket yazıcısı tanımlayın.");
        // Resolving the profile to a concrete target with dpi and raw mode can still fail, for
        // example when the profile can no longer be loaded.
        var target = await labelJobs.LoadAdHocTargetAsync(conn, printer.Value.Item1, printer.Value.Item2, ct);
        if (target is null) return (false, "SALE_LABEL_NO_PRINTER", "Etiket yazıcısı bulunamadı.");
        var content = await SampleContentAsync(conn, scope, settings, request, ct);
        // Printed directly as a single ad-hoc document; no job row, attempt count or retry is
        // involved.
        var r = await labelJobs.PrintAdHocAsync(SaleLabelLayout.Build(content, target.Dpi, target.RawCommandMode), target, ct);
        return r.Success ? (true, null, null) : (false, "SALE_LABEL_PRINT_FAILED", r.ErrorMessage ?? "Etiket yazıcıya gönderilemedi.");
    }

    /// <summary>Önizleme — yazıcı gerektirmez. Windows dışında null.</summary>
    public async Task<SaleLabelPreview?> RenderPreviewAsync(AuthenticatedScope scope, SaleLabelTestPrintRequest request, CancellationToken ct)
    {
        // Rendering the preview PNG only happens on Windows; other platforms get null.
        if (!OperatingSystem.IsWindows()) return null;
        using var conn = factory.Create();
        conn.Open();
        var settings = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
        var printerId = request.PrinterId?.Trim();
        var kind = printerId is null ? settings.SaleLabelPrinterKind : request.PrinterKind?.Trim().ToUpperInvariant();
        var printerRef = printerId is null ? settings.SaleLabelPrinterId : (printerId.Length == 0 ? null : printerId);
        var printer = await SaleLabelPrinterResolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, printerRef, kind, ct);
        // Unlike test print, a missing printer is not an error here; the preview falls back to
        // default settings.
        var target = printer is null ? null : await labelJobs.LoadAdHocTargetAsync(conn, printer.Value.Item1, printer.Value.Item2, ct);
        var dpi = target?.Dpi ?? 203;   // Yazıcı yokken 203 dpi ile önizle
        // Raw command mode defaults to off when there is no target.
        var raw = target?.RawCommandMode ?? false;
        var document = SaleLabelLayout.Build(await SampleContentAsync(conn, scope, settings, request, ct), dpi, raw);
        // Preview resolution is twice the dpi, capped at 600: 203 dpi gives 406, while 300 or 600
        // dpi both give 600.
        return new SaleLabelPreview(LabelPrintJobService.RenderPreviewPngBase64(document, Math.Min(600, dpi * 2)),
            document.WidthMm, document.HeightMm, dpi, raw);
    }

    /// <summary>Test/önizleme için örnek içerik — istekte verilmeyen her seçenek terminal ayarından alınır; firma bilgisi kaydın üzerine bindirilebilir.</summary>
    private async Task<SaleLabelContent> SampleContentAsync(IDbConnection conn, AuthenticatedScope scope, PosTerminalSettingsRow settings, SaleLabelTestPrintRequest request, CancellationToken ct)
    {
        // Each option taken from the request overrides the terminal setting only when it is
        // non-null, so a partial request previews unsaved toggles on top of the saved ones.
        var options = new SaleLabelOptions(
            request.ShowProductName ?? settings.SaleLabelShowProductName,
            request.ShowPrice ?? settings.SaleLabelShowPrice,
            request.ShowCustomer ?? settings.SaleLabelShowCustomer,
            request.ShowQr ?? settings.SaleLabelShowQr,
            true,
            request.OffsetXMm ?? settings.SaleLabelOffsetXMm,
            request.OffsetYMm ?? settings.SaleLabelOffsetYMm);
        var now = clock.GetUtcNow();
        var mode = request.Mode?.Trim().ToUpperInvariant();
        // An unknown or missing mode falls back to the terminal's saved mode instead of failing.
        var effectiveMode = SaleLabelModes.IsValid(mode) ? mode! : settings.SaleLabelMode;
        // Örnek kalem opsiyonlarıyla birlikte üretilir.
        var sampleItems = SaleLabelComposer.Compose(
            new List<SaleLabelLine> { new("ÖRNEK ÜRÜN ADI UZUN İSİM", null, 2000, 25000, 0, "ADET", 12500,
                new List<string> { "Acılı", "Ekstra Peynir ×2" }) },
            effectiveMode).Item1;
        // `Draft` merges the unsaved company fields from the request over the stored company info,
        // so the preview shows edits before they are saved.
        var header = SaleLabelCompanyInfoStore.Draft(
            await SaleLabelCompanyInfoStore.LoadAsync(conn, scope.TenantId, scope.BranchId, ct),
            new SaveSaleLabelCompanyInfoRequest(
                request.ShowCompanyName, request.CompanyName, request.ShowWebsite, request.Website,
                request.ShowPhone, request.Phone, request.FeedbackUrl, request.FeedbackCaption));
        var qrContent = request.QrContent?.Trim().ToUpperInvariant();
        // The QR content choice follows the same rule as the mode: a valid request value wins,
        // otherwise the saved setting is used.
        var contentValue = SaleLabelQrContents.IsValid(qrContent) ? qrContent! : settings.SaleLabelQrContent;
        // A fresh Ulid and a fixed sample document number stand in for a real sale id and number
        // when the QR value is resolved.
        var (qrValue, qrCaption) = SaleLabelCompanyInfoStore.ResolveQr(contentValue, header, Ulid.NewUlid(now), "KASA1-00000001");
        return new SaleLabelContent(
            sampleItems[0], "KASA1-00000001", "Ahmet Yılmaz", qrValue, options, ReceiptDisplayTime.ToLocal(now),
            SaleLabelCompanyInfoStore.ResolveHeader(header), qrCaption);
    }

    /// <summary>Açılışta kalan bekleyen/yarım işler — <see cref="SaleLabelWorker"/> ilk taramada okur.</summary>
    public async Task<IReadOnlyList<string>> GetPendingJobIdsAsync(CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // PROCESSING is included so jobs that were mid-print when the process stopped are picked
        // up again, oldest first. Each pickup counts as a new attempt in `ProcessJobAsync`.
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM sale_label_jobs WHERE status IN ('PENDING','PROCESSING') ORDER BY created_at",
            cancellationToken: ct));
        return ids.ToList();
    }

    /// <summary>
    /// Bir işi basar (worker kuyruğundan çağrılır). Yeni işler <c>PENDING</c>'dir; beklerken satış
    /// iptal edildiyse <c>CANCELLED</c> olarak işaretlenir. Her yeniden alma bir deneme sayar.
    /// </summary>
    public async Task ProcessJobAsync(string jobId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var job = await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition("""
            SELECT id AS "Id", sale_id AS "SaleId", printer_profile_id AS "PrinterProfileId", printer_kind AS "PrinterKind",
                   payload_json AS "PayloadJson", printed_count AS "PrintedCount", status AS "Status", attempts AS "Attempts"
              FROM sale_label_jobs WHERE id=@Id
            """, new { Id = jobId }, cancellationToken: ct));
        // Ids can be signalled more than once (retry timer, reprint, startup scan), so jobs that
        // are already finished or missing are silently ignored.
        if (job is null || job.Status is not ("PENDING" or "PROCESSING")) return;

        // A null result, meaning no sale row, also fails the status check below and cancels the
        // job.
        var saleStatus = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT status FROM sales WHERE id=@SaleId", new { job.SaleId }, cancellationToken: ct));
        // Refunded and partially refunded sales still print an already queued job; any other
        // status, such as a cancelled sale, ends the job as CANCELLED.
        if (saleStatus is not ("Completed" or "PartiallyRefunded" or "Refunded"))
        {
            await FinishAsync(conn, jobId, "CANCELLED", "Satış iptal edildi; etiket basılmadı.", ct);
            return;
        }

        // The attempt count goes up before printing, so a crash during printing still uses up an
        // attempt when the startup scan picks the job again.
        var attempts = job.Attempts + 1;
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sale_label_jobs SET status='PROCESSING', attempts=@Attempts, updated_at=@Now WHERE id=@Id",
            new { Id = jobId, Attempts = attempts, Now = clock.GetUtcNow() }, cancellationToken: ct));

        // Yazıcı hedefi her iş için yeniden çözülür; etiketler tek toplu gönderimle basılır.
        var printerTarget = await labelJobs.LoadAdHocTargetAsync(conn, job.PrinterProfileId, job.PrinterKind, ct);
        // A profile deleted after queueing fails the job for good, with no retry.
        if (printerTarget is null)
        {
            await FinishAsync(conn, jobId, "FAILED", "Etiket yazıcı profili artık mevcut değil.", ct);
            return;
        }

        // A payload that cannot be read throws to the caller; this path does not change the row's
        // status.
        var payload = JsonSerializer.Deserialize<SaleLabelPayload>(job.PayloadJson, JsonOptions)
            ?? throw new InvalidOperationException($"sale_label_jobs.payload_json okunamadı (jobId={jobId}).");
        // QR değeri: payload'da yoksa satış kodundan üretilir.
        var qrValue = payload.QrValue ?? SaleLabelCode.Format(payload.SaleId);
        var soldAt = payload.SoldAt is null ? (DateTimeOffset?)null : ReceiptDisplayTime.ToLocal(payload.SoldAt.Value);
        // Bu iş hatadan sonra yeniden deneniyorsa, bir önceki denemede ZATEN basılan etiketleri atla.
        var items = payload.Labels.Skip((int)job.PrintedCount).Select(item => new SaleLabelContent(
                item, payload.DocumentNo, payload.CustomerName, qrValue,
                payload.Options, soldAt, payload.Header, payload.QrCaption))
            .Select(content => SaleLabelLayout.Build(content, printerTarget.Dpi, printerTarget.RawCommandMode)).ToList();
        // With nothing left to print, for example every label already printed, the job goes
        // straight to COMPLETED.
        if (items.Count > 0)
        {
            // Checked just before sending so a cancelled worker does not start a print it cannot
            // record.
            ct.ThrowIfCancellationRequested();
            string? printError;
            try
            {
                var result = await labelJobs.PrintAdHocBatchAsync(items, printerTarget, ct);
                // A failed result without a message gets a generic error text, so `last_error` is
                // never left empty on failure.
                printError = result.Success ? null : result.ErrorMessage ?? "Etiket yazıcıya gönderilemedi.";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Satış etiketi basılırken beklenmeyen hata. jobId={JobId} labels={Labels}",
                    jobId, items.Count);
                printError = ex.Message;
            }

            if (printError is not null)
            {
                logger.LogWarning("SALE_LABEL_PRINT_FAILED jobId={JobId} saleId={SaleId} attempt={Attempt} error={Error}",
                    jobId, job.SaleId, attempts, printError);
                // Going back to PENDING leaves the attempt count in place. The PROCESSING guard
                // keeps a row that was changed meanwhile from being overwritten.
                if (attempts < MaxAttempts)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE sale_label_jobs SET status='PENDING', last_error=@Error, updated_at=@Now WHERE id=@Id AND status='PROCESSING'",
                        new { Id = jobId, Error = printError, Now = clock.GetUtcNow() }, cancellationToken: ct));
                    // Attempt 1 waits 2 s and attempt 2 waits 4 s before the id is signalled
                    // again.
                    ScheduleRetry(jobId, RetryBackoff(attempts));
                }
                else
                    await FinishAsync(conn, jobId, "FAILED", printError, ct);
                // Returning here skips the COMPLETED update at the end.
                return;
            }
            // Basılan etiket sayısı kaydedilir; guard (PROCESSING) iptal edilmiş işin üzerine yazmayı engeller.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sale_label_jobs SET printed_count=@Printed, updated_at=@Now WHERE id=@Id AND status='PROCESSING'",
                new { Id = jobId, Printed = payload.Labels.Count, Now = clock.GetUtcNow() }, cancellationToken: ct));
        }

        // Guarded by `FinishAsync`, so a job already set to CANCELLED or FAILED is not turned into
        // COMPLETED.
        await FinishAsync(conn, jobId, "COMPLETED", null, ct);
    }

    /// <summary>Yeniden deneme bekleme süresi (saniye) — deneme sayısı arttıkça 2, 4, 6…, en fazla 10 sn.</summary>
    internal static TimeSpan RetryBackoff(long attempts) =>
        TimeSpan.FromSeconds(Math.Min(10, 2 * Math.Max(1, attempts)));

    /// <summary>
    /// The delay runs on a detached task without the caller's cancellation token, then pushes the
    /// id back onto the channel; `ProcessJobAsync` returns without waiting for it.
    /// </summary>
    private void ScheduleRetry(string jobId, TimeSpan backoff) => _ = Task.Run(async () =>
    {
        await Task.Delay(backoff);
        signal.Writer.TryWrite(jobId);
    });

    /// <summary>
    /// Only PENDING or PROCESSING rows change, so a job is finished at most once and terminal
    /// states are never overwritten. `completed_at` is also set for FAILED and CANCELLED.
    /// </summary>
    private async Task FinishAsync(IDbConnection conn, string jobId, string status, string? error, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sale_label_jobs SET status=@Status, last_error=@Error, updated_at=@Now, completed_at=@Now
             WHERE id=@Id AND status IN ('PENDING','PROCESSING')
            """, new { Id = jobId, Status = status, Error = error, Now = clock.GetUtcNow() }, cancellationToken: ct));

    /// <summary>
    /// A sale with no fiscal step counts as settled, just like a completed fiscal one; any other
    /// value, including null, does not.
    /// </summary>
    private static bool IsFiscalSettled(string? fiscalStatus) =>
        fiscalStatus is "FiscalCompleted" or "NotRequired";

    /// <summary>
    /// The options stored in a real job's payload always come from the terminal settings; only the
    /// sample content lets the request override them.
    /// </summary>
    private static SaleLabelOptions OptionsFrom(PosTerminalSettingsRow settings) =>
        new(settings.SaleLabelShowProductName, settings.SaleLabelShowPrice, settings.SaleLabelShowCustomer,
            settings.SaleLabelShowQr, true, settings.SaleLabelOffsetXMm, settings.SaleLabelOffsetYMm);

    /// <summary>
    /// Etiket için satış başlığını (durum, mali durum, belge no, müşteri/masa bilgisi) yükler.
    /// </summary>
    internal static async Task<SaleRow?> LoadSaleAsync(IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, string saleId, CancellationToken ct) =>
        await conn.QueryFirstOrDefaultAsync<SaleRow>(new CommandDefinition($"""
            SELECT s.id AS "Id", s.status AS "Status", s.fiscal_status AS "FiscalStatus", s.document_no AS "DocumentNo",
                   {dialect.TimestampAsText("s.completed_at")} AS "CompletedAt",
                   s.note AS "Note", ch.unvan AS "CariName", s.queue_no AS "QueueNo", rt.name AS "TableName",
                   rpo.customer_name_snapshot AS "PackageCustomerName", rc.customer_name_snapshot AS "CheckCustomerName", rc.id AS "CheckId"
              FROM sales s
              LEFT JOIN cari_hesap ch ON ch.id = s.customer_id
              LEFT JOIN retail_package_orders rpo ON rpo.id = s.id
              LEFT JOIN restaurant_checks rc ON rc.sale_id = s.id
              LEFT JOIN restaurant_tables rt ON rt.id = rc.table_id
             WHERE s.id=@SaleId AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
            """, new { SaleId = saleId, scope.TenantId, scope.BranchId }, cancellationToken: ct));

    /// <summary>
    /// Shared by enqueue and reprint. `onlyLineIds` lets a caller print only some lines; null means
    /// all lines, in `line_no` order.
    /// </summary>
    internal static async Task<SaleLabelPayload> BuildPayloadAsync(
        IDbConnection conn, AuthenticatedScope scope, SaleRow sale, PosTerminalSettingsRow settings, CancellationToken ct,
        IReadOnlySet<string>? onlyLineIds = null)
    {
        // Variant names appear on labels only when the tenant turns on variant line naming.
        var showVariant = await VariantLineNaming.IsEnabledAsync(conn, null, scope.TenantId, ct);
        var allLines = await conn.QueryAsync<LineRow>(new CommandDefinition("""
            SELECT id AS "Id", product_name AS "ProductName", variant_name AS "VariantName", quantity AS "Quantity",
                   line_total AS "LineTotal", ikram_amount AS "IkramAmount", unit AS "Unit", unit_price AS "UnitPrice",
                   note AS "Note"
              FROM sale_lines WHERE sale_id=@SaleId ORDER BY line_no
            """, new { SaleId = sale.Id }, cancellationToken: ct));
        // Dar kapsamlı yeniden basım: yalnızca istenen satırlar.
        var lines = onlyLineIds is null ? allLines.ToList() : allLines.Where(l => onlyLineIds.Contains(l.Id)).ToList();
        // Modifier names are loaded only for the lines that were kept, keyed by line id; lines
        // with none get null options from `GetValueOrDefault`.
        var modifiers = await PreparationPrintingService.LoadSaleLineModifierNamesAsync(conn, scope.TenantId, lines.Select(l => l.Id), ct);
        // A null `IkramAmount` is passed as 0. The composer returns the label list together with a
        // flag telling whether it was cut short.
        var (labels, truncated) = SaleLabelComposer.Compose(lines.Select(l => new SaleLabelLine(
            l.ProductName, showVariant ? VariantLineNaming.Normalize(l.VariantName) : null,
            l.Quantity, l.LineTotal, l.IkramAmount ?? 0, l.Unit, l.UnitPrice,
            WithNote(modifiers.GetValueOrDefault(l.Id), l.Note))), settings.SaleLabelMode);
        // A blank completion time leaves `SoldAt` null, so the printed label shows no sale time.
        var soldAt = string.IsNullOrWhiteSpace(sale.CompletedAt)
            ? (DateTimeOffset?)null
            : DateTimeOffset.Parse(sale.CompletedAt, System.Globalization.CultureInfo.InvariantCulture);
        var header = await SaleLabelCompanyInfoStore.LoadAsync(conn, scope.TenantId, scope.BranchId, ct);
        // The QR value and caption are fixed at payload time from the saved QR content setting and
        // company info.
        var (qrValue, qrCaption) = SaleLabelCompanyInfoStore.ResolveQr(settings.SaleLabelQrContent, header, sale.Id, sale.DocumentNo);
        return new SaleLabelPayload(
            sale.Id, sale.DocumentNo, ResolveCustomerName(sale, settings.SelfServiceNameEnabled), OptionsFrom(settings),
            labels, truncated, soldAt, SaleLabelCompanyInfoStore.ResolveHeader(header), qrValue, qrCaption);
    }

    /// <summary>
    /// Satır notunu opsiyon listesinin sonuna "» " önekiyle ekler; not boşsa liste aynen döner.
    /// </summary>
    internal static IReadOnlyList<string>? WithNote(IReadOnlyList<string>? options, string? note) =>
        string.IsNullOrWhiteSpace(note) ? options : [..(options ?? []), "» " + note.Trim()];

    /// <summary>
    /// Müşteri adı: paket siparişi, masa hesabı, cari sırasıyla; hiçbiri yoksa self-servis ad
    /// açıksa satış notu.
    /// </summary>
    private static string? ResolveCustomerName(SaleRow sale, bool selfServiceNameEnabled)
    {
        // The first non-blank name wins, in this order: package order, restaurant check, customer
        // account.
        var namedCustomer = new[] { sale.PackageCustomerName, sale.CheckCustomerName, sale.CariName }
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
        if (namedCustomer is not null) return namedCustomer.Trim();
        // The sale note is used as a name only as a last resort and only when self-service naming
        // is on; otherwise null.
        return selfServiceNameEnabled && !string.IsNullOrWhiteSpace(sale.Note) ? sale.Note.Trim() : null;
    }

    /// <summary>
    /// Dapper target for `LoadSaleAsync`; property names match the column aliases in that query.
    /// </summary>
    internal sealed class SaleRow
    {
        public string Id { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string FiscalStatus { get; set; } = string.Empty;
        public string DocumentNo { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text and parsed in `BuildPayloadAsync`.
        /// </summary>
        public string? CompletedAt { get; set; }
        public string? Note { get; set; }
        public string? CariName { get; set; }
        public string? PackageCustomerName { get; set; }
        public string? CheckCustomerName { get; set; }
        public long? QueueNo { get; set; }
        public string? TableName { get; set; }
        public string? CheckId { get; set; }
    }

    /// <summary>
    /// Dapper target for the sale line query in `BuildPayloadAsync`.
    /// </summary>
    internal sealed class LineRow
    {
        public string Id { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public long Quantity { get; set; }
        public long LineTotal { get; set; }
        /// <summary>
        /// Nullable in the row and turned into 0 when the label line is built.
        /// </summary>
        public long? IkramAmount { get; set; }
        public string? Unit { get; set; }
        public long? UnitPrice { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Job fields `ProcessJobAsync` needs to decide, print and resume.
    /// </summary>
    private sealed class JobRow
    {
        public string Id { get; set; } = string.Empty;
        public string SaleId { get; set; } = string.Empty;
        public string PrinterProfileId { get; set; } = string.Empty;
        public string PrinterKind { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        /// <summary>
        /// Number of labels already printed; it is cast to int as the skip count when a job
        /// resumes.
        /// </summary>
        public long PrintedCount { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Attempts already used; compared with `MaxAttempts` after being incremented.
        /// </summary>
        public long Attempts { get; set; }
    }

    /// <summary>
    /// Dapper target for `GetStatusAsync`.
    /// </summary>
    private sealed class JobStatusRow
    {
        public string Id { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public long LabelCount { get; set; }
        public long PrintedCount { get; set; }
        public string? LastError { get; set; }
    }
}
