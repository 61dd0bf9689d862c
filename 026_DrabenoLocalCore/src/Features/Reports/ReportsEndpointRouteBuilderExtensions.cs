using System.Diagnostics;
using System.Data;
using System.Linq;
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.QuickSummary;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Features.Reports.Unified;
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// "Raporlama" modülünün HTTP yüzeyi: <c>/api/reports/*</c> altındaki uçlar.
/// Tüm uçlar <c>report.view</c> (fire raporu <c>stock.waste.view</c>, stok
/// mutabakatı <c>audit.view</c>) yetkisi ister; gelişmiş raporlar ayrıca
/// <c>rapor_gelismis</c> modülüne bağlıdır.
///
/// Akış emniyeti: yanlış filtre her zaman <c>400</c> cevabıdır; rapor
/// üretiminde beklenmeyen hata <c>500 REPORT_GENERATION_FAILED</c> döner.
/// </summary>
public static class ReportsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers every route on the builder and returns the same builder so calls can be chained.
    /// Each route carries its own permission, and some carry the `rapor_gelismis` module gate.
    /// </summary>
    public static IEndpointRouteBuilder MapReportsEndpoints(this IEndpointRouteBuilder app)
    {
        // End-of-day needs only ReportView and no module. Waste data inside it is still shown only
        // when the caller has the waste permission, which the handler checks itself.
        app.MapGet("/api/reports/end-of-day", GetEndOfDayAsync)
            .RequireAuthorization(Permissions.ReportView);

        app.MapGet("/api/reports/terminals", GetTerminalsAsync)
            .RequireAuthorization(Permissions.ReportView);

        app.MapGet("/api/reports/cash", GetCashAsync)
            .RequireAuthorization(Permissions.ReportView);

        // Expense, cashier, detailed and the other gated reports add
        // `RequireModule("rapor_gelismis")` on top of the permission, so both must pass.
        app.MapGet("/api/reports/expense", GetExpenseAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/cashier", GetCashierAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/sales", GetSalesAsync)
            .RequireAuthorization(Permissions.ReportView);

        app.MapGet("/api/reports/detailed", GetDetailedAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/slow-moving", GetSlowMovingAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/stock", GetStockAsync)
            .RequireAuthorization(Permissions.ReportView);

        // Profitability and profit-loss pass CostView as well as ReportView to the authorization
        // call, unlike the stock report, which checks CostView only inside the handler.
        app.MapGet("/api/reports/profitability", GetProfitabilityAsync)
            .RequireAuthorization(Permissions.ReportView, Permissions.CostView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/profit-loss", GetProfitLossAsync)
            .RequireAuthorization(Permissions.ReportView, Permissions.CostView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/vat", GetVatAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/supplier-purchases", GetSupplierPurchasesAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        app.MapGet("/api/reports/ikram", GetIkramAsync)
            .RequireAuthorization(Permissions.ReportView)
            .RequireModule("rapor_gelismis");

        // This permission is a string literal rather than a Permissions constant.
        // `GetEndOfDayAsync` checks the same literal before it adds waste totals, so renaming it
        // means changing both places.
        app.MapGet("/api/reports/waste", GetWasteAsync)
            .RequireAuthorization("stock.waste.view")
            .RequireModule("rapor_gelismis");

        // Stock reconciliation is gated by AuditView instead of ReportView, so a user with only
        // report rights cannot reach it.
        app.MapGet("/api/reports/stock-reconciliation", GetStockReconciliationAsync)
            .RequireAuthorization(Permissions.AuditView)
            .RequireModule("rapor_gelismis");

        // More report routes are added by these extension methods, after all the routes above.
        app.MapUnifiedReportEndpoints();
        app.MapQuickSummaryEndpoints();
        app.MapDeliverySettledAtOrderReportEndpoints();

        return app;
    }

    /// <summary>
    /// Lists the terminals in the caller's scope, narrowed by branch permission. For example, with
    /// scope terminal T1 and stored terminals T1, T2 and T3, a caller without ReportBranchView gets
    /// only T1, marked as current. A caller with the permission gets all three, and only T1 is
    /// marked current.
    /// </summary>
    private static async Task<IResult> GetTerminalsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // This flag both filters the list below and is echoed in the response next to the caller's
        // own terminal id.
        var canViewBranch = Permissions.Has(user, Permissions.ReportBranchView);
        var terminals = await ReportTerminalScope.ListAsync(factory, scope, ct);
        var items = new List<ReportTerminalItem>();
        // The ids are compared with ordinal matching, so a terminal id counts as the caller's only
        // when it matches exactly, including case.
        items.AddRange(terminals
            .Where(t => canViewBranch ||
                string.Equals(t.Id, scope.TerminalId, StringComparison.Ordinal))
            .Select(t => new ReportTerminalItem(
                t.Id,
                t.Name,
                string.Equals(t.Id, scope.TerminalId, StringComparison.Ordinal))));
        return Results.Ok(new ReportTerminalsResponse(
            canViewBranch,
            scope.TerminalId,
            items));
    }

    /// <summary>
    /// Runs the stock reconciliation directly, outside the shared runners. It takes no date or
    /// branch query parameters and parses no filter. Exceptions from the query are not caught here,
    /// so they do not become the `REPORT_GENERATION_FAILED` body.
    /// </summary>
    private static async Task<IResult> GetStockReconciliationAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IConfiguration configuration,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The options are read here only for the query timeout, which is passed to the query in
        // seconds.
        var options = ReportsOptions.FromConfiguration(configuration);
        // `using var` keeps the connection open until the method returns, which is after the
        // awaited query and the building of the response.
        using var conn = factory.Create();
        // The connection is opened synchronously before it is handed over, and the query runs with
        // no transaction (`tx: null`).
        conn.Open();
        var result = await StockReconciliationQuery.RunAsync(
            conn, tx: null, scope, clock.GetUtcNow(),
            options.QueryTimeoutSeconds, ct);
        // Mismatch rows are projected to camelCase fields. Ledger, balance and difference
        // quantities stay in minor units, as the query returned them. `hasMismatch` comes from the
        // result, not from counting the list here.
        return Results.Ok(new
        {
            asOfUtc = result.AsOfUtc,
            hasMismatch = result.HasMismatch,
            mismatches = result.Mismatches.Select(m => new
            {
                warehouseId = m.WarehouseId,
                warehouseName = m.WarehouseName,
                productId = m.ProductId,
                productName = m.ProductName,
                ledgerQuantityMinor = m.LedgerQuantityMinor,
                balanceQuantityMinor = m.BalanceQuantityMinor,
                differenceMinor = m.DifferenceMinor,
            }),
        });
    }

    /// <summary>
    /// Uses the async-projection runner because the end-of-day body may need a second awaited query
    /// for waste totals after the main report is built.
    /// </summary>
    private static Task<IResult> GetEndOfDayAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        // Rapor detayına ek olarak, yetki varsa fire özeti de
        // gün sonu görünümünde sunulur.
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async report =>
            {
                // The waste totals are queried only when the caller holds `stock.waste.view`;
                // otherwise null goes to MapEndOfDay. The query takes the filter carried on the
                // built report, so its range matches the day report. It uses the same logger
                // category and report name as the runner.
                var waste = Permissions.Has(user, "stock.waste.view")
                    ? await Queries.WasteQuery.TryTotalsAsync(
                        factory, dialect, AuthenticatedScope.From(user),
                        report.Filter, ReportsOptions.FromConfiguration(configuration),
                        loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports"),
                        reportName: "end-of-day", ct)
                    : null;
                // The end-of-day mapping also receives whether the caller holds
                // CourierSettlementView, so the same report can be shaped differently per user.
                return new
                {
                    filter = ReportWireMapper.MapFilter(report.Filter),
                    context = ReportWireMapper.MapContext(report.Context),
                    endOfDay = ReportWireMapper.MapEndOfDay(
                        report.EndOfDay,
                        waste,
                        Permissions.Has(user, Permissions.CourierSettlementView)),
                };
            },
            reportName: "end-of-day",
            ct);

    /// <summary>
    /// Validates the extra `warehouseId` filter that only the waste report takes, then hands
    /// everything else to the extended runner.
    /// </summary>
    private static Task<IResult> GetWasteAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        [FromQuery] string? warehouseId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // A null, empty or whitespace-only value means no warehouse filter. Any other value is
        // trimmed before it is checked, so " X " is checked as "X".
        var warehouse = string.IsNullOrWhiteSpace(warehouseId) ? null : warehouseId.Trim();
        // A value that fails ULID validation returns 400 with `REPORT_FILTER_INVALID` before the
        // runner is called. No filter parsing or database work happens in that case.
        if (warehouse is not null && !Domain.Ulid.IsValid(warehouse))
        {
            return Task.FromResult<IResult>(Results.BadRequest(new
            {
                error = "'warehouseId' geçerli bir ULID(26) olmalıdır.",
                code = "REPORT_FILTER_INVALID",
            }));
        }
        // The lambda parameters hide the outer factory, dialect, clock and ct, but the runner
        // passes back the same instances. The trimmed warehouse is captured by the closure.
        return RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory,
            dialect, configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeWasteAsync(
                    factory, dialect, scope, filter, warehouse, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                waste = ReportWireMapper.MapWaste(report),
            },
            reportName: "waste",
            ct);
    }

    /// <summary>
    /// Cash report: the shared detailed read model is built and only its cash part is mapped, along
    /// with the filter and context.
    /// </summary>
    private static Task<IResult> GetCashAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => new
            {
                filter = ReportWireMapper.MapFilter(report.Filter),
                context = ReportWireMapper.MapContext(report.Context),
                cash = ReportWireMapper.MapCash(report.Cash),
            },
            reportName: "cash",
            ct);

    /// <summary>
    /// Expense report: the same detailed read model as the other simple endpoints, with only its
    /// expense part projected.
    /// </summary>
    private static Task<IResult> GetExpenseAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => new
            {
                filter = ReportWireMapper.MapFilter(report.Filter),
                context = ReportWireMapper.MapContext(report.Context),
                expense = ReportWireMapper.MapExpense(report.Expense),
            },
            reportName: "expense",
            ct);

    /// <summary>
    /// Cashier report: the same detailed read model as the other simple endpoints, with only its
    /// cashier part projected.
    /// </summary>
    private static Task<IResult> GetCashierAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => new
            {
                filter = ReportWireMapper.MapFilter(report.Filter),
                context = ReportWireMapper.MapContext(report.Context),
                cashier = ReportWireMapper.MapCashier(report.Cashier),
            },
            reportName: "cashier",
            ct);

    /// <summary>
    /// Sales report: the same detailed read model as the other simple endpoints, with only its
    /// sales part projected.
    /// </summary>
    private static Task<IResult> GetSalesAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => new
            {
                filter = ReportWireMapper.MapFilter(report.Filter),
                context = ReportWireMapper.MapContext(report.Context),
                sales = ReportWireMapper.MapSales(report.Sales),
            },
            reportName: "sales",
            ct);

    /// <summary>
    /// The detailed report maps the whole read model instead of one part. The courier settlement
    /// permission is passed so the mapper can choose what that section shows.
    /// </summary>
    private static Task<IResult> GetDetailedAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => ReportWireMapper.MapDetailed(
                report, Permissions.Has(user, Permissions.CourierSettlementView)),
            reportName: "detailed",
            ct);

    /// <summary>
    /// Slow-moving report: built by the extended composer. The composer's context and echoed filter
    /// are placed in the body unchanged.
    /// </summary>
    private static Task<IResult> GetSlowMovingAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeSlowMovingAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                slowMoving = ReportWireMapper.MapSlowMoving(report),
            },
            reportName: "slow-moving",
            ct);

    /// <summary>
    /// The route needs only ReportView, so a caller without CostView still gets the stock report.
    /// The flag passed to MapStock decides what that caller sees of cost.
    /// </summary>
    private static Task<IResult> GetStockAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeStockAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                stock = ReportWireMapper.MapStock(
                    report, Permissions.Has(user, Permissions.CostView)),
            },
            reportName: "stock",
            ct);

    /// <summary>
    /// Profitability report: built through the extended runner. CostView is already enforced at the
    /// route, so nothing more is checked here.
    /// </summary>
    private static Task<IResult> GetProfitabilityAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeProfitabilityAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                profitability = ReportWireMapper.MapProfitability(report),
            },
            reportName: "profitability",
            ct);

    /// <summary>
    /// Profit-loss only accepts date, branch and terminal filters. A non-blank `cashierId` or
    /// `shiftId` gives 400 with `REPORT_FILTER_INVALID` before the runner starts. A whitespace-only
    /// value counts as absent and is replaced by an explicit null, so `?shiftId=%20` goes ahead as
    /// if it were not sent.
    /// </summary>
    private static Task<IResult> GetProfitLossAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => !string.IsNullOrWhiteSpace(cashierId) || !string.IsNullOrWhiteSpace(shiftId)
            ? Task.FromResult<IResult>(Results.BadRequest(new
            {
                error = "Kâr/zarar kasiyer ya da vardiyaya göre alınamaz; yalnız tarih aralığı seçin.",
                code = "REPORT_FILTER_INVALID",
            }))
            : RunExtendedAsync(
                from, to, branchId, terminalId, cashierId: null, shiftId: null, user,
                factory, dialect, configuration, clock, loggerFactory,
                async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                    await ExtendedReportComposer.ComposeProfitLossAsync(
                        factory, dialect, scope, filter, options, clock, pdf, ct),
                (ctx, filter, report) => new
                {
                    filter,
                    context = ctx,
                    profitLoss = ReportWireMapper.MapProfitLoss(report),
                },
                reportName: "profit-loss",
                ct);

    /// <summary>
    /// VAT report: built and projected like the other extended reports, under the `vat` key.
    /// </summary>
    private static Task<IResult> GetVatAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeVatAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                vat = ReportWireMapper.MapVat(report),
            },
            reportName: "vat",
            ct);

    /// <summary>
    /// Built by `ExtendedReportComposer.ComposeIkramAsync` and projected under the `ikram` key, in
    /// the same way as the other extended reports.
    /// </summary>
    private static Task<IResult> GetIkramAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeIkramAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                ikram = ReportWireMapper.MapIkram(report),
            },
            reportName: "ikram",
            ct);

    /// <summary>
    /// Supplier purchases report: built through the extended runner and projected under the
    /// `supplierPurchases` key.
    /// </summary>
    private static Task<IResult> GetSupplierPurchasesAsync(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? branchId,
        [FromQuery] string? terminalId,
        [FromQuery] string? cashierId,
        [FromQuery] string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
        => RunExtendedAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            async (factory, dialect, scope, filter, options, clock, pdf, ct) =>
                await ExtendedReportComposer.ComposeSupplierPurchasesAsync(
                    factory, dialect, scope, filter, options, clock, pdf, ct),
            (ctx, filter, report) => new
            {
                filter,
                context = ctx,
                supplierPurchases = ReportWireMapper.MapSupplierPurchases(report),
            },
            reportName: "supplier-purchases",
            ct);

    /// <summary>
    /// Genişletilmiş raporlar için çalıştırıcı: filtre, terminal kapsamı,
    /// süre ölçümü ve hata zarfı <see cref="RunAsync(string?, string?, string?, string?, string?, string?, ClaimsPrincipal, IDbConnectionFactory, SqlDialect, IConfiguration, TimeProvider, ILoggerFactory, Func{DetailedReportReadModel, Task{object?}}, string, CancellationToken)"/>
    /// ile aynıdır; rapor gövdesini verilen birleştirici üretir.
    /// </summary>
    private static async Task<IResult> RunExtendedAsync<T>(
        string? from, string? to, string? branchId, string? terminalId,
        string? cashierId, string? shiftId, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, IConfiguration configuration,
        TimeProvider clock, ILoggerFactory loggerFactory,
        Func<IDbConnectionFactory, SqlDialect, AuthenticatedScope, ReportFilterRange,
             ReportsOptions, TimeProvider, bool, CancellationToken,
             Task<(object? Context, object? Filter, T Report)>> compose,
        Func<object?, object?, T, object> project,
        string reportName, CancellationToken ct)
    {
        // The scope, options and logger are built per request. The logger category is the same
        // string used by the end-of-day waste query, so both log under one category.
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports");

        // The parser receives whether the caller holds ReportBranchView along with the scope and
        // options. A non-null result is an error response and is returned as it is.
        var filterResult = ReportFilterParser.TryParse(
            from, to, branchId, terminalId, cashierId, shiftId, scope, options,
            Permissions.Has(user, Permissions.ReportBranchView),
            out var filter);
        if (filterResult is not null)
        {
            return filterResult;
        }

        // Terminal scoping runs only after a successful parse. The `!` relies on TryParse setting
        // the filter whenever it returns null. From here on, the scoped filter replaces the parsed
        // one.
        var (terminalError, scopedFilter) = await ReportTerminalScope.ApplyAsync(
            factory, scope, filter!, ct);
        if (terminalError is not null)
        {
            return terminalError;
        }

        // Timing starts only after validation, so ElapsedMs measures report building, not parsing
        // or terminal lookup.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The composer returns the context and echoed filter along with the typed report. The
            // PDF flag comes from options, not from the request.
            var (context, echoFilter, report) = await compose(
                factory, dialect, scope, scopedFilter!, options, clock,
                options.PdfRendererAvailable, ct);
            stopwatch.Stop();
            logger.LogInformation(
                "Rapor oluşturuldu. Report={ReportName} TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                reportName, scope.TenantId, scope.TerminalId,
                stopwatch.ElapsedMilliseconds);
            // Projection runs after the stopwatch stops and the success log is written, so its
            // time is not in ElapsedMs. It is still inside the try, so a projection exception also
            // becomes a 500.
            return Results.Json(project(context, echoFilter, report), ReportJson.Options);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this request's own token is rethrown, so an aborted request is
            // neither logged as an error nor answered with a 500. An OperationCanceledException
            // from another source goes to the generic handler below.
            throw;
        }
        catch (Exception ex)
        {
            // The stopwatch is still running here, so ElapsedMs is the time until the failure.
            // Tenant and terminal come from the scope for correlation.
            logger.LogError(
                ex,
                "Rapor oluşturma başarısız. Report={ReportName} TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                reportName, scope.TenantId, scope.TerminalId,
                stopwatch.ElapsedMilliseconds);
            // The client gets only a fixed message and code with status 500; the exception details
            // go only to the log.
            return Results.Json(
                new
                {
                    error = "Rapor oluşturulamadı. Lütfen tekrar deneyin.",
                    code = "REPORT_GENERATION_FAILED",
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    // Rapor uçlarının aynı filtre/yetki/zaman/hata-zarfı standardını
    // devralan paylaşılan çalıştırıcı.
    private static Task<IResult> RunAsync(
        string? from,
        string? to,
        string? branchId,
        string? terminalId,
        string? cashierId,
        string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        Func<DetailedReportReadModel, object?> project,
        string reportName,
        CancellationToken ct)
        => RunAsync(
            from, to, branchId, terminalId, cashierId, shiftId, user, factory, dialect,
            configuration, clock, loggerFactory,
            report => Task.FromResult<object?>(project(report)),
            reportName,
            ct);

    /// <summary>
    /// Core runner for the simple reports; the sync-projection overload wraps its delegate with
    /// Task.FromResult and forwards here. It always builds the full `DetailedReportReadModel` with
    /// DetailedReportComposer, whichever endpoint called, and leaves choosing the response part to
    /// the projection.
    /// </summary>
    private static async Task<IResult> RunAsync(
        string? from,
        string? to,
        string? branchId,
        string? terminalId,
        string? cashierId,
        string? shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        Func<DetailedReportReadModel, Task<object?>> project,
        string reportName,
        CancellationToken ct)
    {
        // Same per-request setup as the extended runner, with the same logger category.
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Features.Reports");

        // Filtre doğrulaması veritabanı ÖNCESİ biter: yanlış istek pahalı sorguya
        // hiç ulaşmaz.
        var filterResult = ReportFilterParser.TryParse(
            from, to, branchId, terminalId, cashierId, shiftId, scope, options,
            Permissions.Has(user, Permissions.ReportBranchView),
            out var filter);
        // A non-null parse result is already a complete error response, so it is returned as it
        // is.
        if (filterResult is not null)
        {
            return filterResult;
        }

        // Narrows the parsed filter to the caller's terminals. The `!` relies on TryParse having
        // set the filter when it returned null.
        var (terminalError, scopedFilter) = await ReportTerminalScope.ApplyAsync(
            factory, scope, filter!, ct);
        // A terminal scoping error is returned as it is, before the stopwatch starts and before
        // any report is built.
        if (terminalError is not null)
        {
            return terminalError;
        }

        // Timing starts after validation. Unlike the extended runner, the awaited projection below
        // falls inside the timed window.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The scoped filter, options and PDF availability flag are passed down, so the read
            // model reflects the narrowed terminal scope.
            var report = await DetailedReportComposer.ComposeAsync(
                factory, dialect, scope, scopedFilter!, options, clock,
                options.PdfRendererAvailable, ct);
            // The projection is awaited before the stopwatch stops. For end-of-day, the extra
            // waste query time is therefore included in ElapsedMs, and a failure there also
            // becomes a 500.
            var body = await project(report);
            stopwatch.Stop();
            logger.LogInformation(
                "Rapor oluşturuldu. Report={ReportName} TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                reportName,
                scope.TenantId,
                scope.TerminalId,
                stopwatch.ElapsedMilliseconds);
            // Serialized with ReportJson.Options, the same settings the extended runner uses, so
            // every report shares one JSON shape.
            return Results.Json(body, ReportJson.Options);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation tied to this request's token is rethrown instead of being logged or
            // turned into a 500. Other cancellations fall through to the generic handler.
            throw;
        }
        catch (Exception ex)
        {
            // Logs the failure with the exception, report name, tenant, terminal and time elapsed
            // until the failure, since the client response carries none of these.
            logger.LogError(
                ex,
                "Rapor oluşturma başarısız. Report={ReportName} TenantId={TenantId} TerminalId={TerminalId} ElapsedMs={ElapsedMs}",
                reportName,
                scope.TenantId,
                scope.TerminalId,
                stopwatch.ElapsedMilliseconds);
            // Same fixed error body and 500 status as the extended runner, so clients can handle
            // both kinds of report in one way.
            return Results.Json(
                new
                {
                    error = "Rapor oluşturulamadı. Lütfen tekrar deneyin.",
                    code = "REPORT_GENERATION_FAILED",
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
