/*
 * Serves a quick shift-summary report through two POST endpoints, one for an on-screen preview and
 * one for thermal printing. Both endpoints require the report.view policy, the rapor_gelismis
 * module and the owner-only filter. Both then call ComputeAsync, which parses and scopes the
 * filter, composes the summary, resolves a printer and lays the summary out as fixed-width lines.
 * The print path also holds a per-tenant, per-terminal guard in a static dictionary, checks the
 * report-output print setting and maps the printer outcome to JSON. Waste totals are added only to
 * the preview.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Features.Reports.Unified;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Printing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

/// <summary>
/// Hızlı Özet vardiya icmali. Yalnız İşletme Sahibi — <c>report.view</c> yetkisinin
/// üstüne sabit bir kısıt olarak uygulanır.
/// </summary>
public static class QuickSummaryEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Preview route; the print route is written out in full as this path plus /print.
    /// </summary>
    private const string Route = "/api/reports/quick-summary";

    /// <summary>
    /// Public codes sent in the code field of the 403 owner-only response and the 409
    /// concurrent-print response.
    /// </summary>
    public const string ForbiddenCode = "QUICK_SUMMARY_FORBIDDEN";
    public const string PrintInProgressCode = "QUICK_SUMMARY_PRINT_IN_PROGRESS";

    /// <summary>
    /// Keys of prints in progress; only key presence matters and the byte value is unused. Being
    /// static, it is shared by every request in this process, and the Ordinal comparer treats keys
    /// that differ only in case as distinct.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> PrintsInFlight = new(StringComparer.Ordinal);

    public static IEndpointRouteBuilder MapQuickSummaryEndpoints(this IEndpointRouteBuilder app)
    {
        // A caller who passes report.view but is not a tenant administrator still gets a 403 with
        // ForbiddenCode from OwnerOnlyAsync.
        app.MapPost(Route, PreviewAsync)
            .RequireAuthorization("report.view")
            .AddEndpointFilter(OwnerOnlyAsync)
            .RequireModule("rapor_gelismis");

        app.MapPost("/api/reports/quick-summary/print", PrintAsync)
            .RequireAuthorization("report.view")
            .AddEndpointFilter(OwnerOnlyAsync)
            .RequireModule("rapor_gelismis");

        return app;
    }

    // İki ucun da yetki sahibi başka (şube-kapsamlı) uçlara verilebilmesi nedeni,
    // ve gövdedeki hareketlerin İşletme Sahibi dışına sızmaması. Bu doğruluk gerekçesi
    // olduğu için tenant tanımlaması bu kapıyı aşamaz.
    private static async ValueTask<object?> OwnerOnlyAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        // When this check fails, next is never invoked, so the handler and every query behind it
        // are skipped.
        if (context.HttpContext.User.IsTenantAdministrator())
        {
            return await next(context);
        }

        return Results.Json(
            new { error = "Hızlı Özet yalnız İşletme Sahibi (tam yetki) tarafından açılabilir.", code = ForbiddenCode },
            statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>Hızlı Özet önizlemesi.</summary>
    private static async Task<IResult> PreviewAsync(
        QuickSummaryRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        IPrinterResolver resolver,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // The resolved printer target is discarded because the preview never prints. A target is
        // still resolved with no printer id, and its width decides the thermal preview layout.
        var (failure, report, _) = await ComputeAsync(
            request.From, request.To, request.TerminalId, request.CashierId,
            printerId: null, forPrint: false, user, factory, dialect, configuration,
            resolver, clock, loggerFactory, ct);
        // A failure response from parsing, scoping or composing wins; otherwise the report is
        // serialized with the shared report JSON options.
        return failure ?? Results.Json(report, UnifiedReportJson.Options);
    }

    /// <summary>
    /// Ortak hesap: filtre ve kapsam doğrulanır, özet içeriği ve (varsa) yazıcı hedefi üretilir.
    /// </summary>
    private static async Task<(IResult? Failure, QuickSummaryReport Report, UnifiedPrintTarget? Target)> ComputeAsync(
        string? from,
        string? to,
        string? terminalId,
        string? cashierId,
        string? printerId,
        bool forPrint,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        IPrinterResolver resolver,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);

        // Branch and shift filters are fixed to null for this report, and the caller's
        // report.branch.view permission is handed to the parser. A non-null result is an error
        // response that is returned as is.
        var parsed = ReportFilterParser.TryParse(
            from, to, branchId: null, terminalId, cashierId, shiftId: null,
            scope, options, Permissions.Has(user, "report.branch.view"),
            out var filter);
        if (parsed is not null)
        {
            // Report is default here, so callers must check Failure first and never read Report
            // when it is set.
            return (parsed, default!, null)!;
        }

        // Every later query uses scopedFilter, never the raw filter, so the terminal scope applies
        // to the content, the layout and the waste totals.
        var (scopeFailure, scopedFilter) = await ReportTerminalScope.ApplyAsync(factory, scope, filter, ct);
        if (scopeFailure is not null)
        {
            return (scopeFailure, default!, null)!;
        }

        try
        {
            // When the caller has no Name claim, an em dash is passed to the composer as the user
            // label.
            var user0 = user.FindFirstValue(ClaimTypes.Name) ?? "—";
            var content = await QuickSummaryComposer.ComposeAsync(
                factory, dialect, scope, scopedFilter, options, clock, user0, ct);

            var target = await UnifiedReportPrinter.ResolveAsync(factory, resolver, scope, printerId, ct);
            // With no resolved printer the layout falls back to 48 columns. The print path later
            // rejects a null target with NO_PRINTER, so that width only affects the preview.
            var layoutWidth = target?.Width ?? 48;
            var thermalLines = QuickSummaryThermalLayout.Build(content, layoutWidth);

            // Fire & zayi yalnız ekrandaki Hızlı Özet kartına girer; kağıt çıktısı değişmez.
            QuickSummaryWaste? waste = null;
            // Waste is read only for the preview and only for callers with stock.waste.view. A
            // null result from TryTotalsAsync leaves waste null instead of failing the report.
            if (!forPrint && Permissions.Has(user, "stock.waste.view"))
            {
                var wasteTotals = await WasteQuery.TryTotalsAsync(
                    factory, dialect, scope, scopedFilter, options,
                    loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.QuickSummary"),
                    "quick-summary", ct);
                if (wasteTotals is not null)
                {
                    waste = new QuickSummaryWaste(wasteTotals.TotalCostMinor, wasteTotals.MovementCount);
                }
            }

            var report = new QuickSummaryReport(
                content.Header,
                content.Sections,
                new QuickSummaryThermal(layoutWidth, thermalLines),
                waste);
            return (null, report, target);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.QuickSummary").LogError(
                ex, "Hızlı Özet oluşturulamadı. TenantId={TenantId} TerminalId={TerminalId}",
                scope.TenantId, scope.TerminalId);
            return (Results.Json(
                new { error = "Rapor oluşturulamadı. Lütfen tekrar deneyin.", code = "REPORT_GENERATION_FAILED" },
                statusCode: StatusCodes.Status500InternalServerError), default!, null)!;
        }
    }

    /// <summary>Hızlı Özet yazdırma. Aynı kasada eşzamanlı ikinci gönderiş engellenir.</summary>
    private static async Task<IResult> PrintAsync(
        QuickSummaryPrintRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        IPrinterResolver resolver,
        IPrinterAdapterFactory adapters,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports.QuickSummary");
        var scope = AuthenticatedScope.From(user);
        // For example, tenant "t1" and terminal "k2" give the key "t1|k2". Only requests with the
        // same pair contend.
        var guardKey = PrintKey(scope.TenantId, scope.TerminalId);
        // A second print for the same key gets an immediate 409 instead of waiting for the first
        // to finish.
        if (!TryBeginPrint(guardKey))
        {
            return Results.Json(
                new { error = "Hızlı Özet şu anda yazdırılıyor.", code = PrintInProgressCode },
                statusCode: StatusCodes.Status409Conflict);
        }

        // The finally block releases the guard on every exit: early 409s, compute failures,
        // printer failures and exceptions.
        try
        {
            // Rapor çıktısı baskı tanımı kapalıysa Hızlı Özet de yazdırılmaz.
            if (!await DocumentPrintSettings.IsEnabledAsync(
                    factory, scope.TenantId, scope.BranchId,
                    "RAPOR_CIKTISI", ct))
            {
                return Results.Json(
                    new
                    {
                        error = DocumentPrintCatalog.DisabledMessage("RAPOR_CIKTISI"),
                        code = "DOCUMENT_PRINT_DISABLED",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // A blank or whitespace printer id counts as none, so the printer resolver picks the
            // target itself.
            var printerId = string.IsNullOrWhiteSpace(request.PrinterId) ? null : request.PrinterId.Trim();
            var (failure, report, target) = await ComputeAsync(
                request.From, request.To, request.TerminalId, request.CashierId,
                printerId, forPrint: true, user, factory, dialect, configuration,
                resolver, clock, loggerFactory, ct);
            if (failure is not null)
            {
                return failure;
            }

            if (target is null)
            {
                return Results.Json(
                    new
                    {
                        error = "Bu kasaya tanımlı, etkin bir fiş yazıcısı bulunamadı. "
                            + "Yazıcı Ayarları'ndan bir fiş yazıcısı tanımlayın.",
                        code = "NO_PRINTER",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // The lines sent are the thermal lines built in ComputeAsync with the target's width,
            // so they match what the preview lays out for that width.
            var outcome = await UnifiedReportPrinter.PrintAsync(adapters, target, report.Thermal.Lines, logger, ct);
            if (outcome.Sent)
            {
                logger.LogInformation(
                    "Hızlı Özet yazdırıldı. TenantId={TenantId} TerminalId={TerminalId} Printer={PrinterId} Lines={Lines}",
                    scope.TenantId, scope.TerminalId, outcome.PrinterId, outcome.LineCount);
                // The full report is echoed back beside the delivery counts.
                return Results.Json(
                    new
                    {
                        sent = true,
                        received = false,
                        printerName = outcome.PrinterName,
                        lines = outcome.LineCount,
                        chunks = outcome.ChunkCount,
                        report,
                    },
                    UnifiedReportJson.Options);
            }

            logger.LogWarning(
                "Hızlı Özet yazdırılamadı. TenantId={TenantId} Printer={PrinterId} Code={Code} ChunksSent={Sent}/{Total}",
                scope.TenantId, outcome.PrinterId, outcome.ErrorCode, outcome.ChunksSent, outcome.ChunkCount);
            // Bir parça bile gitmişse "gönderilemedi" demek yanlış olur.
            var partial = outcome.ChunksSent > 0;
            var message = partial
                ? $"Rapor yazdırılırken bağlantı kesildi: {outcome.ChunksSent}/{outcome.ChunkCount} parça gönderildi, "
                    + $"yazıcıda KISMİ çıktı olabilir. {outcome.ErrorMessage}"
                : outcome.ErrorMessage ?? "Rapor yazıcıya gönderilemedi.";

            // Print failures return 502; when the adapter gives no error code, REPORT_PRINT_FAILED
            // is used.
            return Results.Json(
                new
                {
                    error = message,
                    code = outcome.ErrorCode ?? "REPORT_PRINT_FAILED",
                    partial,
                    chunksSent = outcome.ChunksSent,
                    chunks = outcome.ChunkCount,
                },
                UnifiedReportJson.Options,
                statusCode: StatusCodes.Status502BadGateway);
        }
        finally
        {
            EndPrint(guardKey);
        }
    }

    /// <summary>Tenant + terminal yazdırma anahtarı.</summary>
    internal static string PrintKey(string tenantId, string terminalId) => tenantId + "|" + terminalId;

    /// <summary>Anahtar zaten tutuluyorsa <c>false</c> (hâlen yazdırıyor); değilse tutar ve <c>true</c> döner.</summary>
    internal static bool TryBeginPrint(string key) => PrintsInFlight.TryAdd(key, 0);

    /// <summary>
    /// Removing a key that is absent is a no-op, so calling this more than once does no harm.
    /// </summary>
    internal static void EndPrint(string key) => PrintsInFlight.TryRemove(key, out _);
}

/// <summary>
/// Request body for the preview; every field is an optional string whose parsing and range checks
/// are left to ReportFilterParser.
/// </summary>
public sealed record QuickSummaryRequest(string? From, string? To, string? TerminalId, string? CashierId);

/// <summary>
/// Same filters as the preview plus an optional printer id, which is trimmed and treated as absent
/// when blank.
/// </summary>
public sealed record QuickSummaryPrintRequest(
    string? From, string? To, string? TerminalId, string? CashierId, string? PrinterId);
