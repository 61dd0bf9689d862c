/*
 * Serves the restaurant check endpoints for closed checks and Pro Cari discount overrides:
 * toggling an open check's Pro Cari discount, listing closed checks, describing reopen options and
 * starting a reopen. The override runs inside one serializable transaction that measures the Pro
 * Cari adjustment total before and after the toggle and records both amounts in an audit entry.
 * The closed-check list has two modes. Without a date it returns the newest closed checks since
 * yesterday. With a date, managers get a branch business-day window that is over-fetched in SQL
 * and then filtered exactly in memory. The list and the reopen options both read check rows
 * through the shared ReopenCandidateSelect column list.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.DayEnd;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// The guards run in order, and each failure rolls back before returning: a missing check gives
    /// not found, a check that isn't Open is rejected, and any posted payment blocks the change.
    /// Only after the guards pass is the disabled flag set, totals rebuilt and the audit row
    /// written.
    /// </summary>
    private static async Task<IResult> OverrideCheckProCariOnceAsync(string id, RestaurantCheckProCariOverrideRequest request, string action, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the payment guard, the before/after sums and the writes on
        // one consistent snapshot of this check's rows.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open") return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
            // Even a single posted payment above zero blocks the override; refunds and non-Posted
            // rows are excluded by PostedPaymentTotalAsync.
            if (await PostedPaymentTotalAsync(conn, tx, id, ct) > 0) return Rollback(tx, Invalid("Ödeme alınmış adisyonda Pro Cari indirimi değiştirilemez.", "CHECK_HAS_PAYMENTS"));
            // Sums only active adjustments that carry a Pro Cari snapshot; COALESCE yields 0 when
            // the check has none.
            var oldAmount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@Id AND cancelled_at IS NULL AND pro_cari_snapshot IS NOT NULL", new { Id = id }, tx, cancellationToken: ct));
            // Only the exact action "REMOVE" disables the discount; any other action value passes
            // false and re-enables it. The reason is trimmed, and a null reason stays null.
            await ProCariCheckPricing.SetDisabledAsync(conn, tx, id, action == "REMOVE", request.Reason?.Trim(), scope.UserId, ct);
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            // Read after RecomputeTotalsAsync, so it reflects the adjustments the recompute leaves
            // behind rather than the pre-toggle state.
            var newAmount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@Id AND cancelled_at IS NULL AND pro_cari_snapshot IS NOT NULL", new { Id = id }, tx, cancellationToken: ct));
            // The audit's before side holds the old sum and customer, and the after side holds the
            // action, new sum and reason. For example, removing a 1500 discount would log amount
            // 1500 before and 0 after.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "pro_cari.discount_override", "RestaurantCheck", id, new { amount = oldAmount, customerId = check.cari_id }, new { action, amount = newAmount, reason = request.Reason?.Trim() }, now, ct);
            // The detail is loaded inside the transaction before commit, so the response matches
            // exactly what is committed.
            var output = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(output);
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Counts only rows with status Posted and kind Payment, so other payment kinds never lift the
    /// total; returns 0 for a check without payments.
    /// </summary>
    private static Task<long> PostedPaymentTotalAsync(IDbConnection conn, IDbTransaction tx, string checkId, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(SUM(applied_amount),0) FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment'", new { Id = checkId }, tx, cancellationToken: ct));

    /// <summary>
    /// Dialect helpers render booleans as ints and timestamps as text, so ReopenCandidateRow reads
    /// closed_at and the other timestamps as strings. online_link counts linked marketplace orders,
    /// and fiscal_receipt_no takes the most recently started FiscalCompleted transaction. Callers
    /// append their own WHERE, ORDER BY and LIMIT after the shared body.
    /// </summary>
    private static string ReopenCandidateSelect(SqlDialect dialect)
        => $"""
SELECT c.id, c.check_no, c.check_type, c.table_id, t.name AS table_name, c.guest_count,
       c.lifecycle_status, c.sale_id, c.order_source, c.cari_id,
       c.customer_phone_snapshot, c.customer_name_snapshot, c.delivery_address_snapshot,
       c.delivery_region_snapshot, c.delivery_courier_name, c.collection_method,
       {dialect.BoolAsInt("c.settled_at_order")} AS settled_at_order,
       {dialect.TimestampAsText("c.business_date")} AS business_date,
       {dialect.TimestampAsText("c.closed_at")} AS closed_at, c.grand_total,
       (SELECT COUNT(*) FROM online_marketplace_orders o WHERE o.check_id = c.id) AS online_link,
       s.status AS sale_status, s.fiscal_status, s.terminal_id AS sale_terminal_id, s.document_no,
       {dialect.TimestampAsText("s.completed_at")} AS sale_completed_at,
       {dialect.TimestampAsText("s.created_at")} AS sale_created_at,
       COALESCE(s.loyalty_discount, 0) AS loyalty_discount,
       (SELECT ft.fiscal_receipt_no FROM fiscal_transactions ft
         WHERE ft.sale_id = c.sale_id AND ft.status = 'FiscalCompleted'
         ORDER BY ft.started_at DESC LIMIT 1) AS fiscal_receipt_no
{ReopenCandidateSqlBody}
""";

    private static async Task<IResult> ListClosedChecksAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct, string? date = null)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        List<ReopenCandidateRow> rows;
        string? businessDate = null;
        var truncated = false;
        IReadOnlyList<ShiftWindowRow> shifts;
        HashSet<string> reopened;
        // Default mode uses the date of UTC now minus one day, compared against business_date,
        // capped at 200 rows with the newest closed first; truncated stays false here even when
        // the cap is hit.
        if (string.IsNullOrWhiteSpace(date))
        {
            var since = now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            rows = (await conn.QueryListSafeAsync<ReopenCandidateRow>(new CommandDefinition(ReopenCandidateSelect(dialect) + @"
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.business_date >= " + dialect.DateFromText("@Since") + @"
 ORDER BY c.closed_at DESC
 LIMIT 200", new { scope.TenantId, scope.BranchId, Since = since }, cancellationToken: ct))).ToList();
        }
        else
        {
            // Date filtering is manager-only; other users get 403 before any business-day lookup
            // runs.
            if (!Permissions.IsManager(user))
                return Results.Json(new { error = "Kapanan siparişlerde tarih filtresi yalnız işletme sahibi ya da müdür içindir.", code = "MANAGER_REQUIRED" }, statusCode: 403);
            // Takvim günü değil, şubenin iş günü esas alınır.
            var (zone, dayStart) = await BranchBusinessDayClockAsync(conn, dialect, scope.BranchId, ct);
            // today is the branch-local date of the current business day's start, not the UTC
            // calendar date.
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
                BusinessDay.CurrentDayStartUtc(now, zone, dayStart), zone).DateTime);
            DateOnly day;
            // The preset match is trimmed and case-insensitive. Explicit dates must be strict
            // yyyy-MM-dd and not after today, otherwise the request gets 400 FILTER_INVALID.
            switch (date.Trim().ToLowerInvariant())
            {
                case "today":
                    day = today;
                    break;
                case "yesterday":
                    day = today.AddDays(-1);
                    break;
                default:
                    if (!DateOnly.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) || day > today)
                        return Results.BadRequest(new { error = "'date' today, yesterday ya da bugünden ileri olmayan yyyy-MM-dd olmalı.", code = "FILTER_INVALID" });
                    break;
            }
            businessDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Filtre iş günü penceresinden geniş ön ile sorgular, sonra kesin
            // süzer — timestamp biçimi ne olursa olsun satır atlanmaz.
            var from = BusinessDay.DayStartUtc(day, zone, dayStart);
            // The default window is half-open, from the chosen day's business start up to the next
            // day's start.
            var to = BusinessDay.DayStartUtc(day.AddDays(1), zone, dayStart);
            var preset = date.Trim().ToLowerInvariant();
            // Bugün ya da dün seçildiyse ve gün sonu penceresi tanımlıysa aralık
            // o pencereden alınır; geçmiş günler iş günü başlangıcına göre kalır.
            if (preset is "today" or "yesterday")
            {
                // A configured day-end window replaces the business-day window only for the
                // presets. Today then runs from the current start to now plus one minute.
                // Yesterday runs between the previous and current starts, and only if a previous
                // start exists; otherwise the business-day window stays.
                var dayEnd = await DayEndSettingsStore.ResolveWindowAsync(conn, null, dialect, scope.BranchId, now, ct);
                if (dayEnd is not null)
                {
                    if (preset == "today")
                    {
                        from = dayEnd.CurrentStartUtc;
                        to = now.AddMinutes(1);
                    }
                    else if (dayEnd.PreviousStartUtc is { } prevStart)
                    {
                        from = prevStart;
                        to = dayEnd.CurrentStartUtc;
                    }
                }
            }
            const int scanSd = ClosedListScanLimit;
            // The SQL bounds are widened by one day on each side and sent as round-trip UTC text,
            // so differing stored timestamp formats can't drop rows at the edges. Exactness comes
            // from the in-memory filter below.
            var scanned = await conn.QueryListSafeAsync<ReopenCandidateRow>(new CommandDefinition(ReopenCandidateSelect(dialect) + $@"
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.closed_at >= {dialect.TimestampFromText("@FromWide")} AND c.closed_at < {dialect.TimestampFromText("@ToWide")}
 ORDER BY c.closed_at DESC
 LIMIT {scanSd}",
                new
                {
                    scope.TenantId, scope.BranchId, FromWide = from.AddDays(-1).ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture), ToWide = to.AddDays(1).ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                }, cancellationToken: ct));
            // Rows whose closed_at doesn't parse are dropped. Text without an offset is read as
            // UTC before the half-open from/to comparison.
            rows = scanned.Where(r => DateTimeOffset.TryParse(r.closed_at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) && at >= from && at < to).ToList();
            // The list is flagged truncated when more rows matched than the display cap, or when
            // the scan filled its limit, since rows inside the window may then have been cut off
            // by the scan.
            truncated = rows.Count > ClosedListMaxRows || !(scanned.Count < scanSd);
            // Rows are ordered by closed_at descending, so trimming keeps the newest
            // ClosedListMaxRows.
            if (rows.Count > ClosedListMaxRows) rows.RemoveRange(ClosedListMaxRows, rows.Count - ClosedListMaxRows);
        }
        // Shift windows are loaded in both modes, because every row's reopenable flag is judged
        // against them and now.
        var shiftList = await LoadShiftWindowsAsync(conn, null, dialect, scope, ct);
        shifts = shiftList;
        // The reopen query is skipped when there are no rows, avoiding an empty IN list. Only
        // completed reopens whose method isn't Continue mark a check as reopened, and ids are
        // compared ordinally.
        reopened = rows.Count == 0 ? new HashSet<string>(StringComparer.Ordinal) : (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT check_id FROM restaurant_check_reopens WHERE tenant_id=@TenantId AND check_id IN @Ids AND method<>'Continue' AND status='Completed'",
            new { scope.TenantId, Ids = rows.Select(r => r.id).ToArray() }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        return Results.Ok(new
        {
            checks = rows.Select(r => new
            {
                id = r.id, checkNo = r.check_no, type = r.check_type, tableId = r.table_id, tableName = r.table_name,
                customer = r.customer_name_snapshot, total = r.grand_total, closedAt = r.closed_at,
                saleId = r.sale_id, documentNo = r.document_no, saleStatus = r.sale_status,
                fiscalStatus = r.fiscal_status, fiscalReceiptNo = r.fiscal_receipt_no,
                source = r.order_source, reopenable = IsWithinReopenWindow(r, shifts, now), reopened = reopened.Contains(r.id)
            }),
            manageable = Permissions.Has(user, "restaurant.check.reopen"),
            businessDate,
            truncated
        });
    }

    /// <summary>
    /// Runs without a transaction. A null evaluation means the check wasn't found, and posted
    /// payments are listed in the order received. Continue is allowed exactly when the evaluation
    /// reports no continue-blocked reason.
    /// </summary>
    private static async Task<IResult> GetReopenOptionsAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, FiscalCoordinator fiscal, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var eval = await EvaluateReopenAsync(conn, dialect, fiscal, scope, id, clock.GetUtcNow(), ct);
        if (eval is null) return NotFound();
        var c = eval.Check;
        var payments = await conn.QueryAsync<(string Method, long Amount)>(new CommandDefinition(
            "SELECT method AS Method, applied_amount AS Amount FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment' ORDER BY received_at",
            new { Id = id }, cancellationToken: ct));
        return Results.Ok(new
        {
            id = c.id, checkNo = c.check_no, type = c.check_type, tableId = c.table_id, tableName = c.table_name,
            customer = c.customer_name_snapshot, total = c.grand_total, closedAt = c.closed_at, saleId = c.sale_id,
            documentNo = c.document_no, saleStatus = c.sale_status, fiscalStatus = c.fiscal_status,
            fiscalReceiptNo = c.fiscal_receipt_no,
            payments = payments.Select(p => new { method = p.Method, amount = p.Amount }),
            tableOccupied = eval.TableOccupied, blockedCode = eval.BlockedCode, blockedReason = eval.BlockedReason,
            methods = eval.Methods, manageable = Permissions.Has(user, "restaurant.check.reopen"),
            refundManageable = CanRefund(user), continueManageable = eval.ContinueBlockedReason is null,
            continueBlockedReason = eval.ContinueBlockedReason
        });
    }

    /// <summary>
    /// The same IrreversibleStep instance goes to both the mutation runner and the core handler, so
    /// both see its state. The reopen runs under a Settlement lease keyed by this single check id.
    /// </summary>
    private static Task<IResult> ReopenCheckAsync(string id, ReopenRestaurantCheckRequest request, ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, SalesService sales, FiscalCoordinator fiscal, ReturnsService returns, RestaurantCheckReopener reopener, TimeProvider clock, ILogger<Program> log, CancellationToken ct)
    {
        var irreversible = new IrreversibleStep();
        return RunCheckMutationAsync(http, [id], () => ReopenCheckCoreAsync(id, request, user, http, factory, dialect, sales, fiscal, returns, reopener, clock, log, ct, irreversible), ct, false, null, 20, irreversible, CheckLeaseKind.Settlement);
    }
}
