/*
 * Decides whether a closed restaurant check may be reopened and by which methods, and closes a
 * delivery check at order time using a declared payment. EvaluateReopenAsync loads the check with
 * its sale fields, runs blocking checks in a fixed order, and returns either a block code or the
 * allowed reopen methods. Every result also carries table occupancy and the continue-blocked
 * reason. ResolveReopenTableAsync picks the table a reopened table check lands on.
 * SettleDeclaredAsync runs SettleDeclaredCoreAsync under RunCheckMutationAsync with a settlement
 * lease; the core validates the check, fixes the collection method, sends pending lines to the
 * kitchen, posts a payment for the remaining amount, stamps settled-at-order and closes the check.
 * Kitchen, payment and close steps use keys derived from one client request id, so a retry reuses
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;
public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// The dialect-specific select is narrowed to the caller's tenant and branch, so a check id
    /// from another branch yields null.
    /// </summary>
    static async Task<ReopenCandidateRow?> LoadReopenCandidateAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string id, CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<ReopenCandidateRow>(new CommandDefinition(
            ReopenCandidateSelect(dialect) + "\n WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId",
            new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// The reopen record is matched on tenant and client request id only, not branch; null means no
    /// earlier reopen used this id.
    /// </summary>
    static async Task<ReopenTraceRow?> LoadReopenTraceAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string clientRequestId, CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<ReopenTraceRow>(new CommandDefinition(
            @"SELECT id, check_id, method, status, original_sale_id, return_id, fiscal_cancel_document_no, new_check_id, to_table_id
  FROM restaurant_check_reopens WHERE tenant_id=@TenantId AND client_request_id=@Crid",
            new { scope.TenantId, Crid = clientRequestId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returns null only when the check is not found. The checks run in order and the first
    /// failure's code is returned. tableOccupied and continueBlocked are computed before any check,
    /// so blocked results still report them.
    /// </summary>
    static async Task<ReopenEvaluation?> EvaluateReopenAsync(IDbConnection conn, SqlDialect dialect, FiscalCoordinator fiscal,
        AuthenticatedScope scope, string id, DateTimeOffset now, CancellationToken ct)
    {
        var c = await LoadReopenCandidateAsync(conn, null, dialect, scope, id, ct);
        if (c is null) return null;
        // Only table checks that have a table id query the table; every other check reports
        // unoccupied.
        bool tableOccupied = c.check_type == "Table" && c.table_id is not null
            && !await IsTableFreeAsync(conn, null, scope, c.table_id, ct);
        string? continueBlocked = ContinueBlockedReason(c);
        if (c.lifecycle_status != "Closed")
            return Blocked("REOPEN_NOT_CLOSED", "Adisyon kapalı değil.");
        if (c.sale_id is null)
            return Blocked("REOPEN_NO_SALE", "Bu adisyonun satışı yok; geri açılacak bir şey yok.");
        if (c.online_link > 0 || c.order_source is "Online" or "ThirdParty")
            return Blocked("REOPEN_ONLINE_ORDER", "Online platform siparişi geri açılamaz; düzeltme online sipariş ekranından yapılır.");
        // A missing fiscal status counts as NotRequired, which later limits the methods to the
        // local one.
        string fiscalStatus = c.fiscal_status ?? "NotRequired";
        // A Draft sale is reported as fiscally pending even when its fiscal status is already
        // final.
        if (fiscalStatus is not ("NotRequired" or "FiscalCompleted") || c.sale_status == "Draft")
            return Blocked("REOPEN_FISCAL_PENDING", "Bu satışın mali fişi henüz sonuçlanmadı. Önce \"Mali Fiş Bekliyor\" ekranından satışı çözün.");
        if (c.sale_status != "Completed")
            return Blocked("REOPEN_SALE_NOT_COMPLETED", "Satış iptal ya da iade edilmiş; adisyon geri açılamaz.");
        if (c.loyalty_discount > 0)
            return Blocked("REOPEN_LOYALTY_REDEEMED", "Super APP puanı kullanılmış satış geri açılamaz; iade ekranını kullanın.");
        // Delivery checks with no Assigned, Out or Delivered dispatch pass this step.
        if (c.check_type == "Delivery")
        {
            // Only the newest such dispatch is read. An Assigned dispatch blocks only when its
            // settlement is Partial or Settled.
            var dispatch = await conn.QuerySingleOrDefaultAsync<DispatchStateRow>(new CommandDefinition(
                @"SELECT delivery_status, settlement_status FROM courier_dispatches
 WHERE tenant_id=@TenantId AND source_type=@SourceType AND source_id=@Id
   AND delivery_status IN ('Assigned','Out','Delivered')
 ORDER BY created_at DESC LIMIT 1",
                new { scope.TenantId, SourceType = "RestaurantCheck", Id = id }, cancellationToken: ct));
            if (dispatch is not null
                && (dispatch.delivery_status is "Out" or "Delivered" || dispatch.settlement_status is "Partial" or "Settled"))
                return Blocked("REOPEN_COURIER_ACTIVE", "Kurye yola çıkmış ya da teslim etmiş paket geri açılamaz; düzeltme için iade ekranını kullanın.");
        }
        // The shift window is checked last among the blocks, after the row-only checks have
        // passed.
        var shifts = await LoadShiftWindowsAsync(conn, null, dialect, scope, ct);
        if (!IsWithinReopenWindow(c, shifts, now))
            return Blocked("REOPEN_SHIFT_CLOSED", "Adisyon önceki bir vardiyada kapatılmış; yalnız aynı vardiya içinde geri açılabilir.");
        IReadOnlyList<string> methods;
        // Refund is always offered for fiscal sales. Device cancel is listed first, and only when
        // the fiscal coordinator reports the device can cancel this sale.
        if (fiscalStatus == "NotRequired")
            methods = [ReopenMethodLocal];
        else if (await fiscal.CanCancelCompletedSaleOnDeviceAsync(c.sale_id, ct))
            methods = [ReopenMethodDeviceCancel, ReopenMethodRefund];
        else
            methods = [ReopenMethodRefund];
        return new ReopenEvaluation(c, null, null, methods, tableOccupied, continueBlocked);

        // Captures c, tableOccupied and continueBlocked, and returns no methods, so a blocked
        // evaluation offers nothing to run.
        ReopenEvaluation Blocked(string code, string message) =>
            new ReopenEvaluation(c, code, message, Array.Empty<string>(), tableOccupied, continueBlocked);
    }

    /// <summary>
    /// Only an open check or an online or third-party order blocks a continue check. Sale, fiscal,
    /// courier and shift state do not block it. Null means continuing is allowed.
    /// </summary>
    static string? ContinueBlockedReason(ReopenCandidateRow c)
    {
        if (c.lifecycle_status != "Closed") return "Adisyon kapalı değil.";
        if (c.online_link > 0 || c.order_source is "Online" or "ThirdParty")
            return "Online platform siparişine devam adisyonu açılamaz.";
        return null;
    }

    static bool IsWithinReopenWindow(ReopenCandidateRow c, IReadOnlyList<ShiftWindowRow> shifts, DateTimeOffset now)
    {
        // The sale time falls back from completion to creation to the check's close time;
        // unparseable values are skipped.
        DateTimeOffset? saleAt = ParseUtc(c.sale_completed_at) ?? ParseUtc(c.sale_created_at) ?? ParseUtc(c.closed_at);
        if (saleAt.HasValue && c.sale_terminal_id is not null)
        {
            // Shifts arrive newest first, so this takes the latest shift on the sale's terminal
            // that opened at or before the sale and has no parseable close or closed at or after
            // it. Example: a shift opened 09:00 and closed 17:00 with a sale at 12:00 matches; its
            // status is not Open, so the result is false.
            var shift = shifts.FirstOrDefault(s => s.terminal_id == c.sale_terminal_id
                && ParseUtc(s.opened_at) is { } openedAt && openedAt <= saleAt
                && (ParseUtc(s.closed_at) is not { } closedAt || closedAt >= saleAt));
            if (shift is not null) return shift.status == "Open";
        }
        // Used when there is no sale time, no terminal or no matching shift. business_date must
        // start with the current UTC date, so a date-only or date-plus-time value from today
        // passes.
        string today = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return c.business_date is not null && c.business_date.StartsWith(today, StringComparison.Ordinal);
    }

    static DateTimeOffset? ParseUtc(string? value)
    {
        // A null or unparseable value returns null. AssumeUniversal reads offset-less text as UTC,
        // and AdjustToUniversal returns the value at offset zero, so comparisons between parsed
        // times are consistent.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return null;
        return parsed;
    }

    static async Task<IReadOnlyList<ShiftWindowRow>> LoadShiftWindowsAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, CancellationToken ct)
    {
        // Times are selected as text through the dialect so ParseUtc can read them. Only the
        // newest 500 branch shifts load; a sale in an older shift falls back to the business-date
        // rule.
        var rows = await conn.QueryAsync<ShiftWindowRow>(new CommandDefinition(
            $@"SELECT terminal_id, status, {dialect.TimestampAsText("opened_at")} AS opened_at, {dialect.TimestampAsText("closed_at")} AS closed_at
  FROM shifts WHERE tenant_id=@TenantId AND branch_id=@BranchId
 ORDER BY opened_at DESC
 LIMIT 500",
            new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return rows.AsList();
    }

    static Task<bool> IsTableFreeAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string tableId, CancellationToken ct)
        => RestaurantCheckReopener.IsTableFreeAsync(conn, tx, scope.TenantId, scope.BranchId, tableId, ct);

    /// <summary>
    /// Non-table checks get no table and no error. Requesting the check's own table is treated as
    /// no request. A different requested table must be free, or the result is 409
    /// TARGET_TABLE_OCCUPIED. Otherwise the original table is used if free; if it is taken or
    /// missing, the result is 409 TABLE_OCCUPIED, named by the table name or a generic fallback.
    /// </summary>
    static async Task<TableResolution> ResolveReopenTableAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        ReopenCandidateRow check, string? requested, CancellationToken ct)
    {
        if (check.check_type != "Table") return new TableResolution(null, null);
        if (requested is not null && requested != check.table_id)
            return await IsTableFreeAsync(conn, tx, scope, requested, ct)
                ? new TableResolution(requested, null)
                : new TableResolution(null, Microsoft.AspNetCore.Http.Results.Conflict(new { error = "Seçilen masa boş değil.", code = "TARGET_TABLE_OCCUPIED" }));
        if (check.table_id is not null && await IsTableFreeAsync(conn, tx, scope, check.table_id, ct))
            return new TableResolution(check.table_id, null);
        return new TableResolution(null, Microsoft.AspNetCore.Http.Results.Conflict(new
        {
            error = (check.table_name ?? "Masa") + " şu an dolu. Adisyonu açmak için boş bir masa seçin.",
            code = "TABLE_OCCUPIED"
        }));
    }

    static Task<Microsoft.AspNetCore.Http.IResult> SettleDeclaredAsync(string id, SettleDeclaredRequest request,
        System.Security.Claims.ClaimsPrincipal user, Microsoft.AspNetCore.Http.HttpContext http, Drabeno.LocalCore.Data.IDbConnectionFactory factory, Drabeno.LocalCore.Data.SqlDialect dialect,
        Drabeno.LocalCore.Auth.AuthService auth, Drabeno.LocalCore.Sales.SalesService sales, Drabeno.LocalCore.Printing.PrintQueueService printQueue, Drabeno.LocalCore.Fiscal.FiscalCoordinator fiscal, System.TimeProvider clock,
        Drabeno.LocalCore.Labels.SaleLabels.SaleLabelService saleLabels, Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelService prepLabels, Drabeno.LocalCore.Printing.IPrinterResolver resolver,
        Drabeno.LocalCore.Printing.PrintJobQueueSignal signal, Drabeno.LocalCore.CallerDisplay.CallerDisplayService callerDisplay, Microsoft.Extensions.Logging.ILogger<Program> log, System.Threading.CancellationToken ct)
    {
        // The same IrreversibleStep instance goes to RunCheckMutationAsync and to the core, and
        // from there to CloseCheckCoreAsync.
        var irreversible = new IrreversibleStep();
        return RunCheckMutationAsync(http, [id], () => SettleDeclaredCoreAsync(id, request, user, http, factory, dialect, auth, sales, printQueue, fiscal, clock,
                saleLabels, prepLabels, resolver, signal, callerDisplay, log, ct, irreversible),
            ct, false, null, 20, irreversible, CheckLeaseKind.Settlement);
    }

    /// <summary>
    /// Paket servis siparişini beyan edilen ödemeyle sipariş anında kapatır (şubede
    /// SettleAtOrder açıksa). Online platform siparişi tahsil yöntemini platform
    /// ödeme bilgisinden alır.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> SettleDeclaredCoreAsync(string id, SettleDeclaredRequest request,
        System.Security.Claims.ClaimsPrincipal user, Microsoft.AspNetCore.Http.HttpContext http, Drabeno.LocalCore.Data.IDbConnectionFactory factory,
        Drabeno.LocalCore.Data.SqlDialect dialect, Drabeno.LocalCore.Auth.AuthService auth, Drabeno.LocalCore.Sales.SalesService sales,
        Drabeno.LocalCore.Printing.PrintQueueService printQueue, Drabeno.LocalCore.Fiscal.FiscalCoordinator fiscal, System.TimeProvider clock,
        Drabeno.LocalCore.Labels.SaleLabels.SaleLabelService saleLabels, Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelService prepLabels, Drabeno.LocalCore.Printing.IPrinterResolver resolver,
        Drabeno.LocalCore.Printing.PrintJobQueueSignal signal, Drabeno.LocalCore.CallerDisplay.CallerDisplayService callerDisplay, Microsoft.Extensions.Logging.ILogger<Program> log, System.Threading.CancellationToken ct,
        IrreversibleStep irreversible)
    {
        // The client request id is required because the payment, kitchen and close keys are all
        // derived from it.
        if (string.IsNullOrWhiteSpace(request.ClientRequestId)) return Invalid("Geçersiz istek kimliği.");
        // Garson LAN isteği reddedilir; kapanış yalnız kasadan yapılır.
        if (http.Items.ContainsKey(WaiterLanOriginItemKey))
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Sipariş anında kapanış yalnız kasadan yapılabilir.", code = "DELIVERY_SETTLE_REGISTER_ONLY" }, statusCode: StatusCodes.Status403Forbidden);
        if (!Permissions.Has(user, "restaurant.check.manage"))
            return Microsoft.AspNetCore.Http.Results.Forbid();
        // The note is normalized before its length is checked, so the limit applies to the stored
        // form.
        string? roundNote = OrderNotes.Normalize(request.Note);
        if (roundNote is not null && roundNote.Length > RoundNoteMaxLength)
            return Invalid($"Sipariş notu en fazla {RoundNoteMaxLength} karakter olabilir.", "E_ORDER_NOTE_TOO_LONG");
        var scope = AuthenticatedScope.From(user);
        string crid = request.ClientRequestId.Trim();
        // The payment key is fixed per request id, so a retry posts against the same payment key.
        string payKey = crid + ":pay";
        string method;
        long? declaredTendered;
        long pending;
        // The first connection validates the check and captures method, tendered amount and
        // pending line count. Later steps open their own connections.
        using (var conn = factory.Create())
        {
            conn.Open();
            var row = await LoadSettleSourceAsync(conn, dialect, scope, id, ct);
            if (row is null) return NotFound();
            // Yeniden deneme: önceki deneme kapanışı yaptı ama yanıt kaybolduysa
            // yeniden gelen istek de başarı dönsün.
            if (row.lifecycle_status == "Closed")
                return row.settled_at_order == 1
                    ? Microsoft.AspNetCore.Http.Results.Ok(new { saleId = row.sale_id, declared = true, printCreated = false, idempotent = true })
                    : Invalid("Bu adisyon zaten kapatılmış.", "CHECK_NOT_OPEN");
            // A closed check that was not settled at order falls through to the branch above and
            // is rejected rather than treated as a retry.
            if (row.lifecycle_status != "Open") return Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN");
            if (row.check_type != "Delivery") return Invalid("Sipariş anında kapanış yalnız paket servis siparişinde kullanılabilir.", "DELIVERY_SETTLE_NOT_DELIVERY");
            // For non-third-party orders, a method or tendered amount in the request is declared
            // and committed in its own transaction. The row is then reloaded so later checks see
            // it; if the reload finds nothing, the old row is kept.
            if (row.order_source != "ThirdParty")
            {
                if (request.CollectionMethod is not null || request.DeclaredTenderedAmount.HasValue)
                {
                    using var tx = conn.BeginTransaction();
                    var declared = await DeclareDeliveryCollectionAsync(conn, tx, scope, id, request.CollectionMethod, request.DeclaredTenderedAmount, clock.GetUtcNow(), ct);
                    if (declared is not null) return Rollback(tx, declared);
                    tx.Commit();
                    row = await LoadSettleSourceAsync(conn, dialect, scope, id, ct) ?? row;
                }
            }
            // Third-party orders take their method from the marketplace order's delivery owner and
            // payment status; null means the restaurant does not collect, so the request is
            // rejected.
            if (row.order_source == "ThirdParty")
            {
                var online = await conn.QuerySingleOrDefaultAsync<OnlineSettleRow>(new CommandDefinition(
                    "SELECT delivery_owner, payment_status FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@TenantId",
                    new { Id = id, scope.TenantId }, cancellationToken: ct));
                string? onlineMethod = RestaurantOrderBridge.OnlineCollectionMethod(online?.delivery_owner, online?.payment_status);
                if (onlineMethod is null)
                    return Invalid("Bu online sipariş kapıda restoran kuryesince tahsil edilmiyor; platform ödeme bilgisiyle kapanır.", "DELIVERY_SETTLE_ONLINE_ORDER");
                // The method is filled only when empty, and the SQL repeats that guard, so an
                // existing declaration is never overwritten.
                if (row.collection_method is null)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_checks SET collection_method=@Method, row_version=row_version+1 WHERE id=@Id AND collection_method IS NULL",
                        new { Id = id, Method = onlineMethod }, cancellationToken: ct));
                    row = row with { collection_method = onlineMethod };
                }
            }
            // The branch policy is read after the declaration step, so a declaration stays saved
            // even when settle-at-order is disabled here.
            var d = await DeliverySettlementPolicy.LoadAsync(conn, null, dialect, scope.TenantId, scope.BranchId, ct, "restaurant");
            if (!d.SettleAtOrder)
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Paket servis sipariş anında kapanış bu şubede kapalı.", code = "DELIVERY_SETTLE_DISABLED" }, statusCode: StatusCodes.Status409Conflict);
            // Only CASH, CARD and CREDIT can settle at order; any other or missing method leaves
            // collection to the courier's return.
            if (row.collection_method is not ("CASH" or "CARD" or "CREDIT"))
                return Invalid("Ödeme beyanı yok — sipariş kurye dönüşünde tahsil edilir.", "DELIVERY_PAYMENT_NOT_DECLARED");
            method = row.collection_method!;
            if (method == "CARD" && d.EffectiveCardMode == "KEEP_OPEN")
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Kart beyanı kuryedeki mali cihazdan tahsil edilir; sipariş açık kaldı.", code = "DELIVERY_SETTLE_CARD_KEEP_OPEN" }, statusCode: StatusCodes.Status409Conflict);
            // Aynı ödeme anahtarıyla daha önce geri alınmış bir deneme varsa istek reddedilir.
            long declaredAttempt = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_payments WHERE tenant_id=@TenantId AND client_request_id=@Key AND status<>'Posted'",
                new { scope.TenantId, Key = payKey }, cancellationToken: ct));
            // Any non-Posted payment row under this key blocks, and because the key comes from the
            // request id, retrying the same id keeps failing.
            if (declaredAttempt > 0)
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Bu deneme geri alınmıştı; lütfen yeniden deneyin.", code = "DELIVERY_SETTLE_ATTEMPT_REVERTED" }, statusCode: StatusCodes.Status409Conflict);
            declaredTendered = row.declared_tendered_amount;
            // Counts non-voided lines still Pending in the kitchen, which decides whether a
            // kitchen send is needed.
            pending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided AND kitchen_status='Pending'",
                new { CheckId = id }, cancellationToken: ct));
        }
        // With nothing to send, the note has no round to attach to and is discarded with a log
        // entry.
        if (pending == 0 && roundNote != null)
        {
            log.LogInformation("Sipariş anında kapanış: gönderilecek bekleyen satır yok, sipariş notu yok sayıldı: check={CheckId}", id);
            roundNote = null;
        }
        if (pending > 0)
        {
            var kitchen = await SendToKitchenCoreAsync(id, new SendToKitchenRequest(crid + ":kitchen", null, null, roundNote), user, factory, resolver, signal, clock, dialect, callerDisplay, http, false, ct);
            // A 409 while a note is set is read as the lines having already been sent, so the send
            // is retried once without the note under the same kitchen key.
            if (roundNote != null && kitchen is IStatusCodeHttpResult { StatusCode: 409 })
            {
                log.LogInformation("Sipariş anında kapanış: bekleyen satırlar bu arada gönderilmiş, sipariş notu yok sayıldı: check={CheckId}", id);
                kitchen = await SendToKitchenCoreAsync(id, new SendToKitchenRequest(crid + ":kitchen", null, null, null), user, factory, resolver, signal, clock, dialect, callerDisplay, http, false, ct);
            }
            // A failed kitchen send returns before any payment is posted.
            if (!IsSuccess(kitchen)) return kitchen;
        }
        long remaining;
        using (var conn = factory.Create())
        {
            conn.Open();
            // The remaining amount is read after the kitchen step, in a fresh connection.
            remaining = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT remaining_amount FROM restaurant_checks WHERE id=@Id", new { Id = id }, cancellationToken: ct));
        }
        // Only cash may overpay. Example: remaining 4500 with 5000 tendered gives paid 5000 and
        // change 500. With 4000 tendered, or with a card, paid is 4500 and change 0.
        long paid = (method == "CASH" && declaredTendered.HasValue && declaredTendered.Value > remaining) ? declaredTendered.Value : remaining;
        // A zero remaining amount skips the payment but still stamps and closes the check.
        if (remaining > 0)
        {
            // Customer id and manager approval are passed only for CREDIT. Card payments are
            // flagged as collected externally.
            var add = await AddPaymentCoreAsync(id, new AddRestaurantCheckPaymentRequest(
                    payKey, method, paid, remaining, paid - remaining, null,
                    "Sipariş anında beyan edilen ödeme", null,
                    method == "CREDIT" ? NormalizeOptional(request.CustomerId) : null, null,
                    method == "CREDIT" ? request.ManagerApproval : null, null), user, http, factory, dialect, auth, clock,
                cardCollectedExternally: method == "CARD", ct, gated: false);
            if (!IsSuccess(add)) return add;
        }
        // The stamp is written before closing, so a retry that finds the check Closed with
        // settled_at_order set returns idempotent success.
        await SetSettledAtOrderAsync(factory, scope, id, true, clock.GetUtcNow(), ct);
        Microsoft.AspNetCore.Http.IResult closed;
        try
        {
            closed = await CloseCheckCoreAsync(id, new CloseRestaurantCheckRequest(crid + ":close", null, null), user, http, factory,
                dialect, sales, printQueue, fiscal, clock, saleLabels, prepLabels, log, ct, irreversible, payKey);
        }
        catch
        {
            // On an exception the payment and stamp are rolled back if the check is still open,
            // and the exception is then rethrown.
            await RevertSettleIfStillOpenAsync(http, factory, dialect, scope, id, payKey, clock.GetUtcNow(), log, ct);
            throw;
        }
        // The revert also runs after a normal return. Its result only drives the warning log; the
        // close result is returned either way.
        bool reverted = await RevertSettleIfStillOpenAsync(http, factory, dialect, scope, id, payKey, clock.GetUtcNow(), log, ct);
        if (reverted) log.LogWarning("Paket sipariş anında kapanış tamamlanamadı, ödeme/damga geri alındı: check={CheckId}", id);
        return closed;
    }
}
