/*
 * Maps authenticated HTTP endpoints that build a unified report for a time range or a shift, save
 * it as a snapshot under a reference number, and then let callers read, list, preview, print or
 * export that snapshot. Generation works out the time window and terminal, composes the report,
 * saves it, and then looks for an earlier printed snapshot of the same filter whose content
 * differs. Every endpoint that takes a reference goes through LoadAuthorizedAsync before anything
 * else. That method checks the reference, loads the snapshot, enforces terminal scope and trims
 * the report to the caller's permissions, and only then is the section choice parsed. Printing
 * uses a static in-flight set keyed by tenant and reference and refuses unconfirmed reprints,
 * while exporting is gated by an injected concurrency limiter and a configurable timeout.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Export;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Printing;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Birleşik rapor uçları — <c>/api/reports/unified/*</c>. <c>report.view</c> ve <c>module.rapor_gelismis</c>;
/// dosya biçimleri (<c>/export</c>) ayrıca <c>report.export</c> + <c>export_data</c> ister.
/// </summary>
public static class UnifiedReportEndpointRouteBuilderExtensions
{
    private const string Prefix = "/api/reports/unified";

    /// <summary>Aynı raporun eşzamanlı olarak iki kez yazıcıya gönderilmesini önler.</summary>
    private static readonly ConcurrentDictionary<string, byte> PrintsInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers eight routes, each requiring the report.view policy and the rapor_gelismis module.
    /// The literal routes shifts, history and cashiers sit beside the {reference} pattern, and
    /// ASP.NET Core routing ranks literal segments above parameters, so a request for shifts is not
    /// treated as a report reference.
    /// </summary>
    public static IEndpointRouteBuilder MapUnifiedReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost($"{Prefix}/generate", GenerateAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapGet($"{Prefix}/shifts", ShiftsAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapGet($"{Prefix}/history", HistoryAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapGet($"{Prefix}/cashiers", CashiersAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapGet($"{Prefix}/{{reference}}", GetAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapGet($"{Prefix}/{{reference}}/thermal", ThermalPreviewAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        app.MapPost($"{Prefix}/{{reference}}/print", PrintAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");

        // Both policies must pass here, and the license filter for ExportData is applied on top,
        // so export is the only route that needs more than report.view.
        app.MapGet($"{Prefix}/{{reference}}/export", ExportAsync)
            .RequireAuthorization("report.view", "report.export")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ExportData))
            .RequireModule("rapor_gelismis");

        return app;
    }

    /// <summary>
    /// Builds and stores a new snapshot. When RangeShiftId is set, that shift's open and close
    /// times replace From and To. The filter is then checked by the parser and by the
    /// terminal-scope step before the report is composed, saved, logged and audited.
    /// </summary>
    private static async Task<IResult> GenerateAsync(
        UnifiedReportGenerateRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        IModuleEntitlementService modules,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.Unified");

        var from = request.From;
        var to = request.To;
        var terminalId = request.TerminalId;
        string? shiftLabel = null;

        // A blank or whitespace shift id means the request's own From, To and TerminalId are used
        // unchanged.
        if (!string.IsNullOrWhiteSpace(request.RangeShiftId))
        {
            // The shift is looked up only within the caller's tenant and branch, so a shift from
            // another branch gives the same 404 as one that does not exist.
            var shift = await LoadShiftAsync(factory, dialect, scope, request.RangeShiftId.Trim(), ct);
            if (shift is null)
            {
                return Results.Json(new { error = "Vardiya bulunamadı.", code = "SHIFT_NOT_FOUND" }, statusCode: 404);
            }

            // The branch time zone is used only to format the human-readable shift label; the
            // filter bounds stay in UTC.
            var zone = await BranchZoneAsync(factory, scope, ct);
            var openedAt = ReportTimeHelper.ParseUtc(shift.OpenedAt);
            var closedAt = shift.ClosedAt == null ? (DateTimeOffset?)null : ReportTimeHelper.ParseUtc(shift.ClosedAt);
            from = openedAt.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // A shift that is still open ends at the current clock time, and one second is added
            // to the end. For example, a shift closed at 17:30:00Z yields to = 17:30:01Z in
            // round-trip "O" format.
            var to2 = closedAt ?? clock.GetUtcNow();
            to2 = to2.AddSeconds(1);
            to = to2.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

            // The shift's terminal is adopted only if the request named no terminal and the shift
            // belongs to a different terminal than the caller's. A shift on the caller's own
            // terminal leaves terminalId null.
            if (terminalId is null && !string.Equals(shift.TerminalId, scope.TerminalId, StringComparison.Ordinal))
            {
                terminalId = shift.TerminalId;
            }

            // The label is the shift user's name (or a dash), the local opening date-time, and
            // then either the local closing HH:mm or the fixed open-shift text when ClosedAt is
            // null.
            shiftLabel = $"{shift.UserName ?? "—"} · {UnifiedReportFormat.LocalDateTime(openedAt, zone)}–" +
                         (closedAt is { } c ? TimeZoneInfo.ConvertTime(c, zone).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "açık");
        }

        // The parser receives the possibly replaced bounds and whether the caller holds
        // report.branch.view. Any non-null result is an error response that is returned as is.
        var badRequest = ReportFilterParser.TryParse(from, to, null, terminalId, request.CashierId, null, scope,
            options, Permissions.Has(user, "report.branch.view"), out var filter);
        if (badRequest is not null)
        {
            return badRequest;
        }

        (badRequest, filter) = await ReportTerminalScope.ApplyAsync(factory, scope, filter, ct);
        // ReportTerminalScope may still reject the request or return an adjusted filter, and that
        // adjusted filter is the one used from here on.
        if (badRequest is not null)
        {
            return badRequest;
        }

        // The requester carries the name claim (a dash if missing), a permission check bound to
        // this user, and the shift label, which is null for plain date ranges.
        var requester = new UnifiedReportRequester(
            user.FindFirstValue(ClaimTypes.Name) ?? "—",
            permission => Permissions.Has(user, permission),
            shiftLabel);

        // The elapsed time covers composing, saving and the prior-print lookup. The same figure
        // goes to both the log line and the audit payload.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Whether the online_pazar module is enabled is passed to the composer as the
            // orderPilotActive flag.
            var orderPilotActive = await modules.IsEnabledAsync("online_pazar", ct);
            var report = await UnifiedReportComposer.ComposeAsync(factory, dialect, scope, filter, options, clock,
                requester, orderPilotActive, ct);

            // The snapshot must be saved first, because the prior-print lookup compares against
            // the content hash the save returns.
            var saved = await UnifiedReportSnapshotStore.SaveAsync(factory, dialect, scope, filter, report, clock, ct);
            var prior = await UnifiedReportSnapshotStore.FindPriorPrintedWithDifferentContentAsync(
                factory, dialect, scope, filter, saved.ContentHash, ct);

            stopwatch.Stop();
            logger.LogInformation(
                "Birleşik rapor oluşturuldu. Reference={Reference} TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                saved.ReferenceNo, scope.TenantId, scope.TerminalId, stopwatch.ElapsedMilliseconds);

            await UnifiedReportAudit.SafeLogAsync(factory, dialect, scope,
                "report.unified.generate", saved.ReferenceNo,
                new
                {
                    from = filter.FromUtc, to = filter.ToUtc, terminal = filter.TerminalId ?? "all",
                    cashier = filter.CashierId, range = request.RangeShiftId, hash = saved.ContentHash,
                    elapsedMs = stopwatch.ElapsedMilliseconds
                }, http.TraceIdentifier, clock, logger, ct);

            // A freshly generated snapshot has never been printed, so printCount is 0 and
            // lastPrintedAtUtc is null. priorPrinted is whatever the store found for the same
            // filter.
            return Results.Json(new { report = saved, printCount = 0, lastPrintedAtUtc = (DateTimeOffset?)null, priorPrinted = prior },
                UnifiedReportJson.Options);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation triggered by the request token is rethrown. Any other exception,
            // including cancellation from a different source, becomes the generic 500 below.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Birleşik rapor oluşturulamadı. TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                scope.TenantId, scope.TerminalId, stopwatch.ElapsedMilliseconds);
            return Results.Json(new { error = "Rapor oluşturulamadı. Lütfen tekrar deneyin.", code = "REPORT_GENERATION_FAILED" },
                statusCode: 500);
        }
    }

    /// <summary>
    /// Returns a stored snapshot after the shared reference, scope and permission checks.
    /// priorPrinted is always null here, unlike in the generate response.
    /// </summary>
    private static async Task<IResult> GetAsync(
        string reference, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var (error, loaded) = await LoadAuthorizedAsync(reference, user, factory, dialect, ct);
        if (error is not null)
        {
            return error;
        }

        // When error is null, LoadAuthorizedAsync always supplies a value, so the null-forgiving
        // access is safe to rely on.
        var (info, report) = loaded!.Value;
        return Results.Json(new { report, printCount = info.PrintCount, lastPrintedAtUtc = info.LastPrintedAtUtc, priorPrinted = (object?)null }, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Lists recent snapshots, fetching limit rows (20 by default) and filtering them afterwards. A
    /// caller without report.branch.view can therefore receive fewer rows than the limit.
    /// </summary>
    private static async Task<IResult> HistoryAsync(
        int? limit, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var canViewBranch = Permissions.Has(user, "report.branch.view");
        var snapshots = await UnifiedReportSnapshotStore.ListRecentAsync(factory, dialect, scope, limit ?? 20, ct);

        // Without branch view, only snapshots scoped to the caller's own terminal remain.
        // All-terminal snapshots, whose ScopeTerminalId is null, are dropped unless the caller's
        // own TerminalId is also null.
        return Results.Json(new
        {
            snapshots = snapshots
                .Where(i => canViewBranch || string.Equals(i.ScopeTerminalId, scope.TerminalId, StringComparison.Ordinal))
                .Select(i => new
                {
                    reference = i.ReferenceNo,
                    createdAtUtc = i.CreatedAtUtc,
                    fromUtc = i.FromUtc,
                    toUtc = i.ToUtc,
                    allTerminals = i.ScopeTerminalId is null,
                    printCount = i.PrintCount,
                    lastPrintedAtUtc = i.LastPrintedAtUtc
                })
        }, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Lists the twelve most recently opened shifts in the caller's branch, either for one terminal
    /// or, with terminalId "all" (any letter case), for every terminal.
    /// </summary>
    private static async Task<IResult> ShiftsAsync(
        string? terminalId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var all = string.Equals(terminalId, "all", StringComparison.OrdinalIgnoreCase);
        // A missing or blank terminalId falls back to the caller's own terminal. With "all", the
        // target is unused because the SQL short-circuits on @All = 1.
        var target = string.IsNullOrWhiteSpace(terminalId) || all ? scope.TerminalId : terminalId.Trim();

        // Asking for all terminals or for another terminal needs report.branch.view; only the
        // caller's own terminal is open to everyone with report.view.
        if ((all || !string.Equals(target, scope.TerminalId, StringComparison.Ordinal))
            && !Permissions.Has(user, "report.branch.view"))
        {
            return Results.Json(new { error = "Diğer kasaların vardiyalarını görme yetkiniz yok.", code = "REPORT_FORBIDDEN_SCOPE" }, statusCode: 403);
        }

        using var conn = factory.Create();
        // Timestamps are selected as text through the dialect and parsed afterwards by
        // ReportTimeHelper.ParseUtc, so the rows carry strings rather than provider-specific date
        // types.
        var sql = $@"SELECT sh.id AS Id, sh.terminal_id AS TerminalId, {dialect.TimestampAsText("sh.opened_at")} AS OpenedAt,
       {dialect.TimestampAsText("sh.closed_at")} AS ClosedAt, sh.status AS Status, u.full_name AS UserName, t.name AS TerminalName
  FROM shifts sh
  LEFT JOIN users u ON u.id = sh.user_id AND u.tenant_id = sh.tenant_id
  LEFT JOIN terminals t ON t.id = sh.terminal_id AND t.tenant_id = sh.tenant_id
 WHERE sh.tenant_id=@TenantId AND sh.branch_id=@BranchId
   AND (@All = 1 OR sh.terminal_id=@Target)
 ORDER BY sh.opened_at DESC
 LIMIT 12";
        // The all flag is sent as the integer 1 or 0 so that it can be compared with = 1 in SQL.
        var rows = await conn.QueryAsync<ShiftRow>(new CommandDefinition(sql,
            new { scope.TenantId, scope.BranchId, Target = target, All = all ? 1 : 0 }, cancellationToken: ct));

        // isOpen is true only when status equals "Open" exactly, in ordinal case; any other status
        // value counts as closed.
        return Results.Json(new
        {
            shifts = rows.Select(r => new
            {
                id = r.Id,
                terminalId = r.TerminalId,
                terminalName = r.TerminalName,
                userName = r.UserName,
                openedAt = ReportTimeHelper.ParseUtc(r.OpenedAt),
                closedAt = r.ClosedAt == null ? (DateTimeOffset?)null : ReportTimeHelper.ParseUtc(r.ClosedAt),
                isOpen = r.Status == "Open"
            })
        }, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Returns every active user of the tenant, ordered by full name. This list is not limited by
    /// branch or terminal and needs no permission beyond the route's.
    /// </summary>
    private static async Task<IResult> CashiersAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        const string sql = "SELECT id AS Id, full_name AS FullName FROM users WHERE tenant_id=@TenantId AND is_active=1 ORDER BY full_name";
        var rows = await conn.QueryAsync<CashierRow>(new CommandDefinition(sql, new { scope.TenantId }, cancellationToken: ct));

        return Results.Json(new { cashiers = rows.Select(r => new { id = r.Id, fullName = r.FullName }) }, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Builds the thermal line layout without sending anything to a printer, so the client can
    /// preview the same lines PrintAsync would produce for the same printer, sections and print
    /// count.
    /// </summary>
    private static async Task<IResult> ThermalPreviewAsync(
        string reference, string? sections, string? printerId, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, IPrinterResolver resolver, TimeProvider clock, CancellationToken ct)
    {
        var (error, loaded) = await LoadAuthorizedAsync(reference, user, factory, dialect, ct);
        if (error is not null)
        {
            return error;
        }

        var (info, report) = loaded!.Value;
        // A missing sections parameter means all sections. An empty or comma-only value splits to
        // an empty list, which ParseSections rejects.
        var (sectionError, selected) = ParseSections(report, sections?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (sectionError is not null)
        {
            return sectionError;
        }

        var scope = AuthenticatedScope.From(user);
        var target = await UnifiedReportPrinter.ResolveAsync(factory, resolver, scope,
            string.IsNullOrWhiteSpace(printerId) ? null : printerId, ct);
        // With no resolvable printer, the preview falls back to 48 characters per line and the
        // printer field is null.
        var width = target?.Width ?? 48;
        var lines = UnifiedThermalLayout.Build(report, selected, width, new UnifiedThermalContext(clock.GetUtcNow(), info.PrintCount));

        // chunkCount is a ceiling division by 120 lines; for example, 241 lines give (241 + 119) /
        // 120 = 3 chunks.
        return Results.Json(new
        {
            width,
            printer = target is null ? null : new
            {
                id = target.Printer.Id, name = target.Printer.Name, paperWidthMm = target.Printer.PaperWidthMm,
                charactersPerLine = target.Printer.CharactersPerLine, encoding = target.Printer.Encoding,
                rasterFontPt = target.Profile.RasterFontPt
            },
            lines,
            lineCount = lines.Count,
            chunkCount = (lines.Count + 120 - 1) / 120,
            printCount = info.PrintCount,
            lastPrintedAtUtc = info.LastPrintedAtUtc
        }, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Sends the snapshot to a receipt printer. Requests are refused for an unconfirmed reprint,
    /// for a print already in flight for the same tenant and reference, for a disabled document
    /// type, or when no printer is found. After sending, the print counter is updated and an audit
    /// entry is written.
    /// </summary>
    private static async Task<IResult> PrintAsync(
        string reference, UnifiedReportPrintRequest request, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, IPrinterResolver resolver,
        IPrinterAdapterFactory adapters, TimeProvider clock, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.Unified");

        var (error, loaded) = await LoadAuthorizedAsync(reference, user, factory, dialect, ct);
        if (error is not null)
        {
            return error;
        }

        var (info, report) = loaded!.Value;
        var (sectionError, selected) = ParseSections(report, request.Sections);
        if (sectionError is not null)
        {
            return sectionError;
        }

        // Any earlier print returns 409 with the current count, unless the client sets
        // ConfirmReprint.
        if (info.PrintCount > 0 && !request.ConfirmReprint)
        {
            return Results.Json(new
            {
                error = $"Bu rapor ({info.ReferenceNo}) daha önce {info.PrintCount} kez yazıcıya gönderildi. Tekrar basılırsa çift çıktı oluşur.",
                code = "REPORT_ALREADY_PRINTED",
                printCount = info.PrintCount,
                lastPrintedAtUtc = info.LastPrintedAtUtc
            }, UnifiedReportJson.Options, statusCode: 409);
        }

        var scope = AuthenticatedScope.From(user);
        // The key combines tenant and reference, so the same reference number under different
        // tenants does not block.
        var flightKey = scope.TenantId + "|" + info.ReferenceNo;
        // The dictionary is static and shared by every request in this process. TryAdd fails when
        // another request already holds the key, and the finally block releases it on every path
        // after this point, early returns included.
        if (!PrintsInFlight.TryAdd(flightKey, default))
        {
            return Results.Json(new { error = "Bu rapor şu anda yazdırılıyor.", code = "REPORT_PRINT_IN_PROGRESS" }, statusCode: 409);
        }

        try
        {
            // Printing for the RAPOR_CIKTISI document type can be switched off per tenant and
            // branch. When it is off, the request gets 409 and nothing is sent.
            var settings = await DocumentPrintSettings.IsEnabledAsync(factory, scope.TenantId, scope.BranchId,
                "RAPOR_CIKTISI", ct);
            if (!settings)
                return Results.Json(new
                {
                    error = DocumentPrintCatalog.DisabledMessage("RAPOR_CIKTISI"),
                    code = "DOCUMENT_PRINT_DISABLED"
                }, statusCode: 409);

            var target = await UnifiedReportPrinter.ResolveAsync(factory, resolver, scope,
                string.IsNullOrWhiteSpace(request.PrinterId) ? null : request.PrinterId, ct);
            if (target is null)
            {
                return Results.Json(new
                {
                    error = "Bu kasaya tanımlı, etkin bir fiş yazıcısı bulunamadı. Yazıcı Ayarları'ndan bir fiş yazıcısı tanımlayın.",
                    code = "NO_PRINTER"
                }, statusCode: 409);
            }

            // The layout is built with the target's width and the print count before this print,
            // the same inputs the thermal preview uses.
            var lines = UnifiedThermalLayout.Build(report, selected, target.Width, new UnifiedThermalContext(clock.GetUtcNow(), info.PrintCount));
            var outcome = await UnifiedReportPrinter.PrintAsync(adapters, target, lines, logger, ct);

            // A null selection is recorded as every section id of the permission-filtered report.
            // The payload is shared by the success and failure audit entries.
            var details = new
            {
                sections = (selected ?? report.Sections.Select(s => s.Id)).ToArray(),
                outcome.PrinterId, outcome.PrinterName, lines = outcome.LineCount, outcome.ChunksSent,
                chunks = outcome.ChunkCount, outcome.BytesSent, previousPrintCount = info.PrintCount,
                hash = info.ContentHash, error = outcome.ErrorCode
            };

            long printCount = info.PrintCount;
            if (outcome.Sent || outcome.ChunksSent > 0)
            {
                // Kısmî başarıda da sayacı artır; bayat sayaç çift baskıya kapı açar.
                printCount = await UnifiedReportSnapshotStore.MarkPrintedAsync(factory, scope, info.Id, clock, ct);
            }

            // A full send is audited as a reprint when the count before this request was above
            // zero, and otherwise as a first print.
            if (outcome.Sent)
            {
                await UnifiedReportAudit.SafeLogAsync(factory, dialect, scope,
                    info.PrintCount > 0 ? "report.unified.reprint" : "report.unified.print",
                    info.ReferenceNo, details, http.TraceIdentifier, clock, logger, ct);

                return Results.Json(new
                {
                    success = true, partial = false, printer = outcome.PrinterName, lines = outcome.LineCount,
                    chunks = outcome.ChunkCount, printCount
                }, UnifiedReportJson.Options);
            }

            // A failed or partial send is audited as print_failed, and the response is 502.
            await UnifiedReportAudit.SafeLogAsync(factory, dialect, scope,
                "report.unified.print_failed", info.ReferenceNo, details, http.TraceIdentifier, clock, logger, ct);

            // Partial means at least one chunk reached the printer. For example, 2 of 3 chunks
            // sent gives a message saying 2/3 parts were sent, and the counter has already been
            // raised.
            var partial = outcome.ChunksSent > 0;
            return Results.Json(new
            {
                error = partial
                    ? $"Rapor yazdırılırken bağlantı kesildi: {outcome.ChunksSent}/{outcome.ChunkCount} parça gönderildi, yazıcıda KISMİ çıktı olabilir. {outcome.ErrorMessage}"
                    : (outcome.ErrorMessage ?? "Rapor yazıcıya gönderilemedi."),
                code = outcome.ErrorCode ?? "REPORT_PRINT_FAILED",
                partialDelivery = partial, chunksSent = outcome.ChunksSent, chunkCount = outcome.ChunkCount, printCount
            }, UnifiedReportJson.Options, statusCode: 502);
        }
        finally
        {
            // Releasing the key lets a later print or reprint of the same report proceed.
            PrintsInFlight.TryRemove(flightKey, out _);
        }
    }

    /// <summary>
    /// Renders the snapshot as an xlsx, docx or pdf file. Checks run in this order: format,
    /// authorization, sections, then a concurrency slot. Rendering is bounded by both the request
    /// token and a timeout taken from configuration.
    /// </summary>
    private static async Task<IResult> ExportAsync(
        string reference, string? format, string? sections, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, IConfiguration configuration, TimeProvider clock,
        ILoggerFactory loggerFactory, ReportExportConcurrencyLimiter limiter,
        IReportTableExcelRenderer excelRenderer, IReportTablePdfRenderer pdfRenderer, IReportTableWordRenderer wordRenderer,
        CancellationToken ct)
    {
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.Unified");

        var normalized = format?.Trim().ToLowerInvariant();
        // Format matching ignores case and surrounding spaces. pdf is refused with the same 400 as
        // an unknown format when the options report no PDF renderer.
        if (normalized is not ("xlsx" or "docx" or "pdf") || (normalized == "pdf" && !options.PdfRendererAvailable))
        {
            return Results.Json(new { error = "'format' xlsx, docx veya pdf olmalıdır.", code = "REPORT_EXPORT_FORMAT_INVALID" }, statusCode: 400);
        }

        var (error, loaded) = await LoadAuthorizedAsync(reference, user, factory, dialect, ct);
        if (error is not null)
        {
            return error;
        }

        var (info, report) = loaded!.Value;
        var (sectionError, selected) = ParseSections(report, sections?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (sectionError is not null)
        {
            return sectionError;
        }

        var scope = AuthenticatedScope.From(user);
        // The table document is built before a limiter slot is taken, so a busy limiter still
        // costs this conversion.
        var document = UnifiedReportExport.ToTableDocument(report, selected);

        // If no slot is free, the request gets 503 right away. That return sits outside the try,
        // so Release runs only after a successful TryAcquire.
        if (!limiter.TryAcquire())
        {
            return Results.Json(new
            {
                error = "Şu anda çok fazla dışa aktarma isteği işleniyor. Lütfen birkaç saniye sonra tekrar deneyin.",
                code = "REPORT_EXPORT_BUSY"
            }, statusCode: 503);
        }

        try
        {
            // When the timeout fires but the request token does not, the resulting cancellation is
            // not rethrown and is reported as the generic 500.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(options.ExportTimeoutSeconds));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            var file = normalized switch
            {
                "xlsx" => await excelRenderer.RenderAsync(document, linked.Token),
                "docx" => await wordRenderer.RenderAsync(document, linked.Token),
                _ => await pdfRenderer.RenderAsync(document, linked.Token)
            };

            await UnifiedReportAudit.SafeLogAsync(factory, dialect, scope, "report.unified.export",
                info.ReferenceNo, new { format = normalized, sections = selected?.ToArray(), bytes = (long)file.Content.Length },
                http.TraceIdentifier, clock, logger, ct);

            // The file name is a fixed prefix, the snapshot's reference number and the normalized
            // extension.
            var fileName = "birlesik-rapor_" + info.ReferenceNo + "." + normalized;
            return Results.File(file.Content, file.ContentType, fileName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Birleşik rapor dışa aktarılamadı. Reference={Reference} Format={Format}", info.ReferenceNo, normalized);
            // Export failures share the REPORT_GENERATION_FAILED code with generation failures.
            return Results.Json(new { error = "Rapor dışa aktarılamadı. Lütfen tekrar deneyin.", code = "REPORT_GENERATION_FAILED" }, statusCode: 500);
        }
        finally
        {
            limiter.Release();
        }
    }

    /// <summary>
    /// Shared gate for reference-based routes. It returns either an error result or the snapshot
    /// metadata with the report already filtered to what this user may see, never both.
    /// </summary>
    private static async Task<(IResult? Error, (UnifiedSnapshotInfo Info, UnifiedReport Report)? Loaded)> LoadAuthorizedAsync(
        string reference, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var normalizedReference = (reference ?? string.Empty).Trim();
        // After trimming, a reference must be 1 to 40 characters, and anything else is a 400
        // before the store is queried. A null route value is treated as empty.
        if (normalizedReference.Length is > 40 or 0)
        {
            return (Results.Json(new { error = "Geçersiz rapor referansı.", code = "REPORT_FILTER_INVALID" }, statusCode: 400), null);
        }

        var loaded = await UnifiedReportSnapshotStore.LoadAsync(factory, dialect, scope, normalizedReference, ct);
        if (loaded is null)
        {
            return (Results.Json(new { error = "Rapor bulunamadı (anlık görüntüler 35 gün saklanır).", code = "REPORT_NOT_FOUND" }, statusCode: 404), null);
        }

        var (info, report) = loaded.Value;
        // A snapshot scoped to another terminal, or to all terminals (null scope), needs
        // report.branch.view; one scoped to the caller's own terminal does not.
        if (!string.Equals(info.ScopeTerminalId, scope.TerminalId, StringComparison.Ordinal)
            && !Permissions.Has(user, "report.branch.view"))
        {
            return (Results.Json(new { error = "Bu raporun kapsamındaki kasaları görme yetkiniz yok.", code = "REPORT_FORBIDDEN_SCOPE" }, statusCode: 403), null);
        }

        // Section-level access is applied here, so later section selection, preview, printing and
        // export all work on the trimmed report.
        return (null, (info, UnifiedReportAccess.FilterFor(report, permission => Permissions.Has(user, permission))));
    }

    /// <summary>İstenen bölüm kimliklerini doğrular; <c>null</c> tüm bölümler demektir, bilinmeyen veya boş seçim reddedilir.</summary>
    private static (IResult? Error, IReadOnlyCollection<string>? Selected) ParseSections(UnifiedReport report, IReadOnlyList<string>? requested)
    {
        // A null list means all sections and skips validation.
        if (requested is null)
        {
            return (null, null);
        }

        // Known ids come from the already permission-filtered report, so a section hidden from
        // this user is rejected as unknown, not silently skipped.
        var known = report.Sections.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var unknown = requested.Where(r => !known.Contains(r)).ToList();
        if (unknown.Count > 0)
        {
            return (Results.Json(new { error = "Bilinmeyen rapor bölümü: " + string.Join(", ", unknown), code = "REPORT_FILTER_INVALID" }, statusCode: 400), null);
        }

        // The unknown check runs first, and an empty list passes it, so this branch is the one
        // that rejects an empty selection.
        if (requested.Count == 0)
        {
            return (Results.Json(new { error = "En az bir rapor bölümü seçin.", code = "REPORT_FILTER_INVALID" }, statusCode: 400), null);
        }

        // Duplicate ids collapse in the set; the set is compared with ordinal, case-sensitive
        // rules, matching the known-id check.
        return (null, requested.ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Loads one shift by id, restricted to the caller's tenant and branch, with the user's name
    /// and the terminal's name when those rows exist. Dapper's QuerySingleOrDefaultAsync returns
    /// null for no row and throws if more than one row matches.
    /// </summary>
    private static async Task<ShiftRow?> LoadShiftAsync(IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, string shiftId, CancellationToken ct)
    {
        using var conn = factory.Create();
        var sql = $@"SELECT sh.id AS Id, sh.terminal_id AS TerminalId, {dialect.TimestampAsText("sh.opened_at")} AS OpenedAt,
       {dialect.TimestampAsText("sh.closed_at")} AS ClosedAt, sh.status AS Status, u.full_name AS UserName, t.name AS TerminalName
  FROM shifts sh
  LEFT JOIN users u ON u.id = sh.user_id AND u.tenant_id = sh.tenant_id
  LEFT JOIN terminals t ON t.id = sh.terminal_id AND t.tenant_id = sh.tenant_id
 WHERE sh.id=@Id AND sh.tenant_id=@TenantId AND sh.branch_id=@BranchId";
        return await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(sql,
            new { Id = shiftId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
    }

    /// <summary>
    /// Reads the branch's timezone column, which is null when no branch row matches, and hands it
    /// to ReportTime.Resolve.
    /// </summary>
    private static async Task<TimeZoneInfo> BranchZoneAsync(IDbConnectionFactory factory, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = factory.Create();
        var tz = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT timezone FROM branches WHERE id=@BranchId AND tenant_id=@TenantId", new { scope.BranchId, scope.TenantId }, cancellationToken: ct));
        return ReportTime.Resolve(tz);
    }

    /// <summary>
    /// Dapper fills these records through their constructors, matching the SQL column aliases to
    /// the parameter names.
    /// </summary>
    private sealed record CashierRow(string Id, string FullName);

    /// <summary>
    /// OpenedAt and ClosedAt are text produced by the dialect's TimestampAsText; ClosedAt is null
    /// while the shift is still open.
    /// </summary>
    private sealed record ShiftRow(string Id, string TerminalId, string OpenedAt, string? ClosedAt, string Status, string? UserName, string? TerminalName);
}
