using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.LocalCore.Courier;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private static async Task<IResult> CancelAdjustmentOnceAsync(
        string id, string adjId, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable, so a concurrent mutation of the same check conflicts instead of
        // interleaving with these reads and writes.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // This runs before the idempotent check below, so re-cancelling an adjustment on a
            // check that is no longer Open returns CHECK_NOT_OPEN, not 200.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Pro Cari indirimi ancak tam "Pro Cari indirimini kaldır" kısayoluyla geri alınır; buradan
            // (genel sil) kaldırmak yasak.
            if (await Drabeno.LocalCore.ProCari.ProCariCheckPricing.IsProAdjustmentAsync(conn, tx, id, adjId, ct))
                return Rollback(tx, Invalid("Pro Cari indirimi buradan kaldırılamaz; 'Pro Cari indirimini kaldır' kullanın.", "PRO_CARI_USE_OVERRIDE"));

            // The cancelled_at IS NULL guard makes a repeat call change 0 rows. The check_id guard
            // keeps an adjustment of another check from being touched.
            var changed = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id=@Id AND check_id=@CheckId AND cancelled_at IS NULL",
                new { Id = adjId, CheckId = id, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // An adjId that does not belong to this check also changes 0 rows and gets 200 with
            // the unchanged check.
            if (changed == 0)
            {
                // Already cancelled — idempotent.
                var already = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                if (already is null) return Rollback(tx, NotFound());
                tx.Commit();
                return Results.Ok(already);
            }

            // Totals are recomputed only when a row was actually cancelled.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckAdjustment", adjId, "AdjustmentCancelled", now, ct);
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(detail);
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static async Task<IResult> CancelCheckAsync(
        string id, CancelRestaurantCheckRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, PrintJobQueueSignal signal, RecipeService recipes,
        Drabeno.LocalCore.Courier.CourierDispatchService couriers, CallerDisplayService callerDisplay,
        TimeProvider clock, Online.OnlineMarketplaceService online,
        Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct)
    {
        // Checked before any connection is opened. A whitespace-only reason is rejected.
        if (string.IsNullOrWhiteSpace(request.Reason))
            return Invalid("İptal nedeni zorunludur.");

        var scope = AuthenticatedScope.From(user);
        // Carries whether THIS invocation changed the DB and the committed side effects
        // (spool job ids + the online order for the bus), so the post-commit hooks fire only
        // on outcomes from the attempt whose tx committed.
        var committed = new CommittedWork();

        // Each call of the delegate opens its own connection and transaction, so a repeated
        // attempt starts from a fresh read of the check.
        var roundResult = await RunCheckMutationAsync(http, [id],
            () => CancelCheckOnceAsync(id, request, user, factory, dialect, recipes, couriers, clock, online, committed, ct),
            ct);

        // After commit: signal only if THIS invocation's tx committed (a replayed 200 queues no
        // new jobs), targeted to this attempt's jobs.
        if (!committed.Mutated) return roundResult;
        // Signalling happens only after commit, so the spool is never woken for jobs a rolled-back
        // attempt queued.
        await committed.SignalPrintJobsAsync(signal, ct);

        if (committed.OnlineOrderId is not null)
            await online.PublishUpdatedAsync(scope.TenantId, committed.OnlineOrderId, ct);

        // Read-model: AFTER the check status commits, independent of printer config.
        await callerDisplay.EnqueueCancelForCheckAsync(scope, id, ct);
        return roundResult;
    }

    private static async Task<IResult> CancelCheckOnceAsync(
        string id, CancelRestaurantCheckRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, RecipeService recipes,
        Drabeno.LocalCore.Courier.CourierDispatchService couriers,
        TimeProvider clock, Online.OnlineMarketplaceService online,
        CommittedWork committed, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The hash ties ClientRequestId to this request body for the cached-result lookup and the
        // stored result below.
        var requestHash = HashRequest(request);
        var newlyQueuedJobIds = new List<string>();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var cached = await TryGetCachedResultAsync(
                conn, tx, scope, "CANCEL_CHECK", request.ClientRequestId, requestHash, ct);
            // A replay returns the stored 200 before the check is loaded, so a repeat of a
            // finished cancel does not fail with CHECK_NOT_OPEN.
            if (cached is not null) { tx.Commit(); return cached; }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Hard payment guard. A check carrying a committed payment cannot be cancelled by this
            // endpoint — the proper customer-money exit is the close-with-refund flow.
            //
            // Platform-prepaid-only: a check whose ONLY committed payments are platform-prepaid rows
            // may be cancelled; those rows are voided + audited below. Any mix fails closed. See
            // PlatformPrepaidOnlyPaymentsInTxAsync.
            IReadOnlyList<string>? platformPrepaidIds = null;
            // Any status other than "Unpaid" means some payment exists. A null list from the
            // helper means the payments are not all platform-prepaid.
            if (check.settlement_status != "Unpaid")
            {
                platformPrepaidIds = await online.PlatformPrepaidOnlyPaymentsInTxAsync(
                    conn, tx, scope, id, check.sale_id, ct);
                if (platformPrepaidIds is null)
                    return Rollback(tx, Invalid(
                        "Bu adisyona ödeme alınmış — iptal edilemez, kapatma/iade akışını kullanın.",
                        "CHECK_HAS_PAYMENT"));
            }

            // Already-voided lines are excluded and line_no order is kept, so sentLines and both
            // ticket sets follow check order.
            var lines = (await conn.QueryAsync<LineForVoidRow>(new CommandDefinition(
                @"SELECT id, check_id, kitchen_status, " + dialect.BoolAsInt("is_voided") + @" AS is_voided,
       quantity, product_name, unit, note, sent_revision, row_version, product_id, kitchen_name
  FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided
 ORDER BY line_no",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

            // Once work has reached the kitchen, cancelling a check that has a kitchen-sent line
            // requires the dedicated void permission.
            var sentLines = lines.Where(l => WasSentToKitchen(l.kitchen_status)).ToList();
            // The permission is needed only when a line reached the kitchen. A check with draft
            // lines only can be cancelled without it.
            if (sentLines.Count > 0
                && !Drabeno.LocalCore.Auth.Permissions.Has(user, "restaurant.check.void_sent_line"))
                return Rollback(tx, Results.Json(new { error = "Mutfağa gönderilmiş siparişi olan bir adisyonu iptal etmek için yetkiniz yok.", code = "VOID_SENT_LINE_PERMISSION_REQUIRED" }, statusCode: 403));

            // The cancel-stock setting and the request's per-line choice decide which prepared
            // products are wasted; in "auto_time" mode the first ticket time of each sent line is
            // needed for the decision.
            var cancelStock = await LoadCancelStockSettingsAsync(conn, tx, scope, ct);
            // First-sent times are loaded only in "auto_time" mode. Otherwise DecideCancelWaste
            // gets an empty map.
            var firstSentAt = cancelStock.Mode == "auto_time"
                ? await LoadFirstSentAtAsync(conn, tx, dialect, sentLines.Select(l => l.id).ToList(), ct)
                : new Dictionary<string, string>(StringComparer.Ordinal);

            var (needsDisposition, toWaste) = DecideCancelWaste(
                sentLines, cancelStock, firstSentAt, request.StockDisposition, now);
            // This returns before any write, so the client can resend with StockDisposition set
            // and nothing needs undoing.
            if (needsDisposition)
                return Rollback(tx, Results.Json(new { error = "Hazırlanmış ürünler var. Zayi mi edilsin, stoğa mı iade edilsin?", code = "STOCK_DISPOSITION_REQUIRED" }, statusCode: 409));

            // Every remaining line is voided, draft and sent alike. The row_version bump marks
            // each line as changed.
            foreach (var line in lines)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE restaurant_check_lines
   SET is_voided=@IsVoided, voided_reason=@Reason, voided_at=@Now, voided_by_user_id=@UserId,
       row_version=row_version+1
 WHERE id=@Id",
                    new { Id = line.id, IsVoided = true, Reason = request.Reason, Now = now, UserId = scope.UserId },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            }

            // Kitchen cancellation tickets for the voided kitchen-sent lines, so the kitchen stops.
            if (sentLines.Count > 0)
            {
                // Job ids are collected, not signalled, because the jobs exist only if this
                // transaction commits.
                var ticketIds = await IssueCancellationTicketsAsync(conn, tx, scope, id,
                    sentLines.Select(l => new CancelTicketLine(l.id, l.sent_revision, l.quantity, l.kitchen_label, l.unit)).ToList(),
                    check.customer_name_snapshot, request.Reason, now, ct);
                newlyQueuedJobIds.AddRange(ticketIds);
            }

            // Whole-check cancellation ticket for the same occasion — a multi-line cancel prints
            // one whole-check cancellation receipt, separate from the per-line tickets above.
            if (sentLines.Count > 0)
            {
                var wholeTicketIds = await IssueWholeCheckCancellationTicketsAsync(conn, tx, scope, id,
                    sentLines.Select(l => new CancelTicketLine(l.id, l.sent_revision, l.quantity, l.kitchen_label, l.unit)).ToList(),
                    check.customer_name_snapshot, request.Reason, now, ct);
                newlyQueuedJobIds.AddRange(wholeTicketIds);
            }

            // Void the committed platform-prepaid payment rows in the same transaction and log
            // each one.
            if (platformPrepaidIds is not null)
            {
                // platformPrepaidIds is non-null only when the guard above accepted a
                // platform-prepaid-only check.
                await online.VoidPlatformPrepaidInTxAsync(conn, tx, scope, id,
                    platformPrepaidIds, request.Reason.Trim(), now, ct);
                foreach (var pid in platformPrepaidIds)
                    await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckPayment", pid, "PaymentCancelled", now, ct);
            }

            // Prepared items chosen for waste are recorded together with their modifiers.
            if (toWaste.Count > 0)
                await recipes.RecordCancelWasteAsync(conn, tx, scope,
                    await AttachModifiersToWasteAsync(conn, tx, toWaste, ct),
                    "CHECK_CANCEL", "CHECK_CANCEL", now, ct, request.Reason);

            // Recalculate totals (prepared lines persist, amount 0, tracked by voided_reason).
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);

            // The status changes after totals are recomputed, so the recompute still sees an Open
            // check.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE restaurant_checks
   SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Id",
                new { Id = id, Now = now, UserId = scope.UserId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

            await RestaurantTableSessions.CloseSessionForCheckAsync(
                conn, tx, scope, id, scope.UserId, now, ct);

            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "CheckCancelled", now, ct);

            // Courier gate: sync the cancel to the courier dispatch when the check resolves to a
            // courier; a failing sync fails this cancel before the tx commits.
            if ((await couriers.ResolveCourierForCheckAsync(conn, tx, scope, null, null, now, ct)).Item1)
                await couriers.SyncRestaurantCheckAsync(conn, tx, scope, id, "Cancelled", null, request.Reason.Trim(), now, ct);

            // Read-model outbox entry agreeing with the same status transition (same tx); a failed
            // outbox insert fails this cancel before the tx commits.
            await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, scope, id, check.sale_id,
                request.Reason.Trim(), now, ct);

            // Cancelled -> online order Cancelled in THIS tx.
            var cancelledOnlineOrderId = await online.CancelForCheckInTxAsync(
                conn, tx, scope, id, request.OnlineReasonCode, "USER", now, ct);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            var result = Results.Ok(detail);
            // The stored detail is what a later request with the same ClientRequestId and hash
            // gets back.
            await StoreOperationResultAsync(conn, tx, scope, "CANCEL_CHECK",
                request.ClientRequestId, id, requestHash, detail!, ct);

            // The committed fields are set only after Commit returns. If Commit throws, Mutated
            // stays false and the post-commit hooks do not fire.
            tx.Commit();
            // Committed side effects for the post-commit hooks (a cached client retry that
            // replayed the stored 200 above never lands here and never queues).
            committed.Mutated = true;
            committed.JobIds = newlyQueuedJobIds;
            committed.OnlineOrderId = cancelledOnlineOrderId;
            return result;
        }
        catch
        {
            // Roll back before rethrowing so the connection is not disposed with an open
            // transaction and the caller still sees the original exception.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static Task<IResult> DiscardDraftAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, Microsoft.AspNetCore.Http.HttpContext http, TimeProvider clock, CancellationToken ct)
        => RunCheckMutationAsync(http, [id],
            () => DiscardDraftOnceAsync(id, user, factory, dialect, http, clock, ct), ct);

    private static async Task<IResult> DiscardDraftOnceAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, Microsoft.AspNetCore.Http.HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // A repeated discard on a check already cancelled or closed returns its current state
            // with 200 rather than an error.
            if (check.lifecycle_status != "Open")
            {
                // Already committed — idempotent no-op.
                var already = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(already);
            }

            // Waiter-lane scope: the LAN waiter may only discard table checks.
            if (http.Items.ContainsKey(WaiterLanOriginItemKey))
            {
                var discardType = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT check_type FROM restaurant_checks WHERE id=@Id",
                    new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Any type other than "Table" is rejected, including a null result.
                if (discardType != "Table")
                    return Rollback(tx, Invalid("Garson telefonundan yalnızca masa adisyonu bırakılabilir.", "NOT_TABLE_CHECK"));
            }

            var sentLineCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision>0",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

            // A check counts as committed once any line has reached the kitchen (voided ones
            // included, since the count ignores is_voided) or some amount is paid. For example,
            // grand_total 500 with remaining_amount 300 means 200 is paid, so this is true.
            var hasCommitted = sentLineCount > 0 || (check.grand_total - check.remaining_amount) > 0;

            var requireGuestCount = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT " + dialect.BoolAsInt("require_guest_count") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                new { BranchId = scope.BranchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // With guest count required and nothing committed, the emptied check stays Open
            // instead of being cancelled. A branch with no settings row reads as null and behaves
            // as not required.
            var keepEmptyCheck = (requireGuestCount ?? 0) != 0 && !hasCommitted;

            // When the check already has a paid portion, the draft is left untouched if what
            // remains after dropping the draft value would no longer cover the already-paid amount
            // (paidTotal = grand_total - remaining_amount); the current state is returned.
            var paidTotal = check.grand_total - check.remaining_amount;
            if (paidTotal > 0)
            {
                var draftTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COALESCE(" + dialect.AsLong("SUM(line_total)") + ",0) FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision=0 AND NOT is_voided",
                    new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // For example, grand_total 1000 with 600 paid and a 500 draft leaves 500, which is
                // below 600, so nothing is dropped. A 300 draft leaves 700 and the discard goes
                // ahead. COALESCE makes a check with no draft lines sum to 0.
                if (draftTotal > 0 && check.grand_total - draftTotal < paidTotal)
                {
                    var unchanged = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                    tx.Commit();
                    return Results.Ok(unchanged);
                }
            }

            // Dropping a draft line must also release any source_parked_sale_id parked-sale link a
            // draft merge set on it; otherwise the stale link silently keeps reserving the parked
            // sale. Capture the set BEFORE deleting the lines.
            var draftParkedSaleIds = (await conn.QueryAsync<string>(new CommandDefinition(
                @"SELECT DISTINCT source_parked_sale_id FROM restaurant_check_lines
 WHERE check_id=@Id AND sent_revision=0 AND source_parked_sale_id IS NOT NULL",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

            // Adjustments and modifiers of draft lines are deleted before the lines themselves,
            // because the subqueries find them through those lines. Reversing the order would
            // leave them orphaned.
            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM restaurant_check_adjustments
 WHERE check_line_id IN (
    SELECT id FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision=0
 )",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM restaurant_check_line_modifiers
 WHERE check_line_id IN (
    SELECT id FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision=0
 )",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

            // The deleted count decides below whether totals need recomputing on a check that
            // stays open.
            var deleted = await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision=0",
                new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

            // Released only after the draft lines (and their link) are really gone and before
            // recompute/cancel — a failure here rolls the whole discard back with the parked sale
            // still held.
            await Drabeno.LocalCore.Pos.ParkedSales.ParkedSaleEndpointRouteBuilderExtensions.ReleaseMergedWithoutLinesAsync(
                conn, tx, scope, draftParkedSaleIds, now, ct);

            // When keepEmptyCheck holds and no draft line existed, neither branch runs, so nothing
            // is recomputed or logged and the commit only persists the parked-sale release.
            if (!hasCommitted && !keepEmptyCheck)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE restaurant_checks
   SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1,
       last_modified_by_user_id=@UserId
 WHERE id=@Id",
                    new { Id = id, Now = now, UserId = scope.UserId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                await RestaurantTableSessions.CloseSessionForCheckAsync(
                    conn, tx, scope, id, scope.UserId, now, ct);

                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "DraftDiscarded", now, ct);
            }
            else if (deleted > 0)
            {
                await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "DraftDiscarded", now, ct);
            }

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(detail);
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static Task<IResult> CloseEmptyAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, Microsoft.AspNetCore.Http.HttpContext http, TimeProvider clock, CancellationToken ct)
        => RunCheckMutationAsync(http, [id],
            () => CloseEmptyOnceAsync(id, user, factory, dialect, clock, ct), ct);
}
