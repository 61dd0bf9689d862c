/*
 * Registers two read endpoints for sales: a filtered list and a single-sale detail. The list
 * validates its query filters, then runs one SQL query scoped to the caller's tenant and terminal.
 * That query joins users and e-invoice documents, and each row is mapped to a SaleListItem with
 * empty-string placeholders turned back into null. The detail path loads the sale through
 * ReturnsService, overlays an e-invoice summary when one exists, and maps
 * ReturnValidationException codes to 404 or 400.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Sales;

/// <summary>KASİYER-2.C — tenant+terminal kapsamlı, kasiyer/vardiya filtreli satış listesi
/// (GET /sales/list).</summary>
public static class SalesListEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Caps the list: the query's LIMIT uses it, and a result that reaches this count is reported
    /// as truncated because more rows may exist.
    /// </summary>
    private const int MaxRows = 500;

    public static IEndpointRouteBuilder MapSalesListEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes require the "report.view" authorization policy.
        app.MapGet("/sales/list", ListAsync).RequireAuthorization("report.view");
        app.MapGet("/sales/{saleId}/detail", GetDetailAsync).RequireAuthorization("report.view");
        return app;
    }

    private static async Task<IResult> ListAsync(string from, string to, string? cashierId, string? shiftId,
        HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // Both bounds are parsed with invariant culture, and a value without an offset is taken as
        // UTC. The window is half-open, so from must be strictly earlier than to; equal bounds are
        // rejected.
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)
            || !DateTimeOffset.TryParse(from, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var fromUtc)
            || !DateTimeOffset.TryParse(to, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var toUtc)
            || fromUtc >= toUtc)
        {
            return Results.BadRequest(new { error = "'from' ve 'to' geçerli ISO 8601 tarih-saat olmalı ve from < to olmalıdır.", code = "FILTER_INVALID" });
        }

        // Both filters are optional, and null means no filter through the SQL "@X IS NULL"
        // branches. A value that is supplied must be a valid ULID.
        if (cashierId is not null && !Ulid.IsValid(cashierId))
            return Results.BadRequest(new { error = "'cashierId' geçerli bir ULID(26) olmalıdır.", code = "FILTER_INVALID" });
        if (shiftId is not null && !Ulid.IsValid(shiftId))
            return Results.BadRequest(new { error = "'shiftId' geçerli bir ULID(26) olmalıdır.", code = "FILTER_INVALID" });

        // Tenant and terminal come from the authenticated user rather than from the query string,
        // so the list covers only the caller's own terminal.
        var scope = AuthenticatedScope.From(http.User);

        using var conn = factory.Create();
        conn.Open();
        // The completion time is selected as text through the dialect and parsed back below, and
        // the line count comes from a correlated subquery. Only the four listed statuses are
        // returned, newest first.
        var rows = await conn.QueryListSafeAsync<SaleListRow>(new CommandDefinition(
            "SELECT s.id AS SaleId, s.document_no AS ReceiptNumber, " + dialect.TimestampAsText("s.completed_at") + """
             AS CompletedAt,
                   COALESCE(u.full_name, s.cashier_name_snapshot, '—') AS Cashier,
                   s.status AS Status, s.grand_total AS GrandTotal,
                   CAST((SELECT COUNT(*) FROM sale_lines sl WHERE sl.sale_id = s.id) AS INTEGER) AS LineCount,
                   s.fiscal_status AS FiscalStatus,
                   -- NULL DEĞİL '' : QueryListSafeAsync deserializer'ı İLK satırdan üretir; ilk satır iptal değilse
                   -- SQLite ifade sütununun NULL değerinden tip çıkaramaz ve /sales/list 500 verir (yukarıdaki not).
                   CASE WHEN s.status = 'Cancelled' THEN COALESCE(s.cancel_kind, 'User') ELSE '' END AS CancelKind,
                   -- e-Belge (F4) — aynı sorguda LEFT JOIN (N+1 yok); NULL yerine '' (yukarıdaki ifade-sütunu notu).
                   CASE WHEN d.app_type = 1 THEN 'EFATURA' WHEN d.app_type = 3 THEN 'EARSIV' ELSE '' END AS EInvoiceKind,
                   COALESCE(d.status, '') AS EInvoiceStatus,
                   COALESCE(d.invoice_id, '') AS EInvoiceNo
              FROM sales s LEFT JOIN users u ON u.id = s.user_id
              LEFT JOIN sale_einvoice_documents d ON d.sale_id = s.id
             WHERE s.tenant_id=@TenantId AND s.terminal_id=@TerminalId
               AND (@CashierId IS NULL OR s.user_id=@CashierId)
               AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND s.status IN ('Completed','Refunded','PartiallyRefunded','Cancelled')
             ORDER BY s.completed_at DESC
             LIMIT @MaxRows
            """, new { TenantId = scope.TenantId, TerminalId = scope.TerminalId, CashierId = cashierId,
                ShiftId = shiftId, FromUtc = fromUtc, ToUtc = toUtc, MaxRows }, cancellationToken: ct));

        // CompletedAt is parsed with invariant culture. Empty strings that the SQL produced in
        // place of NULL become null again here.
        var items = rows.Select(r => new SaleListItem(r.SaleId, r.ReceiptNumber,
            DateTimeOffset.Parse(r.CompletedAt, System.Globalization.CultureInfo.InvariantCulture),
            r.Cashier, r.Status, r.GrandTotal, r.LineCount, r.FiscalStatus,
            string.IsNullOrEmpty(r.CancelKind) ? null : r.CancelKind,
            string.IsNullOrEmpty(r.EInvoiceKind) ? null : r.EInvoiceKind,
            string.IsNullOrEmpty(r.EInvoiceStatus) ? null : r.EInvoiceStatus,
            string.IsNullOrEmpty(r.EInvoiceNo) ? null : r.EInvoiceNo));
        // truncated is true once the row count reaches MaxRows, so exactly 500 rows reports true
        // even when no further sales exist.
        return Results.Ok(new { items, truncated = rows.Count >= MaxRows });
    }

    private static async Task<IResult> GetDetailAsync(string saleId, HttpContext http,
        ReturnsService returns, SaleEInvoiceDocumentStore eInvoiceDocs, CancellationToken ct)
    {
        try
        {
            var scope = AuthenticatedScope.From(http.User);
            // The sale is looked up within the caller's scope, and lookup failures surface as
            // ReturnValidationException.
            var sale = await returns.GetSaleAsync(saleId, scope, ct);
            // e-Belge: zarf + event'lerden tek-zarf özeti — read-side, kopya yok; e-Belge
            // yoksa NULL.
            var summary = await eInvoiceDocs.GetSummaryAsync(scope.TenantId, sale.SaleId, ct);
            // The with expression copies the sale record and replaces only the three e-invoice
            // fields; without a summary the sale is returned as loaded.
            var result = summary is null
                ? sale
                : sale with { EInvoiceKind = summary.Kind, EInvoiceStatus = summary.Status, EInvoiceNo = summary.InvoiceNo };
            return Results.Ok(result);
        }
        catch (ReturnValidationException ex) when (ex.Code == "RECEIPT_NOT_FOUND")
        {
            // Only the RECEIPT_NOT_FOUND code maps to 404; every other validation code falls
            // through to a 400.
            return Results.NotFound(new { error = ex.Message, code = ex.Code });
        }
        catch (ReturnValidationException ex)
        {
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
    }

    /// <summary>
    /// Text columns are non-nullable strings, matching the query's COALESCE and CASE defaults,
    /// while GrandTotal and LineCount are read as long.
    /// </summary>
    private sealed record SaleListRow(string SaleId, string ReceiptNumber, string CompletedAt,
        string Cashier, string Status, long GrandTotal, long LineCount, string FiscalStatus,
        string CancelKind, string EInvoiceKind, string EInvoiceStatus, string EInvoiceNo);
}
