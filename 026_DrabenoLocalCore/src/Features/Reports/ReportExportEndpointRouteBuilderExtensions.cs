/*
 * Registers a GET endpoint that exports the detailed report as xlsx, docx or pdf. Access requires
 * two permissions, the license export permission and a module. The handler checks the format,
 * parses and scopes the filter, and only then takes a slot from the concurrency limiter. With that
 * slot held, it composes the report under an export timeout, maps it to the export model, enforces
 * the row cap, renders the file and logs it. Timeouts, oversize results, general failures and
 * successes each write an audit record through a wrapper that only logs audit errors, and the slot
 * is released in finally.
 */
using System.Diagnostics;
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Export;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.Reporting.Export;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>detaylı rapor Excel/Word/PDF dışa aktarma API.</summary>
public static class ReportExportEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapReportExportEndpoints(this IEndpointRouteBuilder app)
    {
        // Dışa aktarma: okuma + export yetkisi + lisans export izni
        app.MapGet("/api/reports/detailed/export", GetDetailedExportAsync)
            .RequireAuthorization("report.view", "report.export")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ExportData))
            .RequireModule("rapor_gelismis");

        // Returns the same builder so more mappings can be chained.
        return app;
    }

    /// <summary><c>format=xlsx</c>, <c>format=docx</c> ya da <c>format=pdf</c>.</summary>
    private static async Task<IResult> GetDetailedExportAsync(
        [FromQuery] string from, [FromQuery] string to, [FromQuery] string? branchId,
        [FromQuery] string? terminalId, [FromQuery] string? cashierId, [FromQuery] string? shiftId,
        [FromQuery] string format,
        ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect,
        IConfiguration configuration, TimeProvider clock, ILoggerFactory loggerFactory,
        ReportExportConcurrencyLimiter limiter,
        IReportExcelRenderer excelRenderer,
        IReportWordRenderer wordRenderer,
        IReportTablePdfRenderer pdfRenderer,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.Export");
        // The trace identifier serves as the correlation id in both the audit record and the logs.
        var correlationId = http.TraceIdentifier;

        // PDF yalnızca yapılandırmada açıksa kabul edilir.
        var normalizedFormat = format?.Trim().ToLowerInvariant();
        // The format is trimmed and lower-cased, so " XLSX " is accepted. A null format gives a
        // null value, which fails the pattern and returns 400.
        if (normalizedFormat is not ("xlsx" or "docx" or "pdf"))
        {
            return InvalidFormat("'format' parametresi 'xlsx', 'docx' veya 'pdf' olmalıdır.");
        }

        // A disabled PDF renderer is rejected here, before any database work or limiter slot.
        if (normalizedFormat == "pdf" && !options.PdfRendererAvailable)
        {
            return InvalidFormat("PDF dışa aktarma bu terminalde kapalı (Reports:PdfRendererAvailable).");
        }

        // The branch-view permission is passed as a flag. The parser decides whether the requested
        // scope is forbidden and returns that result.
        var scopeFailure = ReportFilterParser.TryParse(
            from, to, branchId, terminalId, cashierId, shiftId, scope, options,
            Permissions.Has(user, "report.branch.view"), out var range);
        if (scopeFailure is not null) return scopeFailure;

        // range is non-null here because the parser returned no failure. A terminal-scope failure
        // is returned unchanged.
        var (terminalFailure, filter) = await ReportTerminalScope.ApplyAsync(factory, scope, range!, ct);
        if (terminalFailure is not null) return terminalFailure;

        // The slot is taken only after all validation, so rejected requests never hold one. A busy
        // limiter returns 503 before the try block, so the Release in finally runs only for
        // requests that got a slot.
        if (!limiter.TryAcquire())
        {
            return Results.Json(
                new { error = "Şu anda çok fazla dışa aktarma isteği işleniyor. Lütfen birkaç saniye sonra tekrar deneyin.", code = "REPORT_EXPORT_BUSY" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The timeout source caps composition and rendering at ExportTimeoutSeconds. The
            // linked token also cancels when the client aborts.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(options.ExportTimeoutSeconds));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            DetailedReportReadModel report;
            try
            {
                report = await DetailedReportComposer.ComposeAsync(
                    factory, dialect, scope, filter, options, clock, options.PdfRendererAvailable, linkedCts.Token);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // This runs only for the export timeout, not a client abort. The audit is passed
                // the request token rather than the linked one, so it can still run after the
                // timeout fired. The response is 504.
                await SafeAuditAsync(factory, dialect, scope, filter, normalizedFormat, false, null, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);
                return Results.Json(new { error = "Rapor oluşturma zaman aşımına uğradı.", code = "REPORT_GENERATION_FAILED" }, statusCode: StatusCodes.Status504GatewayTimeout);
            }

            // The courier-settlement permission is passed to the mapper as a flag.
            var export = ReportExportModelMapper.Map(report, Permissions.Has(user, "courier.settlement.view"));
            var rowCount = CountRows(report, export);
            // The row cap is checked after composition but before rendering. For example, with
            // MaxExportRows 10000 and 10001 counted rows, the request fails with 400 and no file
            // is rendered.
            if (rowCount > options.MaxExportRows)
            {
                await SafeAuditAsync(factory, dialect, scope, filter, normalizedFormat, false, null, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);
                return Results.Json(
                    new { error = $"Dışa aktarılacak satır sayısı ({rowCount}) izin verilen en fazla {options.MaxExportRows} satırı aşıyor. Lütfen tarih aralığını daraltın.", code = "REPORT_EXPORT_TOO_LARGE" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // The PDF renderer takes a flattened table form of the export model. All renderers get
            // the linked token.
            var file = normalizedFormat switch
            {
                "xlsx" => await excelRenderer.RenderAsync(export, linkedCts.Token),
                "docx" => await wordRenderer.RenderAsync(export, linkedCts.Token),
                _ => await pdfRenderer.RenderAsync(DetailedReportTableFlattener.Flatten(export), linkedCts.Token),
            };
            // The stopwatch is stopped here, so the logged and audited time covers composition,
            // mapping and rendering.
            stopwatch.Stop();

            logger.LogInformation(
                "Rapor dışa aktarıldı. Format={Format} TenantId={TenantId} TerminalId={TerminalId} RowCount={RowCount} FileSizeBytes={FileSizeBytes} ElapsedMs={ElapsedMs}",
                normalizedFormat, scope.TenantId, scope.TerminalId, rowCount, file.Content.LongLength, stopwatch.ElapsedMilliseconds);
            // Only this audit call records success and the file size.
            await SafeAuditAsync(factory, dialect, scope, filter, normalizedFormat, true, file.Content.LongLength, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);

            return Results.File(file.Content, file.ContentType, file.FileName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A client abort is rethrown with no audit and no error body. The finally block still
            // releases the slot.
            throw;
        }
        catch (Exception ex)
        {
            // This catches everything else, including a timeout cancellation during rendering,
            // because the timeout filter above covers only composition. All of these give 500 with
            // REPORT_GENERATION_FAILED.
            logger.LogError(ex, "Rapor dışa aktarma başarısız. TenantId={TenantId} TerminalId={TerminalId} Format={Format} ElapsedMs={ElapsedMs}",
                scope.TenantId, scope.TerminalId, normalizedFormat, stopwatch.ElapsedMilliseconds);
            await SafeAuditAsync(factory, dialect, scope, filter, normalizedFormat, false, null, correlationId, stopwatch.ElapsedMilliseconds, clock, logger, ct);
            return Results.Json(new { error = "Rapor dışa aktarılamadı. Lütfen tekrar deneyin.", code = "REPORT_GENERATION_FAILED" }, statusCode: StatusCodes.Status500InternalServerError);
        }
        finally
        {
            limiter.Release();
        }
    }

    /// <summary>
    /// Any exception from the audit write, including cancellation, is caught and logged as a
    /// warning. An audit failure therefore never changes the response being returned.
    /// </summary>
    private static async Task SafeAuditAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, ReportFilterRange filter,
        string format, bool success, long? fileSizeBytes, string correlationId, long durationMs,
        TimeProvider clock, ILogger logger, CancellationToken ct)
    {
        try
        {
            await ReportExportAuditLogger.LogAsync(factory, dialect, scope, filter, format, success, fileSizeBytes, durationMs, correlationId, clock, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Dışa aktarma denetim kaydı yazılamadı. CorrelationId={CorrelationId}", correlationId);
        }
    }

    /// <summary>Dışa aktarılacak tablo satırlarının toplam sayısı.</summary>
    private static int CountRows(DetailedReportReadModel r, DetailedReportExportModel export)
        => r.EndOfDay.VatBreakdown.Count
           + PaymentMethodSubRows.Flatten(export.EndOfDay.PaymentBreakdown).Count
           + PaymentMethodSubRows.Flatten(export.EndOfDay.ChannelPaymentBreakdown).Count
           + r.Cash.Shifts.Count + r.Cash.Movements.Count
           + r.Expense.Categories.Count + r.Expense.Items.Count
           + r.Cashier.Cashiers.Count
           + r.Sales.ProductSales.Count + r.Sales.CategorySales.Count + r.Sales.HourlySales.Count;

    /// <summary>
    /// Both an unknown format and a disabled PDF renderer use this 400 code.
    /// </summary>
    private static IResult InvalidFormat(string message)
        => Results.BadRequest(new { error = message, code = "REPORT_EXPORT_FORMAT_INVALID" });
}
