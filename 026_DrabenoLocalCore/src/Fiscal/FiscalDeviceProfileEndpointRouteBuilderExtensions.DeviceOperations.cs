/*
 * Maps the fiscal device operation endpoints: X/Z reports, cancelling the active document,
 * finishing a half-done device session, the pre-sale preflight, resolving a pending cash refund
 * and describing the current device. Each handler builds the tenant, branch and terminal scope
 * from the caller's claims and hands it to FiscalCoordinator, passing no explicit device profile.
 * Device-level failures come back as HTTP 200 with the error inside the body; only a bad report
 * kind is rejected up front. Optimize also calls SalesService to reverse a sale cancellation that
 * the device outcome contradicts.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Fiscal;

public static partial class FiscalDeviceProfileEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Report printing needs fiscal_device.manage, recovery routes need sale.fiscal.recover, and
    /// cashier-facing checks need only sale.create.
    /// </summary>
    static partial void MapDeviceOperationEndpoints(IEndpointRouteBuilder app)
    {
        // Persistent "action-based" mali cihaz operasyonları.
        app.MapPost("/fiscal-devices/report/{kind}", PrintReportAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPost("/fiscal-devices/cancel-active", CancelActiveAsync).RequireAuthorization("sale.create");
        // resolve-stuck and optimize run the same handler, so both stay under the same recovery
        // policy.
        app.MapPost("/fiscal-devices/resolve-stuck", ResolveStuckAsync).RequireAuthorization("sale.fiscal.recover");
        app.MapPost("/fiscal-devices/optimize", OptimizeAsync).RequireAuthorization("sale.fiscal.recover");
        app.MapPost("/fiscal-devices/preflight", PreflightAsync).RequireAuthorization("sale.create");
        app.MapPost("/fiscal-devices/preflight/resolve-cash-refund", ResolveCashRefundAsync).RequireAuthorization("sale.create");
        app.MapGet("/fiscal-devices/current", CurrentAsync).RequireAuthorization("sale.create");
    }

    private static async Task<IResult> PrintReportAsync(
        string kind,
        ClaimsPrincipal user,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        // Upper-casing lets the route accept lower case, so "/report/z" is handled as "Z".
        var normalized = kind.ToUpperInvariant();
        // Any other kind, such as "Y", is refused before the device is contacted.
        if (normalized is not ("X" or "Z"))
        {
            return Invalid("Rapor türü 'X' veya 'Z' olmalıdır.");
        }

        var scope = AuthenticatedScope.From(user);
        var result = await fiscal.PrintReportAsync(scope.TenantId, scope.BranchId, scope.TerminalId, normalized, deviceProfileId: null, ct);
        if (!result.IsSuccess)
        {
            // A failed print still returns 200 with ok = false, so clients must read the body
            // rather than the status code.
            return Results.Ok(new { ok = false, kind = normalized, error = result.Error.UserMessage, code = result.Error.Code });
        }

        // xbrlDeclarationReady is derived only from the kind: true for a Z report and false for an
        // X report.
        return Results.Ok(new
        {
            ok = true,
            kind = normalized,
            reportNo = result.Value.ReportNo,
            printedAtUtc = result.Value.PrintedAtUtc,
            xbrlDeclarationReady = normalized == "Z"
        });
    }

    private static async Task<IResult> CancelActiveAsync(
        ClaimsPrincipal user,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The device decides which document is active; this call passes only the terminal scope.
        var result = await fiscal.CancelActiveDocumentAsync(scope.TenantId, scope.BranchId, scope.TerminalId, deviceProfileId: null, ct);
        // Success and failure both return 200 and differ only in the ok flag, the message and the
        // code.
        return result.IsSuccess
            ? Results.Ok(new { ok = true })
            : Results.Ok(new { ok = false, error = result.Error.UserMessage, code = result.Error.Code });
    }

    /// <summary>Eski "sıkışan satışı çöz" route'u; <see cref="OptimizeAsync"/> ile aynı işi yapar.</summary>
    private static Task<IResult> ResolveStuckAsync(
        ClaimsPrincipal user,
        FiscalCoordinator fiscal,
        Sales.SalesService sales,
        CancellationToken ct)
        => OptimizeAsync(user, fiscal, sales, ct);

    private static async Task<IResult> PreflightAsync(
        [FromBody] FiscalPreflightRequest request,
        ClaimsPrincipal user,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await fiscal.PreflightAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, request?.VatRatesBp ?? [], ct);
        // The verdict and its fields are copied through unchanged; interpreting the verdict is
        // left to the client.
        return Results.Ok(new
        {
            verdict = result.Verdict,
            reason = result.Reason,
            message = result.Message,
            cancelDocumentNo = result.CancelDocumentNo,
            undefinedVatRates = result.UndefinedVatRates,
            pendingSaleDocumentNo = result.PendingSaleDocumentNo,
            notice = result.Notice
        });
    }

    private static async Task<IResult> CurrentAsync(ClaimsPrincipal user, FiscalCoordinator fiscal, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // No physical terminal is given, so the description is built from the authenticated scope
        // alone.
        var info = await fiscal.DescribeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, physicalTerminalId: null, ct);
        return TypedResults.Ok(new CurrentFiscalDeviceResponse(
            info.Provider,
            info.IntegrationEnabled,
            info.SupportsCustomerInvoice,
            info.CustomerInvoiceUnavailableReason,
            info.FiscalMode));
    }

    /// <summary>Cihazdaki bekleyen nakit iadesini çözmeye çalışır ve sonucunu döndürür.</summary>
    private static async Task<IResult> ResolveCashRefundAsync(ClaimsPrincipal user, FiscalCoordinator fiscal, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Whether the refund was resolved is reported in the body; the HTTP status is 200 either
        // way.
        var r = await fiscal.ResolvePendingCashRefundAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        return Results.Ok(new
        {
            resolved = r.Resolved,
            action = r.Action,
            saleId = r.SaleId,
            message = r.Message,
            code = r.Code,
            cancelDocumentNo = r.CancelDocumentNo
        });
    }

    /// <summary>
    /// POST /fiscal-devices/optimize — "Cihaz kuyruğunu boşalt". Cihazın yarım kalmış
    /// oturumunu sonuçlandırır. Cihaz belgeyi tamamladığı hâlde satış iptal edilmiş
    /// görünüyorsa satış iptali otomatik geri alınır; geri alınamazsa nedeni mesaja eklenir.
    /// </summary>
    private static async Task<IResult> OptimizeAsync(
        ClaimsPrincipal user,
        FiscalCoordinator fiscal,
        global::Drabeno.LocalCore.Sales.SalesService sales,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The device outcome tells whether the session was finalized and whether the linked sale
        // is currently cancelled.
        var result = await fiscal.OptimizeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, deviceProfileId: null, ct);

        var saleWasCancelled = result.SaleWasCancelled;
        var reconciled = false;
        string? reconcileError = null;
        // Reversal runs only when all three hold. For example, if the device printed the receipt
        // but the sale shows as cancelled, the cancellation is reversed; any other action leaves
        // the sale untouched.
        if (result.Action == "finalized" && saleWasCancelled && result.SaleId is not null)
        {
            try
            {
                // An exception from the reversal is caught below, so the device result is still
                // returned.
                await sales.ReverseCancellationAsync(result.SaleId, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, ct);
                reconciled = true;
            }
            catch (Exception ex)
            {
                // İptal geri alınamadıysa sessizce yutmak yine "iptalde kaldı"
                // demekti — operatöre NEDENİ gösterilmeli.
                reconcileError = ex.Message;
            }
        }

        // reconciled stays false both when no reversal was needed and when it failed;
        // reconcileError tells these cases apart and is appended to the message.
        return Results.Ok(new
        {
            resolved = result.Resolved,
            action = result.Action,
            saleId = result.SaleId,
            fiscalReceiptNo = result.FiscalReceiptNo,
            saleWasCancelled,
            reconciled,
            reconcileError,
            message = reconcileError is null
                ? result.Message
                : result.Message + " ANCAK satış iptali otomatik geri alınamadı — manuel mutabakat gerekli: " + reconcileError,
            code = result.Code
        });
    }
}
