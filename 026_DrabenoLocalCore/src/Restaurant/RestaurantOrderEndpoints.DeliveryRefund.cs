/*
 * Handles refunds, payment-method corrections, supplement orders and zone changes for settled
 * delivery checks. Refund and payment correction check the request first and then load the settled
 * check row. Each then runs its check-side writes in a serializable transaction through
 * RetryInnerAsync, updating courier expectations, the check row, the change log and the audit
 * trail together. Retries are matched by ClientRequestId: refunds rely on the returns service's
 * duplicate flag plus ReturnExistsAsync, and corrections look up delivery_payment_corrections
 * first. A refund creates its return before the check-side transaction opens, so later retries
 * only repeat the check-side writes.
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Data;
using System.Security.Claims;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Runs in order: cheap request checks, a read of the settled row, building the return lines,
    /// one returns.CreateAsync call, then a retried transaction that re-reads the check so every
    /// figure it writes reflects the return just created.
    /// </summary>
    private static async Task<IResult> DeliveryRefundCoreAsync(
        string id, DeliveryRefundRequest request, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, ReturnsService returns,
        Courier.CourierDispatchService couriers, TimeProvider clock,
        CancellationToken ct, IrreversibleStep irreversible)
    {
        // A non-null result from RegisterOnly ends the request as it is, before the permission
        // check or any read.
        if (RegisterOnly(http) is { } storeLock) return storeLock;
        if (!CanRefund(user)) return Results.Json(new { error = "İade için yetkiniz bulunmuyor.", code = "FORBIDDEN" }, statusCode: 403);
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        var reason = NormalizeOptional(request.Reason);
        // Unlike the payment correction below, a reason is mandatory here; NormalizeOptional
        // yielding null means it was missing or blank.
        if (reason is null) return Invalid("İade nedeni zorunludur.", "REFUND_REASON_REQUIRED");
        if (reason.Length > RoundNoteMaxLength) return Invalid("İade nedeni 200 karakteri geçemez.", "INVALID_REASON");
        // A null disposition is allowed and later becomes "waste"; any other value than waste or
        // restock rejects the whole request.
        if (request.Lines?.Any(l => l.Disposition is not (null or "waste" or "restock")) == true)
            return Invalid("İade akıbeti geçersiz (waste/restock).", "INVALID_RETURN_DISPOSITION");

        var scope = AuthenticatedScope.From(user);
        SettledCheckRow row;
        // This read connection is disposed before the returns service runs, so no connection is
        // held open across the sale-route call.
        using (var readConn = factory.Create())
        {
            readConn.Open();
            row = await LoadSettledCheckAsync(readConn, null, dialect, scope, id, ct);
        }
        // Validate BEFORE invoking the sale-route core: a delivery-shaped doomed call
        // never executes the core, so its return ClientRequestId never persists — a
        // later legitimate retry with the same client id can proceed.
        if (ValidateSettledDelivery(row) is { } shapeError) return shapeError;
        // Checks already Delivered or Completed get a 409, because those refunds go through the
        // receipt-based return screen instead.
        if (row.fulfillment_status is "Delivered" or "Completed")
            return Results.Conflict(new { error = "Teslim edilmiş siparişin iadesi İade ekranından (fişten iade) yapılır.", code = "DELIVERY_ALREADY_DELIVERED" });
        var saleId = row.sale_id;

        // The paket iade: reversal lines = every returnable sale line at waste (an
        // unretrieved package is gone). Explicit lines pass through verbatim.
        IReadOnlyList<ReturnLineCommand> lines;
        // A missing or empty line list means refund everything still returnable on the sale.
        if (request.Lines is null || request.Lines.Count == 0)
        {
            ReceiptSale sale;
            // Lookup failures from the returns service become a validation response, carrying its
            // own message and code.
            try { sale = await returns.GetSaleAsync(saleId, scope, ct); }
            catch (ReturnValidationException e) { return Invalid(e.Message, e.Code); }
            // Checked before the lines are built so an idempotent retry can pass even when the
            // first call already consumed every returnable quantity.
            var alreadyProcessed = await ReturnExistsAsync(factory, scope, request.ClientRequestId, ct);
            // For example, sale lines with returnable quantities 2 and 0 give a single command
            // (first line, 2, "waste"); fully returned lines are dropped.
            lines = sale.Lines.Where(l => l.ReturnableQuantity > 0)
                .Select(l => new ReturnLineCommand(l.SaleLineId, l.ReturnableQuantity, "waste")).ToArray();
            if (lines.Count == 0 && !alreadyProcessed)
                return Invalid("Bu siparişte iade edilecek ürün kalmadı.", "NOTHING_TO_REFUND");
            // Reached only when a return with this client id already exists; a one-unit line on
            // the first sale line keeps the call going so the transaction below still runs.
            if (lines.Count == 0)
                lines = new[] { new ReturnLineCommand(sale.Lines[0].SaleLineId, 1, "waste") }; // dispatch-state sweep below still runs
        }
        else
        {
            // Explicit lines keep the caller's quantities unchanged; only a null disposition is
            // replaced with "waste", and quantity checks are left to the returns service.
            lines = request.Lines.Select(l => new ReturnLineCommand(l.SaleLineId, l.Quantity, l.Disposition ?? "waste")).ToArray();
        }

        // Called only after every early rejection has passed and right before the return is
        // written.
        irreversible.Begin();
        ReturnResult result;
        try
        {
            // The first "role" claim value is passed as the supervisor, not a user id; with no
            // role claim it becomes "UNKNOWN".
            var supervisor = user.FindAll("role").Select(c => c.Value).FirstOrDefault() ?? "UNKNOWN";
            // PaymentNotCollected is set because a package that was never delivered had no payment
            // collected at the door.
            result = await returns.CreateAsync(new(request.ClientRequestId, saleId, "SALES_LIST", $"Paket iade — {reason}",
                scope, supervisor, lines, PaymentNotCollected: true), ct);
        }
        catch (ReturnValidationException e)
        {
            // Missing receipt or sale line maps to 404, a sale that cannot be returned maps to
            // 409, and every other validation code goes through Invalid.
            return e.Code switch
            {
                "RECEIPT_NOT_FOUND" or "SALE_LINE_NOT_FOUND" => Results.NotFound(new { error = e.Message, code = e.Code }),
                "SALE_NOT_RETURNABLE" => Results.Conflict(new { error = e.Message, code = e.Code }),
                _ => Invalid(e.Message, e.Code),
            };
        }

        // Taken once outside the retry loop so every attempt stamps the same time.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // RetryInnerAsync may run the lambda more than once; each attempt opens a new serializable
        // transaction on the same connection, while the return itself is not recreated.
        return await RetryInnerAsync<IResult>(http, async () =>
        {
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                // Re-read inside the transaction so totals include the return just created.
                // Example: sale_total 10000, returned_total 4000 gives remaining 6000; Math.Max
                // clamps to 0 if returns ever exceed the total.
                var fresh = await LoadSettledCheckAsync(conn, tx, dialect, scope, id, ct);
                var remaining = Math.Max(0L, fresh.sale_total - fresh.returned_total);
                // A full refund is judged by the sale status, not by remaining reaching zero.
                var fullyRefunded = fresh.sale_status == "Refunded";
                // The courier's expected collection is reset to the remaining amount on every
                // refund, partial ones included.
                await couriers.RefreshRestaurantCheckExpectationAsync(conn, tx, scope, id, remaining, null, "ADJUSTMENT",
                    $"Paket iade: {reason}", now, ct);
                // Skipped when the check is already Cancelled, so a duplicate or retried refund
                // does not sync the courier or rewrite the check a second time.
                if (fullyRefunded && fresh.fulfillment_status != "Cancelled")
                {
                    // Only Assigned, Out or Delivered dispatches are considered; with several
                    // matches the scalar takes the first row returned.
                    var dispatchState = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT delivery_status FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@Id AND delivery_status IN ('Assigned','Out','Delivered')",
                        new { TenantId = scope.TenantId, Id = id }, transaction: tx, cancellationToken: ct));
                    // A package already Out or Delivered becomes DeliveryFailed and an Assigned
                    // one becomes Cancelled; with no active dispatch the courier is not touched
                    // but the check is still cancelled.
                    if (dispatchState is "Out" or "Delivered")
                        await couriers.SyncRestaurantCheckAsync(conn, tx, scope, id, "DeliveryFailed", null, reason, now, ct);
                    else if (dispatchState == "Assigned")
                        await couriers.SyncRestaurantCheckAsync(conn, tx, scope, id, "Cancelled", null, reason, now, ct);
                    // row_version is bumped so concurrent editors holding the old version see the
                    // change.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE restaurant_checks
                           SET fulfillment_status='Cancelled', failure_reason=@Reason, row_version=row_version+1,
                               last_modified_by_user_id=@UserId
                         WHERE id=@Id
                        """, new { Id = id, Reason = reason, scope.UserId }, transaction: tx, cancellationToken: ct));
                }
                // The change-log kind records whether this refund left the sale fully refunded or
                // not.
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id,
                    fullyRefunded ? "DeliveryRefundedFull" : "DeliveryRefundedPartial", now, ct);
                // The audit also carries the duplicate flag, so a replayed refund is visible in
                // the trail.
                await Cari.CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "restaurant.delivery.refund",
                    "RestaurantCheck", id, null,
                    new { returnId = result.ReturnId, saleId, total = result.TotalAmount,
                        checkFullyRefunded = fullyRefunded, reason, duplicate = result.Duplicate }, now, ct);
                // Detail is read inside the transaction so the response matches exactly what is
                // committed.
                var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(new { returnId = result.ReturnId, total = result.TotalAmount,
                    duplicate = result.Duplicate, warning = result.Warning,
                    checkFullyRefunded = fullyRefunded, remainingRefundableAmount = remaining, detail });
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
        }, ct);
    }

    /// <summary>Whether a return with this client request id already exists — lets the
    /// nothing-to-refund check let an idempotent retry through without touching
    /// the sale route. Read-only.</summary>
    private static async Task<bool> ReturnExistsAsync(IDbConnectionFactory factory, AuthenticatedScope scope,
        string clientRequestId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Scoped by tenant only and run without a transaction, so it sees committed returns from
        // any branch of the tenant.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM returns WHERE tenant_id=@TenantId AND client_request_id=@Crid",
            new { TenantId = scope.TenantId, Crid = clientRequestId }, cancellationToken: ct)) > 0;
    }

    // ---------- delivery payment-method correction ----------

    private static Task<IResult> DeliveryPaymentCorrectionAsync(
        string id, DeliveryPaymentCorrectionRequest request, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, Courier.CourierDispatchService couriers,
        TimeProvider clock, CancellationToken ct) =>
        RunCheckMutationAsync(http, [id], () =>
            DeliveryPaymentCorrectionCoreAsync(id, request, user, http, factory, dialect, couriers, clock, ct),
            ct, false, null, 20, null, CheckLeaseKind.Normal);

    /// <summary>
    /// Switches a settled delivery's door payment between CASH and CARD. It checks idempotency,
    /// then the check's shape and balance, records the correction, moves the money between Kasa
    /// accounts and updates the check and courier expectations in one transaction.
    /// </summary>
    private static async Task<IResult> DeliveryPaymentCorrectionCoreAsync(
        string id, DeliveryPaymentCorrectionRequest request, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, Courier.CourierDispatchService couriers,
        TimeProvider clock, CancellationToken ct)
    {
        if (RegisterOnly(http) is { } storeLock) return storeLock;
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        // Trimmed and upper-cased, so "card" is accepted; a blank value becomes null and fails the
        // check below.
        var toMethod = NormalizeOptional(request.ToMethod)?.ToUpperInvariant();
        if (toMethod is not ("CASH" or "CARD"))
            return Invalid("Kapıda ödeme yalnız nakit ya da kart olarak düzeltilebilir.", "DELIVERY_CORRECTION_METHOD_INVALID");
        var reason = NormalizeOptional(request.Reason);
        // The reason is optional here; a null reason makes the comparison false and passes.
        if (reason?.Length > RoundNoteMaxLength) return Invalid("Açıklama 200 karakteri geçemez.", "INVALID_REASON");

        var scope = AuthenticatedScope.From(user);
        // Fixed before the retry loop so every attempt writes the same timestamp and derives the
        // same correction id time.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        return await RetryInnerAsync<IResult>(http, async () =>
        {
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                // Idempotency before the balance guard: a same-shaped retry must return
                // the original correction, not a "sipariş zaten bu yöntemle" rejection.
                var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT check_id FROM delivery_payment_corrections WHERE tenant_id=@TenantId AND client_request_id=@Crid",
                    new { TenantId = scope.TenantId, Crid = request.ClientRequestId }, transaction: tx, cancellationToken: ct));
                if (existingId is not null)
                {
                    // Reusing a client request id on a different check is rejected rather than
                    // replayed.
                    if (existingId != id)
                        return Rollback(tx, Invalid("İşlem anahtarı başka siparişte kullanılmış.", "INVALID_CLIENT_REQUEST_ID"));
                    // A replay returns fresh detail with duplicate = true and writes nothing new.
                    var replay = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                    tx.Commit();
                    return Results.Ok(new { duplicate = true, detail = replay });
                }

                var row = await LoadSettledCheckAsync(conn, tx, dialect, scope, id, ct);
                if (ValidateSettledDelivery(row) is { } shapeError) return Rollback(tx, shapeError);
                // Only Completed or PartiallyRefunded sales can be corrected; a fully refunded
                // sale is refused.
                if (row.sale_status is not ("Completed" or "PartiallyRefunded"))
                    return Rollback(tx, Invalid("İade edilmiş siparişin ödeme yöntemi düzeltilemez.", "DELIVERY_CORRECTION_SALE_REFUNDED"));
                var fromMethod = row.collection_method;
                // The stored method must itself be CASH or CARD; any other collection method is
                // refused and points to the account-collection screen.
                if (fromMethod is not ("CASH" or "CARD"))
                    return Rollback(tx, Invalid("Veresiye siparişin tahsilatı cari tahsilat ekranından yapılır.", "DELIVERY_CORRECTION_FROM_INVALID"));
                if (fromMethod == toMethod)
                    return Rollback(tx, Invalid("Sipariş zaten bu ödeme yöntemiyle kayıtlı.", "DELIVERY_CORRECTION_SAME_METHOD"));
                // Only the amount still outstanding is moved. Example: sale_total 15000,
                // returned_total 5000 gives 10000; a fully returned sale gives 0 and is refused.
                var amount = row.sale_total - row.returned_total;
                if (amount <= 0) return Rollback(tx, Invalid("Düzeltilecek tutar yok.", "DELIVERY_CORRECTION_NO_AMOUNT"));

                var correctionId = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO delivery_payment_corrections
                        (id, tenant_id, branch_id, terminal_id, check_id, sale_id, from_method, to_method,
                         amount, reason, user_id, client_request_id, created_at)
                    VALUES (@Id, @TenantId, @BranchId, @TerminalId, @CheckId, @SaleId, @From, @To,
                            @Amount, @Reason, @UserId, @Crid, @Now)
                    """, new
                    {
                        Id = correctionId, scope.TenantId, scope.BranchId, scope.TerminalId, CheckId = id,
                        SaleId = row.sale_id, From = fromMethod, To = toMethod, Amount = amount, Reason = reason,
                        scope.UserId, Crid = request.ClientRequestId, Now = now
                    }, transaction: tx, cancellationToken: ct));
                // Emitted after the correction row is inserted and inside the same transaction, so
                // it commits or rolls back with it.
                await DeliveryCorrectionEvents.EmitCorrectionAsync(conn, tx, dialect, scope, correctionId, now, ct);
                // A false result means no treasury legs were written, but the correction, check
                // update and audit still go ahead and report transferred = false.
                var transferred = await WriteCorrectionTransferAsync(conn, tx, dialect, scope, correctionId,
                    fromMethod, toMethod, amount, row.check_no, now, ct);
                // The declared tendered amount is cleared because it belonged to the old payment
                // method.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_checks
                       SET collection_method=@To, declared_tendered_amount=NULL, row_version=row_version+1,
                           last_modified_by_user_id=@UserId
                     WHERE id=@Id
                    """, new { Id = id, To = toMethod, scope.UserId }, transaction: tx, cancellationToken: ct));
                // The courier's expectation becomes the outstanding amount under the new method; a
                // missing reason falls back to a fixed text.
                await couriers.RefreshRestaurantCheckExpectationAsync(conn, tx, scope, id, amount, toMethod,
                    "PAYMENT_METHOD_CHANGED", reason ?? "Kapıda ödeme yöntemi değişti", now, ct);
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "DeliveryPaymentMethodChanged", now, ct);
                // The audit stores the old method as the before state and the new method with
                // amount and transfer outcome as the after state.
                await Cari.CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "restaurant.delivery.payment_correction",
                    "RestaurantCheck", id, new { method = fromMethod },
                    new { method = toMethod, amount, correctionId, row.sale_id, reason, transferred }, now, ct);
                var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(new { duplicate = false, correctionId, fromMethod, toMethod, amount,
                    transferred, detail });
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
        }, ct);
    }

    /// <summary>Move the money: CASH and CARD resolve to their own Kasa accounts —
    /// write the balancing CIKIS/GIRIS legs, bound to the open shift when there is one.
    /// Returns false when the accounts can't be resolved or coincide.</summary>
    private static async Task<bool> WriteCorrectionTransferAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string correctionId, string fromMethod, string toMethod, long amount, string checkNo,
        DateTimeOffset now, CancellationToken ct)
    {
        // Both accounts are resolved from the same tenant, terminal and branch, differing only by
        // method.
        var fromKasa = await Treasury.TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, fromMethod, ct);
        var toKasa = await Treasury.TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, toMethod, ct);
        // Nothing is written when either account is missing or both methods resolve to the same
        // account, since a transfer needs two distinct sides.
        if (fromKasa is null || toKasa is null || fromKasa == toKasa) return false;
        // Picks the most recently opened shift still Open on this terminal; with none, the legs
        // are written with a null shift.
        var openShiftId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT id FROM shifts WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open'
             ORDER BY opened_at DESC LIMIT 1
            """, new { scope.TenantId, scope.TerminalId }, transaction: tx, cancellationToken: ct));
        // The business date comes from the branch, so entries made after midnight can still fall
        // on the previous business day.
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        var note = $"Paket #{checkNo} kapıda ödeme değişti: {fromMethod} → {toMethod}";
        // Leg ids are derived from correctionId with fixed prefixes, so the same correction always
        // yields the same two ids; the CIKIS leg debits the old method's account.
        await Treasury.TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
            Ulid.Derive("DeliveryCorrection:out", correctionId), fromKasa, "CIKIS", amount,
            "TRANSFER_CIKIS", "CIKIS_BACAK", DeliveryPaymentCorrectionReferenceType, correctionId,
            openShiftId, note, businessDate, now, ct);
        // The GIRIS leg credits the new method's account with the same amount, balancing the CIKIS
        // leg.
        await Treasury.TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
            Ulid.Derive("DeliveryCorrection:in", correctionId), toKasa, "GIRIS", amount,
            "TRANSFER_GIRIS", "GIRIS_BACAK", DeliveryPaymentCorrectionReferenceType, correctionId,
            openShiftId, note, businessDate, now, ct);
        // The shift is linked to the destination account only when money moves into cash and a
        // shift is open.
        if (openShiftId is not null && toMethod == "CASH")
            await Treasury.TreasuryLedger.LazyBindShiftKasaHesapAsync(conn, tx, openShiftId, toKasa, ct);
        return true;
    }

    // ---------- ek sipariş (supplement) ----------

    private static async Task<IResult> DeliverySupplementAsync(
        string id, DeliverySupplementRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // Opens a new delivery check as a supplement to a settled one, copying the original's
        // customer, address, courier and payment method, then links it to the original.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        var scope = AuthenticatedScope.From(user);
        SettledCheckRow row;
        using (var readConn = factory.Create())
        {
            readConn.Open();
            row = await LoadSettledCheckAsync(readConn, null, dialect, scope, id, ct);
        }
        if (ValidateSettledDelivery(row) is { } shapeError) return shapeError;
        // No supplement can hang off a cancelled check or a fully refunded sale.
        if (row.fulfillment_status == "Cancelled" || row.sale_status == "Refunded")
            return Invalid("İptal/iade edilmiş siparişe ek sipariş açılamaz.", "DELIVERY_SUPPLEMENT_ORIGINAL_CANCELLED");

        // Same customer/address snapshot: delegate to the delivery check-open core.
        var opened = await OpenCheckAsync(new OpenRestaurantCheckRequest(
            request.ClientRequestId, "Delivery", null, 1, $"Ek sipariş — #{row.check_no}",
            row.cari_id, row.customer_phone_snapshot, row.customer_name_snapshot,
            row.delivery_address_snapshot, row.delivery_region_snapshot,
            row.delivery_courier_name, row.collection_method), user, factory, dialect, http, clock, ct);
        // Any failure from opening the check is returned to the caller as it is.
        if (!IsSuccess(opened)) return opened;

        using var conn = factory.Create();
        conn.Open();
        // Looked up on a new connection by client id, because OpenCheckAsync's result is not read
        // for the new id.
        var newId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM restaurant_checks WHERE tenant_id=@TenantId AND client_request_id=@Crid",
            new { TenantId = scope.TenantId, Crid = request.ClientRequestId }, cancellationToken: ct));
        // If the row cannot be found, the open result is returned without a supplement link.
        if (newId is null) return opened;
        // Default isolation and no retry wrapper here, unlike the refund and correction paths.
        using var tx = conn.BeginTransaction();
        // The IS NULL guard means an existing link is never overwritten; a replayed call leaves
        // the first link but still appends a change-log entry.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_checks SET supplement_of_check_id=@Original, row_version=row_version+1 WHERE id=@Id AND supplement_of_check_id IS NULL",
            new { Id = newId, Original = id }, transaction: tx, cancellationToken: ct));
        await InsertChangeLogAsync(conn, tx, scope, newId, "RestaurantCheck", newId, "SupplementLinked", clock.GetUtcNow(), ct);
        var detail = await LoadCheckDetailAsync(conn, tx, scope, newId, ct);
        tx.Commit();
        // Answers 201 with the new check's path and detail.
        return Results.Created($"/restaurant/checks/{newId}", detail);
    }

    /// <summary>
    /// An invalid client request id is rejected at once with a null code and no lease; otherwise
    /// the single zone update runs under RunCheckMutationAsync for this check.
    /// </summary>
    private static Task<IResult> SetDeliveryZoneAsync(
        string id, SetCheckDeliveryZoneRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct) =>
        !Ulid.IsValid(request.ClientRequestId)
            ? Task.FromResult(Invalid("Geçersiz istek kimliği.", null))
            : RunCheckMutationAsync(http, [id], () => SetDeliveryZoneOnceAsync(id, request, user, factory, dialect, clock, ct),
                ct, true, null, 20, null, CheckLeaseKind.Normal);
}
