/*
 * Maps two POST endpoints that take a report table built by the client (title, meta fields,
 * sections of columns and rows, optional label overrides) and turn it into a downloadable
 * xlsx/docx/pdf file or a receipt-printer ticket. Both handlers check the title and the section
 * and column counts the same way, cut every string to a length cap, and use Turkish defaults for
 * any label the request leaves blank. The file path also checks the format, the total row count
 * and the date range, and reads the branch time zone from the database. It then renders while
 * holding a concurrency slot under a timeout, and logs and audits both success and failure. The
 * print path passes the normalised data to the print queue and maps its outcome to HTTP status
 * codes.
 */
using System.Diagnostics;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Features.Reports.Export;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Printing;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// Tablo rapor ekranlarındaki verinin Excel / Word / PDF olarak dışa aktarılması ve fiş yazıcısına basılması.
/// İstemci filtreli/sıralı/sayfalanmış veriyi, kolonları ve üst bilgiyi
/// istek gövdesiyle gönderir; sunucu dosyayı ya da fişi üretir.
/// </summary>
public static class ReportTableExportEndpointRouteBuilderExtensions
{
    // İstek doğrulama tavanları.
    private const int MaxSections = 80;
    /// <summary>
    /// Applies to each section on its own, not to the sum of columns across sections.
    /// </summary>
    private const int MaxColumns = 80;
    /// <summary>
    /// Meta entries past this count are silently dropped with Take, not rejected.
    /// </summary>
    private const int MaxMetaFields = 80;
    private const int MaxTitleLength = 200;
    /// <summary>
    /// Every string passed through Clamp is cut to this length rather than rejected: headings,
    /// column names, cells, meta labels and values, label overrides and the terminal name.
    /// </summary>
    private const int MaxCellLength = 8000;

    /// <summary>
    /// Registers both routes and returns the same builder so further mapping calls can be chained.
    /// </summary>
    public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder MapReportTableExportEndpoints(
        this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // All of report.view and report.export must pass, plus the ExportData license filter and
        // the module requirement; the thermal route below needs only report.view.
        app.MapPost("/api/reports/export/table",
                PostTableExportAsync)
            .RequireAuthorization("report.view", "report.export")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ExportData))
            .RequireModule("rapor_gelismis");

        // Rapor çıktıları kesim fişi: Excel/Word/PDF ile aynı istek gövdesi
        // (başlık + Meta + Sections); satırlar terminalin fiş yazıcısına gönderilir.
        app.MapPost("/api/reports/print/thermal",
                PostThermalPrintAsync)
            .RequireAuthorization("report.view");

        return app;
    }

    /// <summary>
    /// Normalises the request into ticket types and hands it to the print queue, turning the
    /// queue's null, failed or successful result into 409, 502/409 or 200.
    /// </summary>
    private static async Task<IResult> PostThermalPrintAsync(
        ReportThermalPrintRequest request,
        ClaimsPrincipal user,
        PrintQueueService queue,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        // Trimming before the empty check means a whitespace-only title is refused; a title longer
        // than 200 characters is shortened, not refused.
        string? title = request.Title?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            return BadRequest("Rapor başlığı boş olamaz.");
        }

        if (title.Length > MaxTitleLength)
        {
            title = title[..MaxTitleLength];
        }

        // A missing Sections list counts as zero sections instead of an error.
        var sections = request.Sections ?? Array.Empty<ReportTableExportSection>();
        if (sections.Count > MaxSections)
        {
            return BadRequest($"Bölüm sayısı en fazla {MaxSections} olabilir.");
        }

        // Only the column count is checked here; this route does not sum rows against a row limit
        // the way the file export does.
        foreach (var section in sections)
        {
            if ((section.Columns?.Count ?? 0) > MaxColumns)
            {
                return BadRequest($"Bir bölümdeki kolon sayısı en fazla {MaxColumns} olabilir.");
            }
        }

        // Null labels or values become empty strings, so every ReportTicketMeta has two non-null
        // texts.
        var meta = (request.Meta ?? Array.Empty<ReportTableExportMeta>())
            .Take(MaxMetaFields)
            .Select(m => new ReportTicketMeta(Clamp(m.Label) ?? string.Empty,
                Clamp(m.Value) ?? string.Empty))
            .ToList();

        // Null column lists, row lists and single rows become empty lists, and null cells become
        // empty strings; row lengths are kept as sent and not matched to the column count.
        var layouts = sections
            .Select(s =>
            {
                string? heading = Clamp(s.Heading);
                var columns = (s.Columns ?? Array.Empty<string>())
                    .Select(c => Clamp(c) ?? string.Empty).ToList();
                var rows = (s.Rows ?? Array.Empty<IReadOnlyList<string>>())
                    .Select(row => (IReadOnlyList<string>)(row ?? Array.Empty<string>())
                        .Select(cell => Clamp(cell) ?? string.Empty).ToList())
                    .ToList();
                return new ReportTicketSection(heading, columns, rows);
            })
            .ToList();

        // Yalnız boş-değil başlık alanları ezilir; gerisi sunucunun TR varsayılanıdır.
        var defaults = ReportTicketLabels.Turkish;
        // These overrides are clamped but not trimmed, so a single space has Length 1 and replaces
        // the default, unlike NonEmpty used by the file export.
        string? printedAt = Clamp(request.Labels?.PrintedAt);
        string? noRecords = Clamp(request.Labels?.NoRecords);
        string? cashier = Clamp(request.Labels?.Cashier);
        var labels = new ReportTicketLabels(
            PrintedAt: printedAt is { Length: > 0 } ? printedAt : defaults.PrintedAt,
            NoRecords: noRecords is { Length: > 0 } ? noRecords : defaults.NoRecords,
            Cashier: cashier is { Length: > 0 } ? cashier : defaults.Cashier);

        // Can be null when the principal carries no Name claim; it is passed through as is.
        string? cashierName = user.FindFirstValue(ClaimTypes.Name);

        PrinterResult<PrintResult>? result;
        try
        {
            // A null result means the terminal has no receipt printer configured;
            // request.PrinterId is forwarded unchanged.
            result = await queue.PrintReportTicketAsync(
                scope.TenantId, scope.BranchId, scope.TerminalId, request.PrinterId,
                title, cashierName, meta, layouts, labels, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Reached for any exception except one raised after the client's token was cancelled,
            // which propagates instead.
            return Results.Json(
                new { error = "Rapor fişi yazdırılamadı. Lütfen tekrar deneyin.", code = "REPORT_PRINT_FAILED" },
                statusCode: StatusCodes.Status500InternalServerError);
        }

        if (result is null)
        {
            return Results.Json(
                new { error = "Bu terminalde tanımlı bir fiş yazıcısı yok. Yazıcı Ayarları'ndan bir yazıcı ekleyin.", code = "NO_PRINTER" },
                statusCode: StatusCodes.Status409Conflict);
        }

        // DOCUMENT_PRINT_DISABLED is a configuration state and maps to 409; every other error code
        // maps to 502.
        if (!result.IsSuccess)
        {
            return Results.Json(
                new { error = result.Error!.UserMessage, code = result.Error.Code },
                statusCode: result.Error.Code == "DOCUMENT_PRINT_DISABLED"
                    ? StatusCodes.Status409Conflict
                    : StatusCodes.Status502BadGateway);
        }

        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Cheap checks (format, PDF switch, title, counts, rows, dates) run before the time-zone query
    /// and before a limiter slot is taken, so rejected requests cost no database work or slot.
    /// </summary>
    private static async Task<IResult> PostTableExportAsync(
        ReportTableExportRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        ReportExportConcurrencyLimiter limiter,
        IReportTableExcelRenderer excelRenderer,
        IReportTablePdfRenderer pdfRenderer,
        IReportTableWordRenderer wordRenderer,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Options are read from configuration on each request, so changes to MaxExportRows, the
        // timeout or the PDF switch apply to the next request.
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.TableExport");
        // Reused as the audit correlation id, tying the audit row to this request's trace.
        var correlationId = http.TraceIdentifier;
        // Trimmed and lower-cased, so " PDF " matches "pdf"; a null format fails the pattern
        // below.
        var format = request.Format?.Trim().ToLowerInvariant();

        // Format dağıtımı — bilinmeyen biçim 400.
        // "none" (yalnız yazdır) yalnız /print/thermal ucundan geçer;
        // dosya ucu "none"u 400 ile reddeder.
        if (format is not ("xlsx" or "docx" or "pdf"))
        {
            return InvalidFormat("'format' parametresi 'xlsx', 'docx' veya 'pdf' olmalıdır.");
        }

        // PDF renderer bu terminalde kapalıysa 400.
        if (format == "pdf" && !options.PdfRendererAvailable)
        {
            return InvalidFormat("PDF dışa aktarma bu terminalde kapalı (Reports:PdfRendererAvailable).");
        }

        // İstek doğrulama: başlık, bölüm/kolon tavanları, satır tavanı.
        string? title = request.Title?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            return BadRequest("Rapor başlığı boş olamaz.");
        }

        // Same truncation rule as the print route: 200 characters at most.
        if (title.Length > MaxTitleLength)
        {
            title = title[..MaxTitleLength];
        }

        var sections = request.Sections ?? Array.Empty<ReportTableExportSection>();
        if (sections.Count > MaxSections)
        {
            return BadRequest($"Bölüm sayısı en fazla {MaxSections} olabilir.");
        }

        // Row counts from all sections are summed; a section with null Rows adds 0. Example:
        // sections of 3000 and 2500 rows give 5500, which is compared with MaxExportRows.
        long totalRows = 0;
        foreach (var section in sections)
        {
            if ((section.Columns?.Count ?? 0) > MaxColumns)
            {
                return BadRequest($"Bir bölümdeki kolon sayısı en fazla {MaxColumns} olabilir.");
            }

            totalRows += section.Rows?.Count ?? 0;
        }

        // Answers 400 with its own REPORT_EXPORT_TOO_LARGE code, so the client can tell this case
        // apart from other validation errors.
        if (totalRows > options.MaxExportRows)
        {
            return Results.Json(
                new
                {
                    error = $"Dışa aktarılacak satır sayısı ({totalRows}) izin verilen en fazla {options.MaxExportRows} satırı aşıyor. Lütfen tarih aralığını daraltın.",
                    code = "REPORT_EXPORT_TOO_LARGE",
                },
                statusCode: StatusCodes.Status400BadRequest);
        }

        // Both bounds must parse; null or empty fails, and because of short-circuiting To is not
        // parsed when From fails. The order of the two is not checked here.
        if (!TryParseInstant(request.From, out DateTimeOffset fromUtc)
            || !TryParseInstant(request.To, out DateTimeOffset toUtc))
        {
            return BadRequest("Geçersiz tarih aralığı.");
        }

        // Taken from TimeProvider so the generation stamp can be controlled in tests.
        DateTimeOffset generatedAt = clock.GetUtcNow();
        // BuildDocument leaves TimeZone unset, and the with-expression fills it from the branch
        // lookup; this database query runs before the limiter slot is held.
        TableExportDocument document = BuildDocument(title, request, fromUtc, toUtc, generatedAt) with
        {
            TimeZone = await BranchTimeZoneAsync(factory, scope, ct),
        };

        // Used only for the audit row; the two trailing arguments are passed as null.
        var filter = new ReportFilterRange(fromUtc, toUtc, scope.BranchId, scope.TerminalId, null, null);

        // Eşzamanlılık: limit doluysa bekletme, 503. Dışa aktarma tüm bayt akışını
        // belleğe alır; sınırsız eşzamanlı istek bellek kullanımını katlar.
        // Limit slotu tüm render + denetim süresi boyunca tutulur.
        if (!limiter.TryAcquire())
        {
            return Results.Json(
                new { error = "Şu anda çok fazla dışa aktarma isteği işleniyor. Lütfen birkaç saniye sonra tekrar deneyin.", code = "REPORT_EXPORT_BUSY" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // Started after the slot is acquired, so ElapsedMs covers rendering and the success log
        // but not validation or the time-zone lookup.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The linked token fires when the client aborts or when the timeout passes; a timeout
            // alone does not cancel ct, so it lands in the general catch as a 500 with a failure
            // audit row.
            using var exportCts = new CancellationTokenSource(TimeSpan.FromSeconds(options.ExportTimeoutSeconds));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, exportCts.Token);

            // The default arm handles "xlsx", because format was already limited to three values.
            ReportExportFile file = format switch
            {
                "docx" => await wordRenderer.RenderAsync(document, linkedCts.Token),
                "pdf" => await pdfRenderer.RenderAsync(document, linkedCts.Token),
                _ => await excelRenderer.RenderAsync(document, linkedCts.Token),
            };

            stopwatch.Stop();

            logger.LogInformation(
                "Tablo raporu dışa aktarıldı. Format={Format} TenantId={TenantId} TerminalId={TerminalId} RowCount={RowCount} FileSizeBytes={FileSizeBytes} ElapsedMs={ElapsedMs}",
                format, scope.TenantId, scope.TerminalId, totalRows, (long)file.Content.Length, stopwatch.ElapsedMilliseconds);

            // Audit errors are swallowed inside SafeAuditAsync, so a failed audit write never
            // turns a rendered file into an error response.
            await SafeAuditAsync(factory, dialect, scope, filter, format, success: true,
                fileSizeBytes: file.Content.Length, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);

            return Results.File(file.Content, file.ContentType, file.FileName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // İstemci vazgeçti: kullanılmayacak çıktı için denetim satırı üretmiyoruz.
            throw;
        }
        catch (Exception ex)
        {
            // Logs the elapsed time up to the failure together with the tenant, terminal and
            // format.
            logger.LogError(ex,
                "Tablo raporu dışa aktarma başarısız. TenantId={TenantId} TerminalId={TerminalId} Format={Format} ElapsedMs={ElapsedMs}",
                scope.TenantId, scope.TerminalId, format, stopwatch.ElapsedMilliseconds);

            await SafeAuditAsync(factory, dialect, scope, filter, format, success: false,
                fileSizeBytes: null, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);

            return Results.Json(
                new { error = "Rapor dışa aktarılamadı. Lütfen tekrar deneyin.", code = "REPORT_GENERATION_FAILED" },
                statusCode: StatusCodes.Status500InternalServerError);
        }
        finally
        {
            // Runs on every path after a successful TryAcquire, including the rethrown client
            // cancellation, so each acquired slot is given back exactly once.
            limiter.Release();
        }
    }

    /// <summary>
    /// Applies the same clamping and null-to-empty rules as the print route, but into
    /// TableExportDocument types; the caller fills TimeZone.
    /// </summary>
    private static TableExportDocument BuildDocument(
        string title,
        ReportTableExportRequest request,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        DateTimeOffset generatedAt)
    {
        // Meta is capped to 80 entries here as well, since this method reads request.Meta
        // directly.
        var meta = (request.Meta ?? Array.Empty<ReportTableExportMeta>())
            .Take(MaxMetaFields)
            .Select(m => new TableExportMetaField(Clamp(m.Label) ?? string.Empty, Clamp(m.Value) ?? string.Empty))
            .ToList();

        // request.Sections is read again here; its count and columns were already checked by the
        // caller.
        var sections = (request.Sections ?? Array.Empty<ReportTableExportSection>())
            .Select(s =>
            {
                string? heading = Clamp(s.Heading);
                var columns = (s.Columns ?? Array.Empty<string>()).Select(c => Clamp(c) ?? string.Empty).ToList();
                var rows = (s.Rows ?? Array.Empty<IReadOnlyList<string>>())
                    .Select(row => (IReadOnlyList<string>)(row ?? Array.Empty<string>()).Select(cell => Clamp(cell) ?? string.Empty).ToList())
                    .ToList();
                return new TableExportSection(heading, columns, rows);
            })
            .ToList();

        var document = new TableExportDocument(
            Title: title,
            Meta: meta,
            Sections: sections,
            GeneratedAtUtc: generatedAt,
            FromUtc: fromUtc,
            ToUtc: toUtc,
            TerminalName: Clamp(request.TerminalName))
        {
            // TimeZone, çağıran tarafından (terminalin şubesinden) çözülür.
            // Boş-değil dil alanları ezilir; gerisi sunucunun TR varsayılanıdır.
            Labels = new TableExportLabels(
                NoRecords: NonEmpty(request.Labels?.NoRecords) ?? TableExportLabels.Turkish.NoRecords,
                Page: NonEmpty(request.Labels?.Page) ?? TableExportLabels.Turkish.Page,
                GeneratedAt: NonEmpty(request.Labels?.GeneratedAt) ?? TableExportLabels.Turkish.GeneratedAt,
                SheetName: NonEmpty(request.Labels?.SheetName) ?? TableExportLabels.Turkish.SheetName),
        };

        return document;
    }

    /// <summary>
    /// Trims and then clamps, returning null for empty or whitespace-only input so the Turkish
    /// default is used. Example: "  Sayfa  " becomes "Sayfa", and "   " becomes null.
    /// </summary>
    private static string? NonEmpty(string? value)
    {
        string? clamped = Clamp(value?.Trim());
        return clamped is { Length: > 0 } ? clamped : null;
    }

    /// <summary>Terminalin bağlı olduğu şubenin saat dilimi (kiracı kapsamlı sorgu).</summary>
    internal static async Task<TimeZoneInfo> BranchTimeZoneAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, CancellationToken ct)
    {
        // The join also matches tenant_id, so a terminal can only resolve a branch of its own
        // tenant. Dapper returns null when no row matches and throws when more than one row
        // matches.
        using var conn = factory.Create();
        string? timezone = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT b.timezone\r\n"
            + "  FROM terminals t\r\n"
            + "  JOIN branches b ON b.id = t.branch_id AND b.tenant_id = t.tenant_id\r\n"
            + " WHERE t.id=@TerminalId AND t.tenant_id=@TenantId",
            new { scope.TerminalId, scope.TenantId }, cancellationToken: ct));
        return Reporting.Export.ReportTime.Resolve(timezone);
    }

    /// <summary>
    /// Null passes through as null; a 9000-character value keeps its first 8000 characters.
    /// </summary>
    private static string? Clamp(string? value)
    {
        return value is null
            ? null
            : value.Length <= MaxCellLength ? value : value[..MaxCellLength];
    }

    /// <summary>
    /// Parses with the invariant culture; a value without an offset is taken as UTC, and a value
    /// with +03:00 is shifted back three hours to offset zero.
    /// </summary>
    private static bool TryParseInstant(string? value, out DateTimeOffset result)
    {
        return DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out result);
    }

    /// <summary>
    /// Wraps the audit write so that any exception, including cancellation, only produces a warning
    /// log and is never rethrown to the endpoint.
    /// </summary>
    private static async Task SafeAuditAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        string format,
        bool success,
        long? fileSizeBytes,
        string correlationId,
        long durationMs,
        TimeProvider clock,
        ILogger logger,
        CancellationToken ct)
    {
        try
        {
            await ReportExportAuditLogger.LogAsync(
                factory, dialect, scope, filter, format, success, fileSizeBytes,
                durationMs, correlationId, clock, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Dışa aktarma denetim kaydı yazılamadı. CorrelationId={CorrelationId}", correlationId);
        }
    }

    /// <summary>
    /// Returns 400 with an error and code body, the shape the other error responses use.
    /// </summary>
    private static IResult InvalidFormat(string message)
    {
        return Results.BadRequest(new { error = message, code = "REPORT_EXPORT_FORMAT_INVALID" });
    }

    /// <summary>
    /// Used for title, count and date validation failures; the body carries the message in error
    /// and a code field.
    /// </summary>
    private static IResult BadRequest(string message)
    {
        return Results.BadRequest(new { error = message, code = "REPORT_EXPORT_FORMAT_INVALID" });
    }
}
