/*
 * Prints a customer account ticket for an open restaurant check without changing the check; only
 * SELECT queries are issued. The header is loaded and matched to the caller's tenant and branch.
 * Its non-voided lines, posted partial sales, adjustment totals and other posted payments are then
 * read over the same connection and passed together to the print queue. The not-found, not-open
 * and empty-line checks each return before any printing, and the response depends only on the
 * print queue result.
 */
using System.Globalization;
using Dapper;
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>Müşteriye hesap fişi basılır — adisyon <b>kapatılmaz</b>, ödeme alınmaz, stok düşmez.
    /// Yalnız açık adisyon için çalışır; kalemler, parçalı ödemeler, indirim/ikram/ücret satırları,
    /// diğer ödemeler ve kalan tutar fişe yazılır.</summary>
    private static async Task<IResult> PrintAccountTicketAsync(string id, PrintAccountTicketRequest? request,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, PrintQueueService queue, CancellationToken ct)
    {
        // Tenant and branch filter only the header query below; every later query uses just the
        // check id that query matched, and the terminal id is used only when printing.
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        const string cashierClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        // The cashier name printed on the ticket is taken from this name claim of the caller.
        string cashierName = ClaimValue.Required(user, cashierClaim);

        // One opened connection serves every query here and is also passed to the receipt info
        // lookup before it is disposed when the method ends.
        using var conn = factory.Create();
        conn.Open();

        var check = await conn.QuerySingleOrDefaultAsync<CheckAccountRow>(new CommandDefinition(
            """
            SELECT c.check_no, c.grand_total, c.customer_name_snapshot AS customer_name, t.name AS table_name, c.note,
                   c.remaining_amount, c.lifecycle_status
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id=c.table_id
             WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId
            """,
            new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        if (check is null)
        {
            // A check id outside the caller's tenant or branch also yields null here, so it is
            // reported the same as a missing check.
            return NotFound();
        }

        // Yalnız AÇIK adisyonun hesap fişi basılır.
        if (check.lifecycle_status != "Open")
        {
            // Any status other than "Open" gets 409 with CHECK_NOT_OPEN; only "Cancelled" gets the
            // cancelled text, and every other status gets the closed-check text.
            return Results.Json(new { success = false, code = "CHECK_NOT_OPEN",
                message = check.lifecycle_status == "Cancelled"
                    ? "İptal edilmiş adisyonun hesap fişi basılamaz."
                    : "Kapanmış adisyonun hesap fişi basılamaz; satış fişini Satışlar'dan tekrar basın." }, statusCode: 409);
        }

        var lineRows = (await conn.QueryAsync<AccountLineRow>(new CommandDefinition(
            """
            SELECT id, product_id, product_name, quantity, unit, note, unit_price, line_total
              FROM restaurant_check_lines
             WHERE check_id=@CheckId AND NOT is_voided
             ORDER BY line_no
            """, new { CheckId = id }, cancellationToken: ct))).ToList();
        if (lineRows.Count == 0)
        {
            // A check whose lines are all voided also ends here, because voided lines are filtered
            // out by the query.
            return Invalid("Adisyonda ürün yok.");
        }

        // Şube ayarında satır birleştirme açıksa aynı (ürün, birim fiyat, not) satırları tek satır olur;
        // tam sayı olmayan miktarlı satırlar ayrı kalır.
        bool merge = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("merge_sale_lines")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = scope.BranchId }, cancellationToken: ct))) == 1L;
        // With no settings row for the branch the scalar is null, which is not 1, so lines stay
        // unmerged.
        if (merge)
        {
            // A quantity that is not a multiple of 1000 puts the line's own id into the key, so it
            // never groups. Example: lines of 2000 and 1000 with the same product, price and note
            // become one line of 3000 with both totals summed, while a 1500 line stays alone. A
            // null note and an empty note group together, and the merged line keeps the first
            // line's id, name and unit.
            lineRows = lineRows
                .GroupBy(l => (l.product_id, l.unit_price, Note: l.note ?? string.Empty,
                               Bucket: l.quantity % 1000L == 0L ? string.Empty : l.id))
                .Select(g => g.First() with { quantity = g.Sum(l => l.quantity), line_total = g.Sum(l => l.line_total) })
                .ToList();
        }

        // Each ticket item gets an empty modifier list and null for its fourth argument.
        var items = lineRows.Select(l => new PreparationTicketItem(l.id, l.product_id, l.product_name, null,
            Quantity: new QuantityScaled(l.quantity), UnitName: l.unit, ItemNote: l.note,
            Modifiers: Array.Empty<string>(), UnitPriceMinor: l.unit_price, LineTotalMinor: l.line_total)).ToList();

        // Bu adisyondan yapılan parçalı satışlar (tutar + yöntem + mali fiş no): fişe "ÖDEME" bölümü.
        var fiscal = (await conn.QueryAsync<AccountFiscalShareRow>(new CommandDefinition(
            $"""
            SELECT ps.amount,
                   {dialect.TimestampAsText("ps.created_at")} AS created_at,
                   (SELECT MAX(p.method) FROM restaurant_check_payments p WHERE p.partial_sale_id=ps.sale_id) AS method,
                   (SELECT MAX(ft.fiscal_receipt_no) FROM fiscal_transactions ft
                     WHERE ft.sale_id=ps.sale_id AND ft.status='FiscalCompleted') AS fiscal_receipt_no
              FROM restaurant_check_partial_sales ps
             WHERE ps.check_id=@CheckId AND ps.status='Posted'
             ORDER BY ps.created_at, ps.sale_id
            """, new { CheckId = id }, cancellationToken: ct))).ToList();
        // MAX in the query picks a single method and completed receipt number per partial sale. A
        // timestamp that fails to parse leaves the share's time null instead of failing the
        // request, and parsed values without an offset are read as UTC before being converted to
        // local display time.
        var fiscalShares = fiscal.Select(r => new TicketFiscalShare(
            r.amount, r.method, r.fiscal_receipt_no,
            DateTimeOffset.TryParse(r.created_at, null, DateTimeStyles.AssumeUniversal, out var at) ? ReceiptDisplayTime.ToLocal(at) : null)).ToList();

        // İndirim/ikram/ücret düzeltmeleri: iptal edilenler ve cari anlık görüntüsü olanlar hariç;
        // kalem düzeltmeleri yalnız iptal edilmemiş kalemler için sayılır. Yalnız pozitif tutar basılır.
        // Sıra: İndirim → İkram → Servis Bedeli → Kuver Bedeli → diğerleri.
        var adjustRows = await conn.QueryAsync<AccountAdjustmentRow>(new CommandDefinition(
            $"""
            SELECT a.adjustment_type AS "Type", {dialect.AsLong("COALESCE(SUM(a.amount),0)")} AS "Amount"
              FROM restaurant_check_adjustments a
              LEFT JOIN restaurant_check_lines l ON l.id = a.check_line_id
             WHERE a.check_id=@CheckId AND a.cancelled_at IS NULL AND a.pro_cari_snapshot IS NULL
               AND (a.adjustment_type IN ('ServiceCharge','CoverCharge','DeliveryFee')
                    OR (a.adjustment_type IN ('Discount','Complimentary')
                        AND (a.check_line_id IS NULL OR (l.id IS NOT NULL AND NOT l.is_voided))))
             GROUP BY a.adjustment_type
            """, new { CheckId = id }, cancellationToken: ct));
        // Zero or negative totals are dropped. Example: ServiceCharge 500, Discount 200 and
        // DeliveryFee 300 print as Discount, ServiceCharge, DeliveryFee, since DeliveryFee falls
        // into the last rank.
        var adjustments = adjustRows
            .Where(r => r.Amount > 0)
            .OrderBy(r => r.Type switch
            {
                "Discount" => 0,
                "Complimentary" => 1,
                "ServiceCharge" => 2,
                "CoverCharge" => 3,
                _ => 4
            })
            .Select(r => new TicketAdjustment(r.Type, r.Amount))
            .ToList();

        // Parçalı satışa bağlı olmayan diğer ödemeler toplamı.
        long otherPaid = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"SELECT {dialect.AsLong("COALESCE(SUM(applied_amount),0)")} FROM restaurant_check_payments " +
            "WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment' AND partial_sale_id IS NULL",
            new { CheckId = id }, cancellationToken: ct));

        // otherPaid counts only payments with no partial sale, so amounts already listed as fiscal
        // shares are not counted a second time. The receipt info is fetched inline on the same
        // connection with a null transaction.
        PrinterResult<PrintResult>? result = await queue.PrintCheckAccountTicketAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, request?.PrinterId,
            check.table_name, check.customer_name, cashierName, items, check.grand_total, ct,
            await Drabeno.LocalCore.ProCari.ProCariReceiptInfo.ForCheckAsync(conn, null, id, ct),
            check.note, fiscalShares, check.remaining_amount,
            adjustments, otherPaid);

        // An unconfigured printer (null result) still returns 200 with success false. A failed
        // print returns 409 carrying the printer error's code and user message.
        return result is null
            ? Results.Ok(new { success = false, message = "Fiş yazıcısı yapılandırılmamış." })
            : result.IsSuccess
                ? Results.Ok(new { success = true })
                : Results.Json(new { success = false, code = result.Error.Code, message = result.Error.UserMessage }, statusCode: 409);
    }
}
