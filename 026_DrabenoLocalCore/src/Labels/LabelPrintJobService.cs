/*
 * Creates, lists, cancels, retries and runs queued batch label print jobs kept in label_print_jobs
 * and label_print_job_items, and also prints ad hoc labels outside the queue. CreateJobAsync
 * validates a request and inserts the job and its items in one transaction, using the idempotency
 * key as the job id, then writes that id to the queue signal so a worker can run ProcessJobAsync.
 * ProcessJobAsync marks the job PROCESSING, loads only PENDING items and sends them down the
 * receipt printer path, the A4 sheet path or the label printer path, where PrintManyAsync chooses
 * raw printer commands or the Windows driver renderer. FinishJobAsync or FailJobAsync then writes
 * the final status. Status updates during processing run outside any transaction, so an
 * interrupted job keeps its PRINTED items and resumes from the ones still PENDING;
 * RetryFailedAsync turns FAILED items back to PENDING and signals the job again.
 */
using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Drivers.LabelPrinter.WindowsDriver;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Labels.Rendering;
using Drabeno.LocalCore.Printing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Labels;

/// <summary>Toplu etiket yazdırma işlerini oluşturur ve arka plan işçisinde yürütür.</summary>
/// <remarks>
/// Etiket yazıcısının komut dili için bir komut üreticisi varsa etiketler ham komut olarak gönderilir; yoksa Windows sürücüsü
/// (GDI) yolu kullanılır. Fiş yazıcısı (<c>RECEIPT</c>) yolunda etiket fişin yazdırılabilir genişliğine göre ölçeklenip ESC/POS
/// raster olarak gönderilir. A4 sayfa işleri yalnız Windows sürücüsü yolunda, düzen profiline göre döşenerek basılır.
/// </remarks>
public sealed class LabelPrintJobService
{
    /// <summary>
    /// Produces a new connection for each operation; the methods here open, use and dispose their
    /// own connection, except LoadAdHocTargetAsync, which receives one from its caller.
    /// </summary>
    private readonly Drabeno.LocalCore.Data.IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies TimestampAsText so that timestamp columns come back as text under whichever SQL
    /// dialect is configured.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Single source of "now" for created_at, started_at and completed_at, and for the time part of
    /// item ULIDs.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Builds a device adapter from a PrinterDeviceConfig for the raw command and receipt paths;
    /// every print call creates, connects and disconnects its own adapter.
    /// </summary>
    private readonly IPrinterAdapterFactory _adapterFactory;
    private readonly IAppDataPaths _appDataPaths;           // ürün görseli + firma logo çözümleme kökleri
    /// <summary>
    /// Its Writer receives a job id only after the creating or retrying transaction has committed,
    /// so the reader never sees an id whose rows are not yet visible.
    /// </summary>
    private readonly LabelPrintJobQueueSignal _signal;
    private readonly ILogger<LabelPrintJobService> _logger;
    /// <summary>Fiş yazıcısı yolunda etiketin varsayılan render çözünürlüğü.</summary>
    private const int ReceiptLabelDpi = 203;
    /// <summary>Bir işte istenebilecek toplam etiket adedinin üst sınırı.</summary>
    public const int MaxCopiesPerJob = 20_000;
    /// <summary>58 mm termal fiş yazıcılarının yazdırılabilir genişliği (dot).</summary>
    private const int ReceiptPrintableWidthDots58mm = 384;
    /// <summary>80 mm termal fiş yazıcılarının yazdırılabilir genişliği (dot).</summary>
    private const int ReceiptPrintableWidthDots80mm = 576;

    public LabelPrintJobService(Drabeno.LocalCore.Data.IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        IPrinterAdapterFactory adapterFactory, IAppDataPaths appDataPaths,
        LabelPrintJobQueueSignal signal, ILogger<LabelPrintJobService> logger)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _adapterFactory = adapterFactory;
        _appDataPaths = appDataPaths;
        _signal = signal;
        _logger = logger;
    }

    /// <summary>Yeni bir etiket yazdırma kuyruk işi oluşturur; işçi sırayla işler.</summary>
    public async Task<(string JobId, bool Idempotent, string? Error, string? ErrorCode)> CreateJobAsync(
        AuthenticatedScope scope, CreateLabelPrintJobRequest request, string idempotencyKey, CancellationToken ct)
    {
        // Cheap request checks run before any database work, in this order: key format, non-empty
        // item list, positive copies, copy limit. The first failure is returned as a message plus
        // a machine-readable code, with an empty job id.
        if (!Ulid.IsValid(idempotencyKey))
        {
            return (string.Empty, false, "Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        }

        if (request.Items.Count == 0)
        {
            return (string.Empty, false, "En az bir ürün seçilmelidir.", "NO_ITEMS");
        }

        // Enumerable.Sum on int uses checked arithmetic, so a total that overflows throws
        // OverflowException here instead of wrapping to a small or negative number.
        var totalCopies = request.Items.Sum(i => i.RequestedCopies);
        // The Any check is still needed when the total is positive: items with 5 and -3 copies sum
        // to 2, which passes the first test, but the -3 entry is rejected here.
        if (totalCopies <= 0 || request.Items.Any(i => i.RequestedCopies <= 0))
        {
            return (string.Empty, false, "Her ürün için kopya sayısı en az 1 olmalıdır.", "INVALID_COPIES");
        }

        // The limit applies to the total over all items; for example, 150 items of 150 copies each
        // give 22,500 and are rejected.
        if (totalCopies > MaxCopiesPerJob)
        {
            return (string.Empty, false, $"Bu işlem toplam {totalCopies:N0} etiket oluşturacak; üst sınır {MaxCopiesPerJob:N0}.", "COPIES_LIMIT_EXCEEDED");
        }

        using var conn = _factory.Create();
        conn.Open();
        // Every check that reads the database and every insert share this transaction, so any
        // early rejection below undoes the job row along with the item rows.
        using var tx = conn.BeginTransaction();
        try
        {
            // Idempotency: aynı anahtar varsa mevcut işi döndür.
            var exists = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition("SELECT COUNT(*) FROM label_print_jobs WHERE id=@Id AND tenant_id=@TenantId", new { Id = idempotencyKey, scope.TenantId }, tx, cancellationToken: ct));
            // The job id equals the idempotency key, so a matching row for this tenant means the
            // same request was already accepted; the existing id is returned with Idempotent=true
            // and nothing is inserted or signalled again.
            if (exists != 0)
            {
                tx.Commit();
                return (idempotencyKey, true, null, null);
            }

            // A template qualifies only if it is active, not deleted, has no purpose set, and is
            // either branch-less (shared across the tenant) or belongs to the caller's branch.
            var template = await conn.QuerySingleOrDefaultAsync<(string Id, decimal WidthMm, decimal HeightMm)?>(new CommandDefinition(
                "SELECT id AS \"Id\", width_mm AS \"WidthMm\", height_mm AS \"HeightMm\" FROM label_templates\r\n" +
                " WHERE id=@TemplateId AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL AND is_active=1\r\n" +
                "   AND purpose IS NULL", new { TemplateId = request.TemplateId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

            if (template is null)
            {
                return Rollback(tx, (string.Empty, false, "Etiket şablonu bulunamadı veya pasif.", "LABEL_TEMPLATE_NOT_FOUND"));
            }

            // Yazıcı türü doğrulaması + türüne uygun profil kontrolü.
            if (request.PrinterKind is not ("LABEL" or "RECEIPT"))
            {
                // Only the two kinds LABEL and RECEIPT are accepted; each is checked against its
                // own profile table below.
                return Rollback(tx, (string.Empty, false, "Geçersiz yazıcı türü.", "INVALID_PRINTER_KIND"));
            }

            if (request.PrinterKind == "RECEIPT")
            {
                // Receipt printer profiles must belong to the caller's branch exactly, whereas
                // label printer profiles further down may also be branch-less.
                var receiptPrinterExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM printer_profiles\r\n" +
                    " WHERE id=@PrinterProfileId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active",
                    new { PrinterProfileId = request.PrinterProfileId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                if (receiptPrinterExists == 0)
                {
                    return Rollback(tx, (string.Empty, false, "Fiş yazıcı profili bulunamadı veya pasif.", "RECEIPT_PRINTER_NOT_FOUND"));
                }
                // A4 düzeni fiş yazıcısı rulosuna basılamaz; iş kuyruğa alınmadan reddedilir.
                if (request.JobType == "A4_SHEET")
                {
                    // The job type is checked only after the profile is confirmed, so an unknown
                    // receipt profile is reported before the A4 restriction.
                    return Rollback(tx, (string.Empty, false, "A4 sayfa baskısı fiş yazıcıda desteklenmez — sürekli rulo, çok etiketli sayfa döşemesine uygun değildir.", "A4_RECEIPT_UNSUPPORTED"));
                }
            }
            else
            {
                var labelPrinterExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM label_printer_profiles\r\n" +
                    " WHERE id=@PrinterProfileId AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL AND is_active=1",
                    new { PrinterProfileId = request.PrinterProfileId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                if (labelPrinterExists == 0)
                {
                    return Rollback(tx, (string.Empty, false, "Etiket yazıcı profili bulunamadı veya pasif.", "LABEL_PRINTER_NOT_FOUND"));
                }
            }

            // A4 sayfa işinde düzen profili zorunludur ve bu kiracıda aktif olmalıdır.
            if (request.JobType == "A4_SHEET")
            {
                // The layout profile is checked per tenant only, with no branch filter, unlike
                // templates and printer profiles.
                if (request.A4LayoutProfileId is null)
                {
                    return Rollback(tx, (string.Empty, false, "A4 sayfa işleri için a4LayoutProfileId zorunludur.", "A4_LAYOUT_REQUIRED"));
                }
                var a4LayoutExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM a4_layout_profiles WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL AND is_active=1",
                    new { Id = request.A4LayoutProfileId, scope.TenantId }, tx, cancellationToken: ct));
                if (a4LayoutExists == 0)
                {
                    return Rollback(tx, (string.Empty, false, "A4 düzen profili bulunamadı veya pasif.", "A4_LAYOUT_NOT_FOUND"));
                }
            }

            var now = _clock.GetUtcNow();
            // Reusing the key as the primary key is what makes the duplicate check above work: a
            // replayed request finds its own earlier row.
            var jobId = idempotencyKey;

            // The job starts as PENDING with zero completed and failed counts and row_version 1.
            // requested_item_count stores total copies, while the processing code later adds item
            // counts, not copies, to completed_count and failed_count.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO label_print_jobs\r\n" +
                " (id, tenant_id, branch_id, job_type, template_id, printer_profile_id, printer_kind, status,\r\n" +
                "  requested_item_count, completed_count, failed_count, idempotency_key, created_by, created_at, row_version,\r\n" +
                "  a4_layout_profile_id, a4_start_index)\r\n" +
                "VALUES\r\n" +
                " (@Id, @TenantId, @BranchId, @JobType, @TemplateId, @PrinterProfileId, @PrinterKind, 'PENDING',\r\n" +
                "  @RequestedItemCount, 0, 0, @IdempotencyKey, @CreatedBy, @Now, 1,\r\n" +
                "  @A4LayoutProfileId, @A4StartIndex)",
                new
                {
                    Id = jobId,
                    scope.TenantId,
                    scope.BranchId,
                    JobType = request.JobType,
                    TemplateId = request.TemplateId,
                    PrinterProfileId = request.PrinterProfileId,
                    PrinterKind = request.PrinterKind,
                    // İstenen toplam basım adedi.
                    RequestedItemCount = totalCopies,
                    IdempotencyKey = idempotencyKey,
                    CreatedBy = scope.UserId,
                    Now = now,
                    A4LayoutProfileId = request.A4LayoutProfileId,
                    A4StartIndex = request.A4StartIndex ?? 0,
                }, tx, cancellationToken: ct));

            // Items are checked one by one while the job row already exists inside the
            // transaction; an invalid expiry mode on any item rolls back the job and all items
            // inserted before it.
            foreach (var item in request.Items)
            {
                if (item.Batch?.ExpiryCalcMode is not null &&
                    !ExpiryCalculation.ValidModes.Contains(item.Batch.ExpiryCalcMode))
                {
                    return Rollback(tx, (string.Empty, false, "Geçersiz SKT hesaplama modu: " + item.Batch.ExpiryCalcMode, "INVALID_EXPIRY_CALC_MODE"));
                }

                // Dates are stored as yyyy-MM-dd text. Without a calculation mode, the manual
                // expiry date, if any, is stored unchanged as the expiry date.
                var manualExpiryStr = item.Batch?.ManualExpiryDate?.ToString("yyyy-MM-dd");

                string? computedExpiryStr = manualExpiryStr;
                if (item.Batch?.ExpiryCalcMode is not null)
                {
                    int? productDefaultShelfLifeDays = null;
                    // The product's default shelf life is read only for PRODUCT_DEFAULT mode and
                    // only when the item has a product; in every other case null is passed and
                    // ExpiryCalculation decides the result from the batch dates alone.
                    if (item.Batch.ExpiryCalcMode == "PRODUCT_DEFAULT" && item.ProductId is not null)
                    {
                        productDefaultShelfLifeDays = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                            "SELECT default_shelf_life_days FROM products WHERE id=@ProductId AND tenant_id=@TenantId",
                            new { ProductId = item.ProductId, scope.TenantId }, tx, cancellationToken: ct));
                    }

                    var computedExpiry = ExpiryCalculation.Calculate(
                        item.Batch.ExpiryCalcMode,
                        item.Batch.ManualExpiryDate,
                        item.Batch.ProductionDate,
                        item.Batch.PackagingDate,
                        item.Batch.ShelfLifeDaysOverride,
                        productDefaultShelfLifeDays);
                    // A calculation that returns null stores a null expiry even when a manual date
                    // was given, because this overwrites the manual value set above.
                    computedExpiryStr = computedExpiry?.ToString("yyyy-MM-dd");
                }

                // Each item starts PENDING with zero printed and failed copies and an empty JSON
                // object for resolved data; its id is a new ULID generated from the same timestamp
                // as the job.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO label_print_job_items\r\n" +
                    " (id, job_id, product_id, variant_id, requested_copies, printed_copies, failed_copies, resolved_data_json, status, created_at,\r\n" +
                    "  production_date, packaging_date, expiry_date, expiry_calc_mode, lot_number, batch_number,\r\n" +
                    "  net_weight_scaled, tare_weight_scaled, operator_name, batch_note)\r\n" +
                    "VALUES\r\n" +
                    " (@Id, @JobId, @ProductId, @VariantId, @RequestedCopies, 0, 0, '{}', 'PENDING', @Now,\r\n" +
                    "  @ProductionDate, @PackagingDate, @ExpiryDate, @ExpiryCalcMode, @LotNumber, @BatchNumber,\r\n" +
                    "  @NetWeightScaled, @TareWeightScaled, @OperatorName, @BatchNote)",
                    new
                    {
                        Id = Ulid.NewUlid(now),
                        JobId = jobId,
                        ProductId = item.ProductId,
                        VariantId = item.VariantId,
                        RequestedCopies = item.RequestedCopies,
                        Now = now,
                        ProductionDate = item.Batch?.ProductionDate?.ToString("yyyy-MM-dd"),
                        PackagingDate = item.Batch?.PackagingDate?.ToString("yyyy-MM-dd"),
                        ExpiryDate = computedExpiryStr,
                        ExpiryCalcMode = item.Batch?.ExpiryCalcMode,
                        LotNumber = item.Batch?.LotNumber,
                        BatchNumber = item.Batch?.BatchNumber,
                        NetWeightScaled = item.Batch?.NetWeightScaled,
                        TareWeightScaled = item.Batch?.TareWeightScaled,
                        OperatorName = item.Batch?.OperatorName,
                        BatchNote = item.Batch?.BatchNote,
                    }, tx, cancellationToken: ct));
            }

            // Commit comes before the signal, so the worker can never pick up an id whose rows are
            // still uncommitted.
            tx.Commit();

            // İşçiyi sinyallendir — iş beklemeden işlenmeye başlansın.
            await _signal.Writer.WriteAsync(jobId, ct);
            return (jobId, false, null, null);
        }
        catch
        {
            // Any exception, including cancellation during a database call, undoes the whole
            // transaction and is rethrown to the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Transaction'ı geri alıp verilen değeri döndürür — <see cref="CreateJobAsync"/> erken dönüşleri için.</summary>
    private static T Rollback<T>(IDbTransaction tx, T value)
    {
        // Used in expressions like return Rollback(tx, result) so that each early exit in
        // CreateJobAsync undoes the transaction and returns its error tuple in one line.
        tx.Rollback();
        return value;
    }

    /// <summary>Şubenin son 200 işini listeler.</summary>
    public async Task<IReadOnlyList<object>> ListJobsAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Limited to the caller's tenant and branch, newest first, and capped at 200 rows; older
        // jobs are not reachable through this list.
        var rows = await conn.QueryAsync<LabelPrintJobRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", branch_id AS \"BranchId\", job_type AS \"JobType\", template_id AS \"TemplateId\",\r\n" +
            $"       printer_profile_id AS \"PrinterProfileId\", printer_kind AS \"PrinterKind\", status AS \"Status\",\r\n" +
            $"       requested_item_count AS \"RequestedItemCount\", completed_count AS \"CompletedCount\", failed_count AS \"FailedCount\",\r\n" +
            $"       created_by AS \"CreatedBy\", {_dialect.TimestampAsText("created_at")} AS \"CreatedAt\", {_dialect.TimestampAsText("started_at")} AS \"StartedAt\",\r\n" +
            $"       {_dialect.TimestampAsText("completed_at")} AS \"CompletedAt\", error_summary AS \"ErrorSummary\", row_version AS \"RowVersion\"\r\n" +
            $"  FROM label_print_jobs\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId\r\n ORDER BY created_at DESC\r\n LIMIT 200",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // ToSummary projects each row into an anonymous object, which keeps the response shape
        // separate from the row type.
        return rows.Select(ToSummary).ToList();
    }

    /// <summary>İşin özet bilgisi + her kalemin durumu.</summary>
    public async Task<object?> GetJobAsync(AuthenticatedScope scope, string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The lookup is limited to tenant and branch, so a job from another branch returns null
        // just like a job that does not exist.
        var job = await FindJobAsync(conn, null, scope, jobId, ct);
        if (job is null)
        {
            return null;
        }

        // The items query filters by job id only; this is safe because the job was already
        // confirmed to belong to the caller's scope.
        var items = await conn.QueryAsync<LabelPrintJobItemRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", job_id AS \"JobId\", product_id AS \"ProductId\", variant_id AS \"VariantId\",\r\n" +
            $"       requested_copies AS \"RequestedCopies\", printed_copies AS \"PrintedCopies\", failed_copies AS \"FailedCopies\",\r\n" +
            $"       status AS \"Status\", error AS \"Error\",\r\n" +
            $"       {_dialect.TimestampAsText("production_date")} AS \"ProductionDate\", {_dialect.TimestampAsText("packaging_date")} AS \"PackagingDate\", {_dialect.TimestampAsText("expiry_date")} AS \"ExpiryDate\",\r\n" +
            $"       expiry_calc_mode AS \"ExpiryCalcMode\", lot_number AS \"LotNumber\", batch_number AS \"BatchNumber\",\r\n" +
            $"       net_weight_scaled AS \"NetWeightScaled\", tare_weight_scaled AS \"TareWeightScaled\",\r\n" +
            $"       operator_name AS \"OperatorName\", batch_note AS \"BatchNote\"\r\n" +
            $"  FROM label_print_job_items WHERE job_id=@JobId",
            new { JobId = jobId }, cancellationToken: ct));

        // Returns the job summary plus every item regardless of status, with batch fields such as
        // dates, lot, weights and operator.
        return new
        {
            job = ToSummary(job),
            items = items.Select(i => new { i.Id, i.ProductId, i.VariantId, i.RequestedCopies, i.PrintedCopies, i.FailedCopies, i.Status, i.Error, i.ProductionDate, i.PackagingDate, i.ExpiryDate, i.ExpiryCalcMode, i.LotNumber, i.BatchNumber, i.NetWeightScaled, i.TareWeightScaled, i.OperatorName, i.BatchNote }),
        };
    }

    /// <summary>Bekleyen / işlenmekte olan işleri oluşturma sırasına göre.</summary>
    public async Task<IReadOnlyList<string>> GetPendingJobIdsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Covers all tenants and includes PROCESSING, so a job left mid-run when the process
        // stopped is picked up again, oldest first.
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM label_print_jobs WHERE status IN ('PENDING','PROCESSING') ORDER BY created_at", cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>Yalnız PENDING durumdaki işi iptal eder (PROCESSING/terminal durumdaki iş iptal edilemez).</summary>
    public async Task<bool> CancelJobAsync(AuthenticatedScope scope, string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The status='PENDING' condition inside the UPDATE makes cancelling atomic with respect to
        // the worker: once ProcessJobAsync has set PROCESSING, this matches zero rows and the
        // method returns false.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_print_jobs SET status='CANCELLED', completed_at=@Now, row_version=row_version + 1\r\n" +
            " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='PENDING'",
            new { Id = jobId, scope.TenantId, scope.BranchId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
        // False covers every non-match: unknown id, another branch, or a job that is no longer
        // PENDING.
        return affected > 0;
    }

    /// <summary>FAILED / PARTIAL işin başarısız kalemlerini PENDING'e geri çekip işi yeniden kuyruğa sokar.</summary>
    public async Task<bool> RetryFailedAsync(AuthenticatedScope scope, string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The lookup runs inside the transaction and is limited to the caller's tenant and
            // branch; only jobs that ended FAILED or PARTIAL can be retried.
            var job = await FindJobAsync(conn, tx, scope, jobId, ct);
            if (job is null || job.Status is not ("FAILED" or "PARTIAL"))
            {
                tx.Rollback();
                return false;
            }

            // Only FAILED items are reset; PRINTED items keep their status, so the rerun prints
            // just the failures. A job failed through FailJobAsync keeps its items PENDING, so
            // here zero rows match and the retry is refused.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE label_print_job_items SET status='PENDING', error=NULL WHERE job_id=@JobId AND status='FAILED'",
                new { JobId = jobId }, tx, cancellationToken: ct));
            if (affected == 0)
            {
                tx.Rollback();
                return false;
            }

            // failed_count is reset to 0 but completed_count is kept, so FinishJobAsync's additive
            // update on the rerun builds on earlier successes; for example, 3 completed and 2
            // failed, then both retried successfully, gives 5 completed and 0 failed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE label_print_jobs\r\n   SET status='PENDING', failed_count=0, error_summary=NULL, completed_at=NULL, row_version=row_version + 1\r\n WHERE id=@Id",
                new { Id = jobId }, tx, cancellationToken: ct));

            tx.Commit();
            // The signal is written after commit so that the worker sees the reset items.
            await _signal.Writer.WriteAsync(jobId, ct);
            return true;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Tek bir işi uçtan uca yürütür: bekleyen kalemleri çözümler ve yazıcı türüne göre (fiş yazıcısı, etiket yazıcısı, A4 sayfa) basar.
    /// </summary>
    public async Task ProcessJobAsync(string jobId, CancellationToken ct)
    {
        // Runs on one connection with no transaction, so every item status written below stays in
        // place even if the job later throws or is cancelled.
        using var conn = _factory.Create();
        conn.Open();

        // PROCESSING durumunda kalmış bir iş (ör. süreç yarıda kapandıysa) de yeniden ele alınır.
        var job = await conn.QuerySingleOrDefaultAsync<LabelPrintJobRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", branch_id AS \"BranchId\", job_type AS \"JobType\",\r\n" +
            $"       template_id AS \"TemplateId\", printer_profile_id AS \"PrinterProfileId\", printer_kind AS \"PrinterKind\", status AS \"Status\",\r\n" +
            $"       requested_item_count AS \"RequestedItemCount\", completed_count AS \"CompletedCount\", failed_count AS \"FailedCount\",\r\n" +
            $"       created_by AS \"CreatedBy\", {_dialect.TimestampAsText("created_at")} AS \"CreatedAt\", {_dialect.TimestampAsText("started_at")} AS \"StartedAt\",\r\n" +
            $"       {_dialect.TimestampAsText("completed_at")} AS \"CompletedAt\", error_summary AS \"ErrorSummary\", row_version AS \"RowVersion\",\r\n" +
            $"       a4_layout_profile_id AS \"A4LayoutProfileId\", a4_start_index AS \"A4StartIndex\"\r\n" +
            $"  FROM label_print_jobs WHERE id=@Id",
            new { Id = jobId }, cancellationToken: ct));

        // Jobs that were cancelled or have already finished are skipped without any change;
        // PROCESSING is accepted so that an interrupted run can resume.
        if (job is null || job.Status is not ("PENDING" or "PROCESSING"))
        {
            return;
        }

        // The job row selected above has no tenant column, so the tenant is read separately; it is
        // needed for the worker scope and the shelf label update, and a null value aborts
        // processing with an exception.
        var tenantId = await conn.ExecuteScalarAsync<string?>(
            "SELECT tenant_id FROM label_print_jobs WHERE id=@Id", new { Id = jobId })
            ?? throw new InvalidOperationException($"label_print_jobs.tenant_id NULL olamaz (jobId={jobId}).");

        var now = _clock.GetUtcNow();
        // COALESCE keeps the first start time when a PROCESSING job is resumed, instead of
        // replacing it with the resume time.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_print_jobs SET status='PROCESSING', started_at=COALESCE(started_at, @Now) WHERE id=@Id",
            new { Id = jobId, Now = now }, cancellationToken: ct));

        // The template is checked by id only; failure is reported below, together with the printer
        // check, for whichever path applies.
        var templateExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM label_templates WHERE id=@TemplateId", new { TemplateId = job.TemplateId }, cancellationToken: ct));

        // The worker has no request scope, so one is rebuilt from the job's branch and creator and
        // the looked-up tenant, with the two middle values set to empty strings.
        var scope = new AuthenticatedScope(tenantId, job.BranchId, string.Empty, string.Empty, job.CreatedBy);
        // Only PENDING items are loaded, which makes a resume or a retry skip items that are
        // already PRINTED.
        var items = (await conn.QueryAsync<LabelPrintJobItemRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", job_id AS \"JobId\", product_id AS \"ProductId\", variant_id AS \"VariantId\", requested_copies AS \"RequestedCopies\" FROM label_print_job_items WHERE job_id=@JobId AND status='PENDING'",
            new { JobId = jobId }, cancellationToken: ct))).ToList();

        // The receipt path maps the general printer profile into a receipt profile and device
        // config once, then reuses them for every item through the printOne callback.
        if (job.PrinterKind == "RECEIPT")
        {
            var receiptPrinter = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow?>(new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.id=@PrinterProfileId AND p.deleted_at IS NULL",
                new { job.PrinterProfileId }, cancellationToken: ct));

            // A template or printer that has disappeared since creation fails the whole job with
            // one summary message; item rows are left untouched.
            if (templateExists == 0 || receiptPrinter is null)
            {
                await FailJobAsync(conn, jobId, "Şablon veya yazıcı profili artık mevcut değil.", now, ct);
                return;
            }

            var receiptProfile = Drabeno.LocalCore.Printing.PrinterProfileMapper.ToReceiptProfile(receiptPrinter);
            var receiptConfig = Drabeno.LocalCore.Printing.PrinterProfileMapper.ToDeviceConfig(receiptPrinter);
            var (receiptCompleted, receiptFailed) = await PrintItemsAsync(conn, jobId, job, scope, items, tenantId, now,
                (document, copies, itemCt) => PrintOneToReceiptAsync(document, receiptProfile, receiptConfig, copies, itemCt), ct);
            await FinishJobAsync(conn, jobId, receiptCompleted, receiptFailed, now, ct);
            return;
        }

        // Label printer profiles are loaded by id alone, without a deleted_at filter.
        var printer = await conn.QuerySingleOrDefaultAsync<LabelPrinterProfileRow?>(new CommandDefinition(
            LabelPrinterSelectSql(_dialect) + " WHERE id=@PrinterProfileId", new { job.PrinterProfileId }, cancellationToken: ct));

        if (templateExists == 0 || printer is null)
        {
            await FailJobAsync(conn, jobId, "Şablon veya yazıcı profili artık mevcut değil.", now, ct);
            return;
        }

        // The resolved command language decides everything further down: whether a raw command
        // builder exists (raw path) or not (Windows driver path), and whether A4 sheets are
        // allowed.
        var (language, _) = LabelPrinterCapabilityResolver.Resolve(printer.CommandLanguage, printer.WindowsPrinterName, printer.DriverName);
        // A4 sheets take their own flow because all copies of all items are tiled onto one page
        // and printed in a single call, not item by item.
        if (job.JobType == "A4_SHEET")
        {
            await ProcessA4SheetJobAsync(conn, jobId, job, printer, language, scope, items, now, ct);
            return;
        }
        // The label path sends one item at a time, and PrintManyAsync passes the requested copies
        // through to the printer.
        var (completed, failed) = await PrintItemsAsync(conn, jobId, job, scope, items, tenantId, now,
            (document, copies, itemCt) => PrintOneAsync(document, printer, language, copies, itemCt), ct);
        await FinishJobAsync(conn, jobId, completed, failed, now, ct);
    }

    /// <summary>
    /// Bir işin kalemlerini sırayla çözümleyip basar; raf fiyatı güncelleme işlerinde başarıyla basılan ürünün raf etiketi durumu
    /// "etiket gerekmiyor" olarak işaretlenir. A4 sayfa işleri kendi akışını kullanır (bkz. <see cref="ProcessA4SheetJobAsync"/>).
    /// </summary>
    private async Task<(int Completed, int Failed)> PrintItemsAsync(System.Data.IDbConnection conn, string jobId, LabelPrintJobRow job, AuthenticatedScope scope,
        IReadOnlyList<LabelPrintJobItemRow> items, string tenantId, DateTimeOffset now,
        Func<Drabeno.DeviceSdk.Labels.ResolvedLabelDocument, int, CancellationToken, Task<GdiLabelPrintResult>> printOne, CancellationToken ct)
    {
        // Items are printed in the order the query returns them, each with its own call to
        // printOne. Completed and failed count items, not copies; an item with 10 copies adds 1 to
        // one of the counters.
        var completed = 0;
        var failed = 0;
        foreach (var item in items)
        {
            // This check sits outside the try, so a cancellation noticed here leaves the loop and
            // propagates, leaving the job PROCESSING for a later resume. A cancellation exception
            // thrown inside the try is caught below and marks that item FAILED.
            ct.ThrowIfCancellationRequested();
            try
            {
                // A null document is turned into an exception, so it reaches the catch below and
                // the item is marked FAILED with the message "Şablon bulunamadı.".
                var document = await LabelDocumentResolver.ResolveByTemplateIdAsync(
                    conn, null, scope, job.TemplateId, item.ProductId, item.VariantId, now, ct, _appDataPaths)
                    ?? throw new InvalidOperationException("Şablon bulunamadı.");

                var result = await printOne(document, item.RequestedCopies, ct);

                if (result.Success)
                {
                    // A success records all requested copies as printed; the result does not
                    // report partial copy counts.
                    await conn.ExecuteAsync("UPDATE label_print_job_items SET status='PRINTED', printed_copies=@Copies WHERE id=@Id",
                        new { Id = item.Id, Copies = item.RequestedCopies });
                    completed++;

                    // Only SHELF_PRICE_UPDATE jobs with a product clear the shelf label flag; the
                    // update is scoped by tenant, branch and product, and it also records this job
                    // and the print time.
                    if (job.JobType == "SHELF_PRICE_UPDATE" && item.ProductId is not null)
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE shelf_label_status\r\n" +
                            "   SET label_required=@LabelRequired, last_printed_at=@Now, last_print_job_id=@JobId, updated_at=@Now\r\n" +
                            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND product_id=@ProductId",
                            new { LabelRequired = false, Now = now, JobId = jobId, TenantId = tenantId, BranchId = job.BranchId, ProductId = item.ProductId }, cancellationToken: ct));
                    }
                }
                else
                {
                    // A print attempt that returns a failure result records the printer's error
                    // message on the item and counts all of its copies as failed.
                    await conn.ExecuteAsync("UPDATE label_print_job_items SET status='FAILED', failed_copies=@Copies, error=@Error WHERE id=@Id",
                        new { Id = item.Id, Copies = item.RequestedCopies, Error = result.ErrorMessage });
                    failed++;
                    _logger.LogWarning("Etiket öğesi yazdırılamadı. jobId={JobId} itemId={ItemId} error={Error}", jobId, item.Id, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, including resolver failures, are recorded on the item so
                // that one bad item does not stop the rest of the job.
                await conn.ExecuteAsync("UPDATE label_print_job_items SET status='FAILED', failed_copies=@Copies, error=@Error WHERE id=@Id",
                    new { Id = item.Id, Copies = item.RequestedCopies, Error = ex.Message });
                failed++;
                _logger.LogError(ex, "Etiket öğesi işlenirken beklenmeyen hata. jobId={JobId} itemId={ItemId}", jobId, item.Id);
            }
        }

        return (completed, failed);
    }

    private async Task FinishJobAsync(System.Data.IDbConnection conn, string jobId, int completed, int failed, DateTimeOffset now, CancellationToken ct)
    {
        // The status is chosen from this run's counts: 4 completed and 0 failed gives COMPLETED, 0
        // and 3 gives FAILED, 4 and 1 gives PARTIAL. An empty run (0 and 0) gives COMPLETED.
        var finalStatus = failed == 0 ? "COMPLETED" : (completed == 0 ? "FAILED" : "PARTIAL");
        // The counts are added to the stored values rather than overwriting them, which keeps
        // earlier successes after a retry; row_version is bumped on every final write.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_print_jobs\r\n   SET status=@Status, completed_count=completed_count + @Completed, failed_count=failed_count + @Failed,\r\n       completed_at=@Now, row_version=row_version + 1\r\n" +
            " WHERE id=@Id",
            new { Id = jobId, Status = finalStatus, Completed = completed, Failed = failed, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Çok etiketli A4 sayfa işi: her kalemin kopyaları düzen profilindeki hücrelere döşenip tek sayfa olarak Windows sürücüsü (GDI)
    /// yolundan basılır. Ham komut dili yazıcılarında A4 sayfa kavramı olmadığından iş bu durumda hatayla sonlanır.
    /// </summary>
    private async Task ProcessA4SheetJobAsync(System.Data.IDbConnection conn, string jobId, LabelPrintJobRow job, LabelPrinterProfileRow printer,
        Drabeno.Drivers.LabelPrinter.RawCommand.LabelCommandLanguage language, AuthenticatedScope scope,
        IReadOnlyList<LabelPrintJobItemRow> items, DateTimeOffset now, CancellationToken ct)
    {
        // A non-null builder means the printer is driven by raw commands, and that path is
        // refused; only the Windows driver path can render a full page.
        var builder = LabelPrinterCapabilityResolver.CreateBuilder(language);
        // A4 sayfa düzeni yalnız Windows sürücüsü yolunda desteklenir.
        if (builder is not null)
        {
            await FailJobAsync(conn, jobId, "A4 sayfa baskısı yalnızca Windows Sürücüsü modunda desteklenir (ham komut dili termal yazıcılarında A4 sayfa kavramı yoktur).", now, ct);
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            await FailJobAsync(conn, jobId, "A4 sayfa render motoru yalnızca Windows'ta çalışır.", now, ct);
            return;
        }

        // The layout id was checked at creation time, but it is checked again here because the
        // column is nullable.
        if (job.A4LayoutProfileId is null)
        {
            await FailJobAsync(conn, jobId, "A4 düzen profili belirtilmemiş.", now, ct);
            return;
        }

        // Soft-deleted layouts are excluded, but inactive ones still load, which differs from the
        // is_active=1 check done at creation.
        var layoutRow = await conn.QuerySingleOrDefaultAsync<A4LayoutProfileDbRow?>(new CommandDefinition(
            "SELECT page_width_mm AS \"PageWidthMm\", page_height_mm AS \"PageHeightMm\",\r\n" +
            "       margin_top_mm AS \"MarginTopMm\", margin_bottom_mm AS \"MarginBottomMm\",\r\n" +
            "       margin_left_mm AS \"MarginLeftMm\", margin_right_mm AS \"MarginRightMm\",\r\n" +
            "       rows AS \"Rows\", columns AS \"Columns\", h_gap_mm AS \"HGapMm\", v_gap_mm AS \"VGapMm\"\r\n" +
            "  FROM a4_layout_profiles WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = job.A4LayoutProfileId, TenantId = scope.TenantId }, cancellationToken: ct));

        if (layoutRow is null)
        {
            await FailJobAsync(conn, jobId, "A4 düzen profili artık mevcut değil.", now, ct);
            return;
        }

        // The database row is copied field by field into the SDK layout type that ComputeCells
        // expects.
        var layout = new Drabeno.DeviceSdk.Labels.A4LayoutResolver.A4LayoutProfile(
            layoutRow.PageWidthMm, layoutRow.PageHeightMm, layoutRow.MarginTopMm, layoutRow.MarginBottomMm,
            layoutRow.MarginLeftMm, layoutRow.MarginRightMm, layoutRow.Rows, layoutRow.Columns, layoutRow.HGapMm, layoutRow.VGapMm);

        // Her çözümlenen kalemin her kopyası sayfada bir hücre olur.
        var units = new List<(LabelPrintJobItemRow Item, Drabeno.DeviceSdk.Labels.ResolvedLabelDocument Document)>();
        // failed counts items that could not be resolved; units holds one entry per copy, so an
        // item with 3 copies adds 3 units that share the same document.
        var failed = 0;
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            Drabeno.DeviceSdk.Labels.ResolvedLabelDocument? document = null;
            try
            {
                // Unlike PrintItemsAsync, resolution errors are logged and swallowed; a null
                // document then takes the same FAILED branch as a template that was not found.
                document = await LabelDocumentResolver.ResolveByTemplateIdAsync(
                    conn, null, scope, job.TemplateId, item.ProductId, item.VariantId, now, ct, _appDataPaths);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A4 öğesi çözümlenirken beklenmeyen hata. jobId={JobId} itemId={ItemId}", jobId, item.Id);
            }

            if (document is null)
            {
                // Unresolvable items are marked FAILED with every requested copy counted, and they
                // get no cells on the sheet.
                await conn.ExecuteAsync("UPDATE label_print_job_items SET status='FAILED', failed_copies=@Copies, error=@Error WHERE id=@Id",
                    new { Id = item.Id, Copies = item.RequestedCopies, Error = "Şablon bulunamadı." });
                failed++;
            }
            else
            {
                for (var k = 0; k < item.RequestedCopies; k++)
                {
                    units.Add((item, document));
                }
            }
        }

        var completed = 0;
        // With no resolved units, nothing is printed and the final status depends only on failed:
        // zero items give COMPLETED, while only unresolved items give FAILED.
        if (units.Count > 0)
        {
            // Cells are computed from the start index so that a partly used sheet can be
            // continued; for example, a start index of 5 puts the first unit in the sixth
            // position.
            var cells = Drabeno.DeviceSdk.Labels.A4LayoutResolver.ComputeCells(layout, job.A4StartIndex ?? 0, units.Count);
            // Zip pairs units with cells by position and stops at the shorter of the two
            // sequences.
            var tiles = units.Zip(cells, (u, cell) => (Document: u.Document, Cell: cell)).ToList();

            // The whole sheet is a single print call, so its one result decides the outcome for
            // every resolved item together.
            var printResult = await PrintSheetViaGdiAsync(tiles, printer.WindowsPrinterName ?? string.Empty, layout.PageWidthMm, layout.PageHeightMm, ct);

            // Grouping by item gives one status update per item, not per copy; each group holds
            // the same row instance, so the copies of one item always fall into the same group.
            foreach (var group in units.GroupBy(u => u.Item))
            {
                var item = group.Key;
                if (printResult.Success)
                {
                    await conn.ExecuteAsync("UPDATE label_print_job_items SET status='PRINTED', printed_copies=@Copies WHERE id=@Id",
                        new { Id = item.Id, Copies = item.RequestedCopies });
                    completed++;
                }
                else
                {
                    await conn.ExecuteAsync("UPDATE label_print_job_items SET status='FAILED', failed_copies=@Copies, error=@Error WHERE id=@Id",
                        new { Id = item.Id, Copies = item.RequestedCopies, Error = printResult.ErrorMessage });
                    failed++;
                    _logger.LogWarning("A4 sayfası yazdırılamadı. jobId={JobId} error={Error}", jobId, printResult.ErrorMessage);
                }
            }
        }

        // This repeats the rules of FinishJobAsync: counts are added to the stored values and
        // completed_at and row_version are set the same way.
        var finalStatus = failed == 0 ? "COMPLETED" : (completed == 0 ? "FAILED" : "PARTIAL");
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_print_jobs\r\n   SET status=@Status, completed_count=completed_count + @Completed, failed_count=failed_count + @Failed,\r\n       completed_at=@Now, row_version=row_version + 1\r\n" +
            " WHERE id=@Id",
            new { Id = jobId, Status = finalStatus, Completed = completed, Failed = failed, Now = now }, cancellationToken: ct));
    }

    /// <summary>Döşenmiş hücreleri tek bir sayfa olarak Windows sürücüsü (GDI) üzerinden basar.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private Task<GdiLabelPrintResult> PrintSheetViaGdiAsync(IReadOnlyList<(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument Document, Drabeno.DeviceSdk.Labels.A4LayoutResolver.TileCell Cell)> tiles,
        string windowsPrinterName, decimal pageWidthMm, decimal pageHeightMm, CancellationToken ct)
    {
        // The renderer is given the product image, tenant logo and label asset directories so that
        // the templates' image references can be found.
        var renderer = new GdiLabelRenderer(_appDataPaths.ProductImagesDirectory, _appDataPaths.TenantLogoDirectory, _appDataPaths.LabelAssetsDirectory);
        // Rendering and spooling are synchronous calls, so they run on the thread pool; the token
        // only prevents the work from starting, it cannot stop it once running.
        return Task.Run(() => renderer.PrintSheet(tiles, windowsPrinterName, pageWidthMm, pageHeightMm), ct);
    }

    /// <summary>Tek bir belgeyi etiket yazıcısına basar (bkz. <see cref="PrintManyAsync"/>).</summary>
    private async Task<GdiLabelPrintResult> PrintOneAsync(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document, LabelPrinterProfileRow printer,
        Drabeno.Drivers.LabelPrinter.RawCommand.LabelCommandLanguage language, int copies, CancellationToken ct)
        => await PrintManyAsync(new[] { document }, printer, language, copies, ct);

    /// <summary>
    /// Belgeleri etiket yazıcısına tek seferde basar. Komut dili için üretici yoksa Windows sürücüsü (GDI) yolu kullanılır; varsa
    /// tüm belgelerin komutları birleştirilip tek bağlantı üzerinden gönderilir.
    /// </summary>
    private async Task<GdiLabelPrintResult> PrintManyAsync(IReadOnlyList<Drabeno.DeviceSdk.Labels.ResolvedLabelDocument> documents, LabelPrinterProfileRow printer,
        Drabeno.Drivers.LabelPrinter.RawCommand.LabelCommandLanguage language, int copies, CancellationToken ct, bool forcePortrait = false, bool centerOnPage = false)
    {
        // A null builder means the command language has no raw generator, which sends the
        // documents to the Windows driver renderer instead.
        var builder = LabelPrinterCapabilityResolver.CreateBuilder(language);
        if (builder is null)
        {
            if (!OperatingSystem.IsWindows())
            {
                return new GdiLabelPrintResult(false, "Windows Driver render motoru yalnızca Windows'ta çalışır.");
            }
            return await PrintViaGdiAsync(documents, printer, copies, ct, forcePortrait, centerOnPage);
        }

        // Copies go into the builder options, so on the raw path the printer itself repeats the
        // labels and the bytes are sent once.
        var options = new Drabeno.Drivers.LabelPrinter.RawCommand.RawCommandPrinterOptions(printer.Dpi, printer.SensorType, printer.GapMm, printer.GapOffsetMm,
            printer.PrintDensity, printer.PrintSpeed, printer.FeedAfterPrintMm, copies);
        // One document is built directly; several documents have their command bytes joined in
        // order into one buffer.
        var bytes = documents.Count == 1
            ? builder.Build(documents[0], options)
            : documents.SelectMany(document => builder.Build(document, options)).ToArray();

        // Only NETWORK_TCP and USB_DIRECT are mapped explicitly; any other value, including null,
        // falls back to the Windows spooler.
        var connectionType = printer.ConnectionType switch
        {
            "NETWORK_TCP" => PrinterConnectionType.NetworkTcp,
            "USB_DIRECT" => PrinterConnectionType.UsbDirect,
            _ => PrinterConnectionType.WindowsSpooler,
        };
        // The port falls back to 9100 when the profile has no network port; the other numeric
        // arguments are passed as they stand.
        var config = new PrinterDeviceConfig(connectionType, printer.WindowsPrinterName, printer.UsbVendorId, printer.UsbProductId,
            0, null, printer.NetworkHost, printer.NetworkPort ?? 9100, 3000, 10000);

        var adapter = _adapterFactory.Create(config);
        var connect = await adapter.ConnectAsync(ct);
        // A failed connect returns the adapter's user-facing message; disconnect is only attempted
        // once the connection has succeeded.
        if (!connect.IsSuccess)
        {
            return new GdiLabelPrintResult(false, connect.Error.UserMessage);
        }

        try
        {
            var send = await adapter.SendAsync(bytes, ct);
            // A send that does not throw but reports nothing sent becomes a failed result with a
            // fixed message.
            return send.Sent
                ? new GdiLabelPrintResult(true, null)
                : new GdiLabelPrintResult(false, "Etiket yazıcıya gönderilemedi.");
        }
        finally
        {
            // Disconnect runs whether the send succeeded, returned unsent or threw.
            await adapter.DisconnectAsync(ct);
        }
    }

    /// <summary>
    /// Windows sürücüsü (GDI) yolu: belgeleri yazıcı profilindeki ofset/ölçek/ayna/döndürme ayarlarıyla basar; sayfa geometrisini ve
    /// sürücü kâğıdı ile şablon boyutu arasındaki uyumsuzluğu loglar.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private Task<GdiLabelPrintResult> PrintViaGdiAsync(IReadOnlyList<Drabeno.DeviceSdk.Labels.ResolvedLabelDocument> documents, LabelPrinterProfileRow printer, int copies, CancellationToken ct,
        bool forcePortrait = false, bool centerOnPage = false)
    {
        var renderer = new GdiLabelRenderer(_appDataPaths.ProductImagesDirectory, _appDataPaths.TenantLogoDirectory, _appDataPaths.LabelAssetsDirectory);
        return Task.Run(() =>
        {
            // Only the first document's size and DPI are used for the log entries and the media
            // check, even when documents of different sizes are printed together.
            var doc = documents[0];
            var windowsPrinterName = printer.WindowsPrinterName ?? string.Empty;
            // Millimetres are converted to dots at the document DPI: a 50 mm label at 203 DPI
            // gives 50 / 25.4 × 203 ≈ 399.6, rounded to 400.
            var widthDots = (int)Math.Round((double)doc.WidthMm / 25.4 * doc.Dpi);
            var heightDots = (int)Math.Round((double)doc.HeightMm / 25.4 * doc.Dpi);

            _logger.LogInformation(
                "LABEL_PRINT_START printer={Printer} templateMm={TemplateW}x{TemplateH} dpi={Dpi} renderDots={WidthDots}x{HeightDots} copies={Copies} labels={Labels} renderMode=WINDOWS_DRIVER",
                windowsPrinterName, doc.WidthMm, doc.HeightMm, doc.Dpi, widthDots, heightDots, copies, documents.Count);

            // All documents and copies go to the renderer in one call, together with the profile's
            // offset, scale, mirror and rotation calibration; forcePortrait is passed in two
            // argument positions.
            var result = renderer.PrintMany(documents, windowsPrinterName, printer.OffsetXMm, printer.OffsetYMm, printer.ScaleX, printer.ScaleY,
                printer.Mirror, printer.Rotate180, copies, null, forcePortrait, centerOnPage, forcePortrait);

            // Page geometry is present only when the renderer reports it; the geometry log and the
            // media mismatch check both depend on it.
            if (result.Page is not null)
            {
                _logger.LogInformation(
                    "LABEL_PAGE_GEOMETRY printer={Printer} driverPageMm={PageW:0.0}x{PageH:0.0} hardMarginXMm={HardMarginX:0.0} templateWidthMm={TemplateW} centerShiftMm={Shift:0.0} driverForm={DriverForm}",
                    windowsPrinterName, result.Page.PageWidthMm, result.Page.PageHeightMm, result.Page.HardMarginXMm, doc.WidthMm, result.Page.CenterShiftMm, result.Page.DriverFormName ?? "-");

                var media = LabelMediaDiagnostics.Evaluate(
                    (double)doc.WidthMm, (double)doc.HeightMm, doc.Dpi,
                    true, (double)result.Page.PageWidthMm, (double)result.Page.PageHeightMm, null, result.Page.DriverFormName, forcePortrait);
                // A mismatch between the driver's paper size and the template size is only logged
                // as a warning and does not change the print result.
                if (media.MediaMismatch)
                {
                    _logger.LogWarning(
                        "LABEL_MEDIA_MISMATCH printer={Printer} driverPaperMm={DriverW:0.0}x{DriverH:0.0} templateMm={TemplateW}x{TemplateH}",
                        windowsPrinterName, result.Page.PageWidthMm, result.Page.PageHeightMm, doc.WidthMm, doc.HeightMm);
                }
            }

            if (result.Success)
            {
                _logger.LogInformation(
                    "LABEL_PRINT_COMPLETE printer={Printer} templateMm={TemplateW}x{TemplateH} copies={Copies} labels={Labels}",
                    windowsPrinterName, doc.WidthMm, doc.HeightMm, copies, documents.Count);
            }
            else
            {
                _logger.LogWarning("LABEL_PRINT_FAILED stage=spool printer={Printer} error={Error}", windowsPrinterName, result.ErrorMessage);
            }

            // The renderer's result is returned as is, so its error message reaches the item row
            // unchanged.
            return result;
        }, ct);
    }

    /// <summary>Fiş yazıcı (<c>RECEIPT</c>) etiket yolu — tek belge (bkz. <see cref="PrintManyToReceiptAsync"/>).</summary>
    private Task<GdiLabelPrintResult> PrintOneToReceiptAsync(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document, Drabeno.DeviceSdk.Printing.ReceiptPrinterProfile profile,
        Drabeno.DeviceSdk.Printing.PrinterDeviceConfig config, int copies, CancellationToken ct)
        => PrintManyToReceiptAsync(new[] { document }, profile, config, copies, ct);

    /// <summary>
    /// Belgeleri fiş yazıcısına ESC/POS raster olarak basar: etiket yazdırılabilir genişliğe sığmıyorsa render çözünürlüğü orantılı
    /// düşürülür; tüm belgelerin baytları birleştirilip tek bağlantı üzerinden kopya sayısı kadar gönderilir.
    /// </summary>
    private async Task<GdiLabelPrintResult> PrintManyToReceiptAsync(IReadOnlyList<Drabeno.DeviceSdk.Labels.ResolvedLabelDocument> documents,
        Drabeno.DeviceSdk.Printing.ReceiptPrinterProfile profile, Drabeno.DeviceSdk.Printing.PrinterDeviceConfig config, int copies, CancellationToken ct,
        bool centerOnHead = false)
    {
        // The receipt path needs GDI to draw the label bitmap, so on other platforms it fails
        // before any bytes are built or any connection is opened.
        if (!OperatingSystem.IsWindows())
        {
            return new GdiLabelPrintResult(false, "Etiket render motoru yalnızca Windows'ta çalışır.");
        }

        // Yazdırılabilir genişlik kâğıt genişliğinden (58/80 mm) türetilir.
        var printableWidthDots = profile.PaperWidth == Drabeno.DeviceSdk.Printing.PaperWidth.Width58mm
            ? ReceiptPrintableWidthDots58mm
            : ReceiptPrintableWidthDots80mm;

        // Etiket 203 DPI'da yazdırılabilir genişliği aşıyorsa genişliğe sığacak şekilde çözünürlük küçültülür.
        var labelWidthDots = (int)Math.Round((double)documents[0].WidthMm / 25.4 * 203d);
        // The label is measured at 203 DPI; when it is wider than the paper allows, the DPI is
        // scaled down in proportion, with a minimum of 1. For example, an 80 mm label on 58 mm
        // paper gives 639 dots, and 203 × 384 / 639 rounds to 122 DPI; a 40 mm label gives 320
        // dots and stays at 203.
        var effectiveDpi = labelWidthDots > printableWidthDots
            ? (int)Math.Max(1d, Math.Round(203d * ((double)printableWidthDots / labelWidthDots)))
            : ReceiptLabelDpi;

        // Only the first document's width sets the DPI, and that DPI is used to render every
        // document in the batch.
        byte[] bytes;
        // All documents are rendered before connecting, so a rendering error returns a failed
        // result without touching the printer.
        try
        {
            var parts = new List<byte[]>(documents.Count);
            foreach (var document in documents)
            {
                // The printable width is passed for centring only when centerOnHead is set;
                // otherwise null is passed and the raster writer decides the placement.
                parts.Add(await RenderReceiptLabelBytesAsync(document, profile, effectiveDpi, centerOnHead ? printableWidthDots : null, ct));
            }
            // A single part is used as is; several parts are joined in document order into one
            // buffer.
            bytes = parts.Count == 1 ? parts[0] : parts.SelectMany(p => p).ToArray();
        }
        catch (Exception ex)
        {
            return new GdiLabelPrintResult(false, ex.Message);
        }

        var adapter = _adapterFactory.Create(config);
        var connect = await adapter.ConnectAsync(ct);
        if (!connect.IsSuccess)
        {
            return new GdiLabelPrintResult(false, connect.Error.UserMessage);
        }

        try
        {
            // The whole joined buffer is sent once per copy, and at least once when copies is zero
            // or negative; the first failed send stops the loop and returns a failure.
            for (var i = 0; i < Math.Max(1, copies); i++)
            {
                var send = await adapter.SendAsync(bytes, ct);
                if (!send.Sent)
                {
                    return new GdiLabelPrintResult(false, "Etiket fiş yazıcıya gönderilemedi.");
                }
            }

            return new GdiLabelPrintResult(true, null);
        }
        finally
        {
            // Disconnect always runs once connected, including after an early return from inside
            // the loop.
            await adapter.DisconnectAsync(ct);
        }
    }

    /// <summary>Önizleme: etiketi bitmap olarak çizip PNG (base64) döndürür.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string RenderPreviewPngBase64(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document, int dpi)
    {
        // This renderer gets only one path argument, unlike the print paths, which pass three
        // directories.
        var renderer = new GdiLabelRenderer(string.Empty);
        using var bitmap = renderer.RenderToBitmap(document, dpi);
        using var ms = new MemoryStream();
        // The bitmap is encoded as PNG in memory and then as base64, so the preview can travel as
        // a string without a temporary file.
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Fiş yazıcı akışı için etiketi arka planda bitmap olarak çizip ESC/POS raster baytlarına çevirir.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private Task<byte[]> RenderReceiptLabelBytesAsync(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document,
        Drabeno.DeviceSdk.Printing.ReceiptPrinterProfile profile, int dpi, int? centerWithinWidthDots, CancellationToken ct)
    {
        // A new renderer is created for every document, with the same asset directories as the
        // driver path.
        var renderer = new GdiLabelRenderer(_appDataPaths.ProductImagesDirectory, _appDataPaths.TenantLogoDirectory, _appDataPaths.LabelAssetsDirectory);
        return Task.Run(() =>
        {
            using var bitmap = renderer.RenderToBitmap(document, dpi);
            // The bitmap is disposed when the lambda returns, after the raster writer has produced
            // its bytes.
            return Drabeno.DeviceSdk.Printing.EscPosLabelRasterWriter.Write(bitmap, profile, centerWithinWidthDots);
        }, ct);
    }

    private async Task FailJobAsync(System.Data.IDbConnection conn, string jobId, string error, DateTimeOffset now, CancellationToken ct)
    {
        // Only the job row is changed: items keep whatever status they had, and the message goes
        // to error_summary.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_print_jobs SET status='FAILED', error_summary=@Error, completed_at=@Now, row_version=row_version + 1 WHERE id=@Id",
            new { Id = jobId, Error = error, Now = now }, cancellationToken: ct));
    }

    /// <summary>İşi kiracı/şube kapsamında bulur.</summary>
    private async Task<LabelPrintJobRow?> FindJobAsync(System.Data.IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string jobId, CancellationToken ct)
    {
        // The optional transaction lets RetryFailedAsync run this lookup inside its own
        // transaction, while GetJobAsync passes null.
        return await conn.QuerySingleOrDefaultAsync<LabelPrintJobRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", branch_id AS \"BranchId\", job_type AS \"JobType\", template_id AS \"TemplateId\",\r\n" +
            $"       printer_profile_id AS \"PrinterProfileId\", printer_kind AS \"PrinterKind\", status AS \"Status\",\r\n" +
            $"       requested_item_count AS \"RequestedItemCount\", completed_count AS \"CompletedCount\", failed_count AS \"FailedCount\",\r\n" +
            $"       created_by AS \"CreatedBy\", {_dialect.TimestampAsText("created_at")} AS \"CreatedAt\", {_dialect.TimestampAsText("started_at")} AS \"StartedAt\",\r\n" +
            $"       {_dialect.TimestampAsText("completed_at")} AS \"CompletedAt\", error_summary AS \"ErrorSummary\", row_version AS \"RowVersion\"\r\n" +
            $"  FROM label_print_jobs WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = jobId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// The A4 layout fields are left out of the summary, so the list and detail responses have the
    /// same shape.
    /// </summary>
    private static object ToSummary(LabelPrintJobRow row)
        => new
        {
            row.Id,
            row.BranchId,
            row.JobType,
            row.TemplateId,
            row.PrinterProfileId,
            row.PrinterKind,
            row.Status,
            row.RequestedItemCount,
            row.CompletedCount,
            row.FailedCount,
            row.CreatedBy,
            row.CreatedAt,
            row.StartedAt,
            row.CompletedAt,
            row.ErrorSummary,
            row.RowVersion,
        };

    /// <summary>Tek seferlik etiket basımı için çözümlenmiş yazıcı hedefi.</summary>
    public sealed record AdHocLabelTarget(string Kind, LabelPrinterProfileRow? LabelPrinter, Drabeno.LocalCore.Printing.PrinterProfileRow? ReceiptPrinter, int Dpi, bool RawCommandMode);

    /// <summary>
    /// Bir etiket/fiş yazıcısının profil satırını DB'den yükleyip tek seferlik baskı için hedef çözer.
    /// </summary>
    public async Task<AdHocLabelTarget?> LoadAdHocTargetAsync(System.Data.IDbConnection conn, string printerProfileId, string printerKind, CancellationToken ct)
    {
        // A receipt target always uses the fixed receipt DPI and is never in raw command mode.
        if (printerKind == "RECEIPT")
        {
            var receipt = await conn.QuerySingleOrDefaultAsync<Drabeno.LocalCore.Printing.PrinterProfileRow?>(new CommandDefinition(
                Drabeno.LocalCore.Printing.PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.id=@Id AND p.deleted_at IS NULL",
                new { Id = printerProfileId }, cancellationToken: ct));
            return receipt is null ? null : new AdHocLabelTarget("RECEIPT", null, receipt, ReceiptLabelDpi, false);
        }

        // Label profiles are matched by id and must not be deleted; there is no active, tenant or
        // branch filter here.
        var label = await conn.QuerySingleOrDefaultAsync<LabelPrinterProfileRow?>(new CommandDefinition(
            LabelPrinterSelectSql(_dialect) + " WHERE id=@Id AND deleted_at IS NULL",
            new { Id = printerProfileId }, cancellationToken: ct));
        if (label is null)
        {
            return null;
        }

        var (language, _) = LabelPrinterCapabilityResolver.Resolve(label.CommandLanguage, label.WindowsPrinterName, label.DriverName);
        // RawCommandMode is true exactly when the resolved language has a command builder, which
        // is the same test PrintManyAsync uses to choose its path.
        var commandMode = LabelPrinterCapabilityResolver.CreateBuilder(language) is not null;
        // A profile DPI of zero or less falls back to the receipt default of 203.
        return new AdHocLabelTarget("LABEL", label, null, label.Dpi > 0 ? label.Dpi : ReceiptLabelDpi, commandMode);
    }

    /// <summary>Tek bir belgeyi çözümlenmiş hedef yazıcıya basar.</summary>
    public Task<GdiLabelPrintResult> PrintAdHocAsync(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document, AdHocLabelTarget target, CancellationToken ct)
        => PrintAdHocBatchAsync([document], target, ct);

    /// <summary>
    /// Belgelerin tamamını tek yazıcıya, tek kopya olarak ve tek bağlantı üzerinden basar (bkz. <see cref="PrintManyAsync"/>).
    /// </summary>
    public Task<GdiLabelPrintResult> PrintAdHocBatchAsync(IReadOnlyList<Drabeno.DeviceSdk.Labels.ResolvedLabelDocument> documents, AdHocLabelTarget target, CancellationToken ct)
    {
        // An empty batch is rejected before any printer work.
        if (documents.Count == 0)
        {
            return Task.FromResult(new GdiLabelPrintResult(false, "Basılacak etiket yok."));
        }

        // The presence of a receipt printer decides the path; the Kind string is not read here. Ad
        // hoc batches always print one copy, with centring on the print head.
        if (target.ReceiptPrinter is not null)
        {
            return PrintManyToReceiptAsync(documents, PrinterProfileMapper.ToReceiptProfile(target.ReceiptPrinter),
                PrinterProfileMapper.ToDeviceConfig(target.ReceiptPrinter), 1, ct, true);
        }

        // The null-forgiving operator relies on LoadAdHocTargetAsync always setting LabelPrinter
        // when there is no receipt printer; a target built another way with neither set would fail
        // here.
        var label = target.LabelPrinter!;
        var (language, _) = LabelPrinterCapabilityResolver.Resolve(label.CommandLanguage, label.WindowsPrinterName, label.DriverName);
        // The language is resolved again from the profile, and one copy is printed with portrait
        // forced and centring on the page.
        return PrintManyAsync(documents, label, language, 1, ct, true, true);
    }

    /// <summary>Verilen etiket yazıcısı profiliyle tek bir belgeyi istenen kopya sayısında basar.</summary>
    public async Task<GdiLabelPrintResult> PrintAdHocAsync(Drabeno.DeviceSdk.Labels.ResolvedLabelDocument document, LabelPrinterProfileRow printer, int copies, CancellationToken ct)
    {
        // Unlike the batch method, this overload passes the caller's copy count through and uses
        // the default orientation and placement of PrintManyAsync.
        var (language, _) = LabelPrinterCapabilityResolver.Resolve(printer.CommandLanguage, printer.WindowsPrinterName, printer.DriverName);
        return await PrintOneAsync(document, printer, language, copies, ct);
    }

    /// <summary>A4 düzen profilinin DB satırı (bkz. <see cref="ProcessA4SheetJobAsync"/>'ın sorgusu ile aynı alanlar).</summary>
    private sealed class A4LayoutProfileDbRow
    {
        /// <summary>
        /// Setters are public so that the query's column aliases can fill the object by property
        /// name.
        /// </summary>
        public decimal PageWidthMm { get; set; }
        public decimal PageHeightMm { get; set; }
        public decimal MarginTopMm { get; set; }
        public decimal MarginBottomMm { get; set; }
        public decimal MarginLeftMm { get; set; }
        public decimal MarginRightMm { get; set; }
        /// <summary>
        /// Rows and Columns set the grid dimensions that ComputeCells uses to place tiles on the
        /// page.
        /// </summary>
        public int Rows { get; set; }
        public int Columns { get; set; }
        public decimal HGapMm { get; set; }
        public decimal VGapMm { get; set; }
    }

    /// <summary>Etiket yazıcı profili satırlarını seçen SQL (WHERE koşulu çağıran tarafından eklenir).</summary>
    private static string LabelPrinterSelectSql(SqlDialect dialect)
        => $"SELECT id AS \"Id\", branch_id AS \"BranchId\", name AS \"Name\", connection_type AS \"ConnectionType\",\r\n" +
           $"       windows_printer_name AS \"WindowsPrinterName\", driver_name AS \"DriverName\",\r\n" +
           $"       network_host AS \"NetworkHost\", network_port AS \"NetworkPort\",\r\n" +
           $"       usb_vendor_id AS \"UsbVendorId\", usb_product_id AS \"UsbProductId\",\r\n" +
           $"       command_language AS \"CommandLanguage\", dpi AS \"Dpi\",\r\n" +
           $"       default_width_mm AS \"DefaultWidthMm\", default_height_mm AS \"DefaultHeightMm\",\r\n" +
           $"       sensor_type AS \"SensorType\", gap_mm AS \"GapMm\", gap_offset_mm AS \"GapOffsetMm\",\r\n" +
           $"       offset_x_mm AS \"OffsetXMm\", offset_y_mm AS \"OffsetYMm\",\r\n" +
           $"       scale_x AS \"ScaleX\", scale_y AS \"ScaleY\", print_density AS \"PrintDensity\", print_speed AS \"PrintSpeed\",\r\n" +
           $"       feed_after_print_mm AS \"FeedAfterPrintMm\", mirror AS \"Mirror\", rotate_180 AS \"Rotate180\",\r\n" +
           $"       copies_default AS \"CopiesDefault\", is_default AS \"IsDefault\", is_active AS \"IsActive\",\r\n" +
           $"       {dialect.TimestampAsText("last_used_at")} AS \"LastUsedAt\", {dialect.TimestampAsText("created_at")} AS \"CreatedAt\", {dialect.TimestampAsText("updated_at")} AS \"UpdatedAt\", row_version AS \"RowVersion\"\r\n" +
           $"  FROM label_printer_profiles";
}
