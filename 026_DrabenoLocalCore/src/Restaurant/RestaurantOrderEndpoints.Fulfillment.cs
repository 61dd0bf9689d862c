/*
 * Serves the restaurant fulfillment endpoints: listing a branch's tables with occupancy, advancing
 * one check's fulfillment status, marking many package checks delivered, listing courier
 * candidates, and setting a check's tip or note. Reads and writes are filtered by the tenant and
 * branch taken from the authenticated principal, except the user lookups, which filter by tenant
 * only. The mutating endpoints pass a per-check "Once" method to RunCheckMutationAsync. The Once
 * methods shown here each open their own connection and serializable transaction, then read,
 * validate, update (bumping row_version), write a change-log entry, and commit. For Delivery
 * checks they also consult CourierDispatchService before and after the update, so dispatch records
 * stay in step with the check.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Endpoints for hall tables, bills, and the delivery/takeaway board.</summary>
public static partial class RestaurantOrderEndpoints
{
    // -- Tables ---------------------------------------------------------------
    private static async Task<IResult> ListTablesAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // The scope supplies TenantId and BranchId, so only this branch's active, non-deleted
        // tables are listed.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A table's occupancy derives from whether it owns an Open bill,
        // and is returned as a numeric value rather than a boolean.
        var sql = @"SELECT t.id, t.name, h.name AS ""hallName"", t.hall_id AS ""hallId"",
       CASE WHEN EXISTS (
           SELECT 1 FROM restaurant_checks c
            WHERE c.table_id = t.id AND c.lifecycle_status = 'Open'
       ) THEN 1 ELSE 0 END AS ""isOccupied""
  FROM restaurant_tables t
  JOIN restaurant_halls h ON h.id = t.hall_id
 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.is_active AND t.deleted_at IS NULL
 ORDER BY h.sort_order, t.sort_order";
        // Untyped QueryAsync yields dynamic rows keyed by the quoted aliases, so the JSON carries
        // names such as hallName and isOccupied. Rows are ordered by hall sort order, then table
        // sort order, which groups tables under their hall.
        var rows = await conn.QueryAsync(new CommandDefinition(sql,
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { data = rows });
    }

    /// <summary>Advances a check's fulfillment status along its prescribed
    /// sequence; Cancelled is reachable from any state, and DeliveryFailed
    /// from any state of a delivery check, because they describe an exception
    /// rather than a forward step.</summary>
    private static Task<IResult> UpdateFulfillmentStatusAsync(
        string id, UpdateFulfillmentStatusRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, Courier.CourierDispatchService couriers,
        HttpContext http, TimeProvider clock, CancellationToken ct) =>
        RunCheckMutationAsync(http, [id], () =>
            UpdateFulfillmentStatusOnceAsync(id, request, user, factory, couriers, clock, ct), ct);

    /// <summary>
    /// Performs one status change inside RunCheckMutationAsync. It returns NotFound, a validation
    /// or courier error, or the reloaded check detail.
    /// </summary>
    private static async Task<IResult> UpdateFulfillmentStatusOnceAsync(
        string id, UpdateFulfillmentStatusRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, Courier.CourierDispatchService couriers,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation means two requests that both read the same current status cannot
        // both commit a step from it. This keeps the one-step-at-a-time rule intact.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Matching on tenant and branch as well as id makes a check from another branch look
            // like NotFound.
            var current = await conn.QuerySingleOrDefaultAsync<FulfillmentRow>(
                new CommandDefinition("SELECT check_type, fulfillment_status, order_source FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, NotFound());

            // Cancelled always skips the sequence. DeliveryFailed skips it only on Delivery
            // checks. On other check types, DeliveryFailed falls through to the sequence lookup,
            // where it is rejected unless that type's sequence lists it.
            var bypassSequence = request.Status == FulfillmentStatus.Cancelled
                || (request.Status == FulfillmentStatus.DeliveryFailed && current.check_type == CheckType.Delivery);
            if (bypassSequence)
            {
                if (request.Status == FulfillmentStatus.DeliveryFailed && string.IsNullOrWhiteSpace(request.FailureReason))
                    return Rollback(tx, Invalid("Teslimat başarısızlık nedeni zorunludur.", "FAILURE_REASON_REQUIRED"));
                // A cancel is refused once IsSettledAtOrderAsync reports the sale as settled at
                // order time; the returned code asks for a refund first.
                if (request.Status == FulfillmentStatus.Cancelled && await IsSettledAtOrderAsync(conn, tx, id, ct))
                    return Rollback(tx, Invalid("Bu siparişin satışı sipariş anında kapatıldı. İptal için önce satışı iade edin.", "SETTLED_ORDER_REQUIRES_REFUND"));
            }
            else if (!FulfillmentSequences.TryGetValue(current.check_type, out var sequence))
            {
                return Rollback(tx, Invalid("Bilinmeyen sipariş tipi.", null));
            }
            else
            {
                // Example: with sequence [A, B, C] and current status B (index 1), only C (index
                // 2) passes. If the current status is missing from the sequence, IndexOf gives -1,
                // so only the first element passes. When the current status is last, the message
                // shows "-" as the next step.
                var currentIndex = Array.IndexOf(sequence, current.fulfillment_status);
                var requestedIndex = Array.IndexOf(sequence, request.Status);
                if (requestedIndex < 0)
                    return Rollback(tx, Invalid($"'{request.Status}' bu sipariş tipi için geçerli bir durum değil.", null));
                if (requestedIndex != currentIndex + 1)
                    return Rollback(tx, Invalid($"Durum sırayla ilerlemeli: '{current.fulfillment_status}' sonrası yalnızca '{(currentIndex + 1 < sequence.Length ? sequence[currentIndex + 1] : "-")}' olabilir.", "INVALID_FULFILLMENT_TRANSITION"));
            }

            // These values carry the courier decision into the UPDATE (courierUserId) and into the
            // dispatch sync after it (courierCard, courierDispatchEnabled).
            string? courierUserId = null;
            Courier.CourierDispatchService.CourierRow? courierCard = null;
            var courierDispatchEnabled = false;
            if (current.check_type == CheckType.Delivery && request.Status == FulfillmentStatus.OutForDelivery)
            {
                // A ThirdParty check that the platform delivers itself skips courier assignment.
                // courierUserId stays null, so the UPDATE keeps any courier already stored, and
                // courierDispatchEnabled stays false, so no sync happens later.
                var platformDelivered = current.order_source == "ThirdParty"
                    && await Courier.CourierDispatchService.IsPlatformDeliveredCheckAsync(conn, tx, scope, id, ct);
                if (!platformDelivered)
                {
                    // A resolver error is returned as-is with its own status code. Otherwise
                    // `enabled` decides which of the two assignment paths below applies.
                    var (enabled, courier, error) = await couriers.ResolveCourierForCheckAsync(
                        conn, tx, scope, request.CourierId, request.CourierUserId, now, ct);
                    if (error is not null)
                        return Rollback(tx, Results.Json(error.Body, statusCode: error.StatusCode));
                    courierDispatchEnabled = enabled;
                    courierCard = courier;

                    if (enabled)
                    {
                        // With dispatch enabled, the resolver must have produced a courier card.
                        // Its UserId becomes the check's courier.
                        if (courierCard is null)
                            return Rollback(tx, Invalid("Yola çıkarken kurye ataması zorunludur.", "COURIER_REQUIRED"));
                        courierUserId = courierCard.UserId;
                    }
                    else
                    {
                        // With dispatch disabled, the client must name a user id directly. The id
                        // is accepted only if it is an active user of the tenant; the branch is
                        // not checked.
                        if (string.IsNullOrWhiteSpace(request.CourierUserId))
                            return Rollback(tx, Invalid("Yola çıkarken kurye ataması zorunludur.", "COURIER_REQUIRED"));
                        var courierExists = await conn.ExecuteScalarAsync<long>(
                            new CommandDefinition("SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active",
                                new { Id = request.CourierUserId, scope.TenantId }, tx, cancellationToken: ct));
                        if (courierExists == 0)
                            return Rollback(tx, Invalid("Seçilen kurye bulunamadı veya pasif.", "COURIER_NOT_FOUND"));
                        courierUserId = request.CourierUserId;
                    }
                }
            }

            // COALESCE keeps the stored courier when none was resolved. courier_assigned_at is set
            // only on the first OutForDelivery, while courier_departed_at is overwritten on every
            // OutForDelivery. delivered_at and failure_reason change only for their own statuses.
            await conn.ExecuteAsync(
                new CommandDefinition(@"UPDATE restaurant_checks
   SET fulfillment_status=@Status, row_version=row_version+1, last_modified_by_user_id=@UserId,
       courier_user_id=COALESCE(@CourierUserId, courier_user_id),
       courier_assigned_at=CASE WHEN @Status='OutForDelivery' THEN COALESCE(courier_assigned_at, @Now) ELSE courier_assigned_at END,
       courier_departed_at=CASE WHEN @Status='OutForDelivery' THEN @Now ELSE courier_departed_at END,
       delivered_at=CASE WHEN @Status='Delivered' THEN @Now ELSE delivered_at END,
       failure_reason=CASE WHEN @Status='DeliveryFailed' THEN @FailureReason ELSE failure_reason END
 WHERE id=@Id", new
                {
                    Id = id, Status = request.Status, UserId = scope.UserId,
                    CourierUserId = courierUserId, Now = now, FailureReason = NormalizeOptional(request.FailureReason),
                }, tx, cancellationToken: ct));
            // The change log is written in the same transaction, so it disappears with the update
            // on any rollback.
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id,
                "FulfillmentStatusChanged", now, ct);

            Courier.CourierDispatchResult? syncError = null;
            if (current.check_type == CheckType.Delivery
                && request.Status is FulfillmentStatus.OutForDelivery or FulfillmentStatus.Delivered
                    or FulfillmentStatus.DeliveryFailed or FulfillmentStatus.Cancelled)
            {
                // For statuses other than OutForDelivery, the dispatch feature flag was never read
                // above, so it is resolved here with no courier ids. For OutForDelivery the
                // earlier value stands.
                if (request.Status != FulfillmentStatus.OutForDelivery)
                {
                    (courierDispatchEnabled, _, _) = await couriers.ResolveCourierForCheckAsync(
                        conn, tx, scope, null, null, now, ct);
                }
                if (courierDispatchEnabled)
                {
                    // A sync failure rolls back the status change too, so the check and its
                    // dispatch record cannot disagree.
                    syncError = await couriers.SyncRestaurantCheckAsync(
                        conn, tx, scope, id, request.Status, courierCard,
                        NormalizeOptional(request.FailureReason), now, ct);
                    if (syncError is not null)
                        return Rollback(tx, Results.Json(syncError.Body, statusCode: syncError.StatusCode));
                }
            }
            // The detail is loaded inside the transaction, before commit, so the response reflects
            // this write.
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(detail);
        }
        catch
        {
            // Any exception, cancellation included, rolls the transaction back and is rethrown to
            // the caller.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>Bulk fulfillment update: several package codes arrive as a
    /// single request rather than one HTTP round-trip per code. Each check is
    /// still advanced through its own serializable transaction (so the
    /// platform hand-off and delivery-dispatch sync behave exactly as for a
    /// single update), meaning a failure (a stale check, a package not yet
    /// packed) stops only that one code and is reported back, while every
    /// other code in the batch still completes. Only the Delivered target is
    /// supported.</summary>
    private static async Task<IResult> BulkUpdateFulfillmentStatusAsync(
        BulkFulfillmentStatusRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, Courier.CourierDispatchService couriers,
        HttpContext http, TimeProvider clock, ILogger<Program> log, CancellationToken ct)
    {
        // A null CheckIds is treated as empty. Both limits count the raw array, so blanks and
        // duplicates count toward BulkFulfillmentMaxItems.
        var checkIds = request.CheckIds ?? Array.Empty<string>();
        if (checkIds.Length == 0)
            return Invalid("En az bir sipariş seçilmelidir.", "BULK_FULFILLMENT_EMPTY");
        if (checkIds.Length > BulkFulfillmentMaxItems)
            return Invalid($"Tek seferde en fazla {BulkFulfillmentMaxItems} sipariş işlenebilir.",
                "BULK_FULFILLMENT_TOO_MANY");
        // The comparison is ordinal, so "delivered" in lower case is rejected.
        if (!string.Equals(request.Status, FulfillmentStatus.Delivered, StringComparison.Ordinal))
            return Invalid("Toplu işlemde yalnız 'Delivered' (teslim edildi) desteklenir.", "BULK_FULFILLMENT_STATUS_UNSUPPORTED");

        // Blank ids are dropped, the rest are trimmed and de-duplicated ordinally. Example: [" a",
        // "a", "", "b"] becomes ["a", "b"], so at most two checks are processed.
        var distinctIds = checkIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (distinctIds.Count == 0)
            return Invalid("En az bir sipariş seçilmelidir.", "BULK_FULFILLMENT_EMPTY");

        var updated = 0;
        var skipped = new List<BulkFulfillmentSkippedItem>();
        // Ids are processed one after another, and each runs through its own RunCheckMutationAsync
        // call and transaction.
        foreach (var id in distinctIds)
        {
            // The lambda sets `reason` from MarkDeliveredOnceAsync; null means the check was
            // delivered.
            var reason = (string?)null;
            try
            {
                var result = await RunCheckMutationAsync(http, [id], async () =>
                {
                    reason = await MarkDeliveredOnceAsync(id, user, factory, couriers, clock, ct);
                    return Results.Ok();
                }, ct);
                // When the wrapper returns 409 instead of the callback's result, the reason
                // becomes CHECK_SETTLING or CONCURRENT_UPDATE, replacing whatever the callback had
                // set.
                if (result is IStatusCodeHttpResult { StatusCode: 409 })
                    reason = IsCheckSettlingResult(result) ? "CHECK_SETTLING" : "CONCURRENT_UPDATE";
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts the whole batch. Checks already committed earlier in the
                // loop stay delivered.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the check id and reported as ERROR, and the
                // loop moves on to the next id.
                log.LogError(ex, "Toplu teslim: adisyon işlenemedi, atlandı. check={CheckId}", id);
                reason = "ERROR";
            }

            if (reason is null) updated++;
            else skipped.Add(new BulkFulfillmentSkippedItem(id, reason));
        }

        // The response reports the number of delivered checks plus each skipped id with its reason
        // code.
        return Results.Ok(new BulkFulfillmentStatusResponse(updated, skipped));
    }

    /// <summary>One check's fulfillment advance to Delivered inside its own
    /// serializable transaction - the same courier and platform gating as
    /// <see cref="UpdateFulfillmentStatusOnceAsync"/>. Returns a stable
    /// reason code on any skip (the whole per-check transaction rolls back
    /// so nothing half-applied), null on success.</summary>
    private static async Task<string?> MarkDeliveredOnceAsync(
        string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, Courier.CourierDispatchService couriers,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<BulkFulfillmentRow>(
                new CommandDefinition(@"SELECT check_type AS ""CheckType"", fulfillment_status AS ""FulfillmentStatus"", lifecycle_status AS ""LifecycleStatus"",
       order_source AS ""OrderSource""
  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                    new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            // The first matching condition wins. Example: a Delivery check already Delivered whose
            // lifecycle is Cancelled reports ALREADY_DELIVERED, not INVALID_STATE.
            var reason = current is null ? "NOT_FOUND"
                : current.CheckType is not (CheckType.Delivery or CheckType.Takeaway) ? "NOT_PACKAGE"
                : current.FulfillmentStatus is FulfillmentStatus.Delivered or FulfillmentStatus.Completed ? "ALREADY_DELIVERED"
                : current.LifecycleStatus == BillLifecycleStatus.Cancelled
                  || current.FulfillmentStatus is FulfillmentStatus.Cancelled or FulfillmentStatus.DeliveryFailed ? "INVALID_STATE"
                : null;

            // Takeaway checks skip every courier condition and go straight to Completed.
            if (reason is null && current!.CheckType == CheckType.Delivery)
            {
                // A dispatch still in Assigned means the courier has not left yet, so the check
                // cannot be delivered.
                var assignedCount = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(@"SELECT COUNT(*) FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@Id AND delivery_status='Assigned'",
                        new { scope.TenantId, Id = id }, tx, cancellationToken: ct));
                if (assignedCount > 0)
                    reason = "COURIER_NOT_DEPARTED";
                else
                {
                    // A check already OutForDelivery has passed the courier step, so the dispatch
                    // requirement is skipped. Otherwise the tenant's dispatch feature flag
                    // decides.
                    var courierDispatchEnabled = current.FulfillmentStatus != FulfillmentStatus.OutForDelivery;
                    if (courierDispatchEnabled)
                    {
                        (courierDispatchEnabled, _, _) = await couriers.ResolveCourierForCheckAsync(
                            conn, tx, scope, null, null, now, ct);
                    }
                    if (courierDispatchEnabled)
                    {
                        var platformDelivered = current.OrderSource == "ThirdParty"
                            && await Courier.CourierDispatchService.IsPlatformDeliveredCheckAsync(conn, tx, scope, id, ct);
                        if (!platformDelivered)
                        {
                            // With dispatch enabled and no platform delivery, at least one
                            // dispatch must be Out or Delivered. Otherwise the check never had a
                            // courier depart.
                            var outCount = await conn.ExecuteScalarAsync<long>(
                                new CommandDefinition(@"SELECT COUNT(*) FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@Id AND delivery_status IN ('Out','Delivered')",
                                    new { scope.TenantId, Id = id }, tx, cancellationToken: ct));
                            if (outCount == 0)
                                reason = "COURIER_REQUIRED";
                        }
                    }
                }
            }

            // Nothing has been written yet, so rolling back only ends the transaction before the
            // skip reason is returned.
            if (reason is not null)
            {
                TransactionRetry.SafeRollback(tx);
                return reason;
            }

            // Delivery checks become Delivered and get delivered_at stamped. Takeaway checks
            // become Completed and leave delivered_at unchanged.
            var target = current!.CheckType == CheckType.Delivery ? FulfillmentStatus.Delivered : FulfillmentStatus.Completed;
            await conn.ExecuteAsync(
                new CommandDefinition(@"UPDATE restaurant_checks
   SET fulfillment_status=@Status, row_version=row_version+1, last_modified_by_user_id=@UserId,
       delivered_at=CASE WHEN @Status='Delivered' THEN @Now ELSE delivered_at END
 WHERE id=@Id", new { Id = id, Status = target, UserId = scope.UserId, Now = now }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "FulfillmentStatusChanged", now, ct);

            // The && chain short-circuits: the sync runs only for a Delivered target with the
            // dispatch feature enabled. A non-null sync result undoes the status change and is
            // reported as COURIER_SYNC_FAILED.
            if (target == FulfillmentStatus.Delivered
                && (await couriers.ResolveCourierForCheckAsync(conn, tx, scope, null, null, now, ct)).FeatureEnabled
                && await couriers.SyncRestaurantCheckAsync(conn, tx, scope, id,
                        FulfillmentStatus.Delivered, null, null, now, ct) is not null)
            {
                TransactionRetry.SafeRollback(tx);
                return "COURIER_SYNC_FAILED";
            }

            // Returning null tells the bulk loop to count this check as updated.
            tx.Commit();
            return null;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Every active, non-deleted user of the tenant is returned regardless of branch, ordered by
    /// full name.
    /// </summary>
    private static async Task<IResult> ListCouriersAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var couriers = await conn.QueryAsync(
            new CommandDefinition(@"SELECT id, full_name AS ""fullName"" FROM users
 WHERE tenant_id=@TenantId AND is_active AND deleted_at IS NULL
 ORDER BY full_name", new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(new { data = couriers });
    }

    /// <summary>
    /// A negative amount is rejected before any database work; zero is accepted.
    /// </summary>
    private static Task<IResult> SetTipAsync(string id, SetTipRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        if (request.Amount < 0)
            return Task.FromResult<IResult>(Invalid("Bahşiş tutarı negatif olamaz.", "INVALID_TIP"));
        return RunCheckMutationAsync(http, [id], () => SetTipOnceAsync(id, request, user, factory, clock, ct), ct);
    }

    private static async Task<IResult> SetTipOnceAsync(string id, SetTipRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return Rollback(tx, NotFound());
            // Only Open checks accept a tip; a closed or cancelled check returns CHECK_NOT_OPEN.
            if (check.lifecycle_status != BillLifecycleStatus.Open)
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // The stored tip is replaced with the new amount, not added to.
            await conn.ExecuteAsync(
                new CommandDefinition("UPDATE restaurant_checks SET tip_amount=@Tip, row_version=row_version+1, last_modified_by_user_id=@UserId WHERE id=@Id",
                new { Tip = request.Amount, UserId = scope.UserId, Id = id }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "TipSet", now, ct);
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

    private static async Task<IResult> SetNoteAsync(string id, SetRestaurantCheckNoteRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        Printing.PrintJobQueueSignal signal, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // SetNoteOnceAsync records its work in `committed`. SignalPrintJobsAsync runs only after
        // RunCheckMutationAsync has returned, whatever the result.
        var committed = new CommittedWork();
        var result = await RunCheckMutationAsync(http, [id], () => SetNoteOnceAsync(
            id, request, user, factory, dialect, clock, committed, ct), ct);
        await committed.SignalPrintJobsAsync(signal, ct);
        return result;
    }
}
