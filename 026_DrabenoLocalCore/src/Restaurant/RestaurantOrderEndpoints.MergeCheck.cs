/*
 * Merges one open restaurant check (the source, named in the request) into another (the target,
 * from the route) inside a single serializable transaction, and starts the reverse operation.
 * MergeCheckOnceAsync checks the branch feature flag, both checks, an exact-retry case, a partial
 * fiscal lock and the target's expected version. It then settles the waiter and customer, moves
 * lines, adjustments and payments, cancels the source and updates the target. After recomputing
 * totals it writes change logs, events and a merge-log row recording what moved and the pre-merge
 * figures. UnmergeAsync finds the source id from that log and runs UnmergeOnceAsync under a lease
 * on both check ids.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Tenant and branch come from the caller's claims and filter both check reads, so a check id
    /// from another branch is treated as missing. Every early exit hands its result to Rollback
    /// together with the transaction, so no partial merge is committed.
    /// </summary>
    private static async Task<IResult> MergeCheckOnceAsync(string id, MergeCheckRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Read once so closed_at, change logs, events, the merge-log ULID and created_at all carry
        // the same instant.
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation makes the reads of both checks and the later updates act as one
        // unit. A competing transaction may instead raise an exception, which the catch rolls back
        // and rethrows.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // The feature flag is checked before either check is read, so a disabled branch gets
            // 403 even for unknown ids.
            if (!await IsFeatureEnabledAsync(conn, tx, dialect, scope, "table_merge_enabled", ct))
                return Rollback(tx, Results.Json(new { error = "Masa birleştirme özelliği bu şubede kapalı.", code = "TABLE_MERGE_DISABLED" }, statusCode: 403));

            // 1) Target and source loaded in one transaction. Merge authority is adisyon-based,
            //    never a tables.current_check_id lookup — the two can legitimately disagree.
            var target = await conn.QuerySingleOrDefaultAsync<MergeCheckRow>(new CommandDefinition(
                """
                SELECT id, lifecycle_status, table_id, guest_count, merged_into_check_id, row_version,
                       waiter_user_id, cari_id, customer_id, customer_name_snapshot, customer_phone_snapshot,
                       grand_total, paid_total, remaining_amount
                  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """, new { Id = id, TenantId = scope.TenantId, BranchId = scope.BranchId }, tx, cancellationToken: ct));
            // A missing target is the route resource, hence NotFound; a missing source below is a
            // bad request field, hence Invalid.
            if (target is null) return Rollback(tx, NotFound());
            // Only the exact status "Open" passes; any other value is rejected.
            if (target.lifecycle_status != "Open") return Rollback(tx, Invalid("Hedef adisyon açık değil.", "TARGET_NOT_OPEN"));

            var source = await conn.QuerySingleOrDefaultAsync<MergeCheckRow>(new CommandDefinition(
                """
                SELECT id, lifecycle_status, table_id, guest_count, merged_into_check_id, row_version,
                       waiter_user_id, cari_id, customer_id, customer_name_snapshot, customer_phone_snapshot,
                       grand_total, paid_total, remaining_amount
                  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """, new { Id = request.SourceCheckId, TenantId = scope.TenantId, BranchId = scope.BranchId }, tx, cancellationToken: ct));
            if (source is null) return Rollback(tx, Invalid("Kaynak adisyon bulunamadı.", "SOURCE_NOT_FOUND"));

            // 2) Idempotency by target+source relation.
            if (source.merged_into_check_id == id)
            {
                // Exact retry after a lost response: return current target state, mutate nothing.
                var existing = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                // Nothing was changed on this path; committing ends the read-only transaction and
                // returns the same target detail a first successful call would.
                tx.Commit();
                return Results.Ok(existing);
            }
            // This must come before the status test: a merged source is set to Cancelled in step
            // 7, so a retry would otherwise fail with SOURCE_NOT_OPEN instead of reaching the
            // branch above.
            if (source.merged_into_check_id is not null) return Rollback(tx, Results.Conflict(new { error = "Kaynak adisyon başka bir adisyona birleştirilmiş.", code = "SOURCE_ALREADY_MERGED" }));
            if (source.lifecycle_status != "Open") return Rollback(tx, Invalid("Kaynak adisyon açık değil.", "SOURCE_NOT_OPEN"));

            // 3) Partial-fiscal guard must be explicit in the response.
            var partialSaleTotal = await ActivePartialSaleTotalAsync(conn, tx, dialect, request.SourceCheckId, ct);
            // Any positive active partial-sale total blocks the merge, with no threshold.
            if (partialSaleTotal > 0) return Rollback(tx, Results.Conflict(new { error = "Bu adisyonun bir payının mali fişi kesildi; başka adisyona birleştirilemez.", code = "PARTIAL_FISCAL_LOCKED" }));

            // 4) Optimistic version (destination only, per contract).
            if (request.ExpectedVersion is { } ev && ev != target.row_version)
                return Rollback(tx, Results.Conflict(new { error = "Masa başka bir terminal tarafından değiştirildi. Güncel durum yeniden yüklendi.", code = "STALE_VERSION" }));

            // 5) Identity resolution.
            string? destinationWaiterId = target.waiter_user_id;
            // A choice is needed only when both checks have a waiter and they differ. Equal
            // waiters keep the target's; a target with a waiter and a source without one also
            // keeps the target's.
            if (target.waiter_user_id != source.waiter_user_id && target.waiter_user_id is not null && source.waiter_user_id is not null)
            {
                // The conflict body carries both waiter ids so the client can offer the choice and
                // resend with DestinationWaiterId.
                if (string.IsNullOrWhiteSpace(request.DestinationWaiterId))
                    return Rollback(tx, Results.Conflict(new { error = "İki masanın garsonu farklı — birleşik adisyonun garsonu seçilmeli.", code = "WAITER_CONFLICT", destinationWaiterId = target.waiter_user_id, sourceWaiterId = source.waiter_user_id }));

                // The chosen waiter must be a real, active user of this tenant before it is
                // stamped onto an adisyon.
                var waiterExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL",
                    new { Id = request.DestinationWaiterId, TenantId = scope.TenantId }, tx, cancellationToken: ct));
                // COUNT is zero for an unknown, inactive, deleted or other-tenant user.
                if (waiterExists == 0) return Rollback(tx, Invalid("Seçilen garson bulunamadı.", "WAITER_NOT_FOUND"));

                // The chosen waiter may be any active tenant user, not only one of the two current
                // waiters.
                destinationWaiterId = request.DestinationWaiterId;
            }
            else if (target.waiter_user_id is null && source.waiter_user_id is not null)
            {
                destinationWaiterId = source.waiter_user_id;
            }

            // Customer fields start from the target and are only replaced in the cases below.
            string? destCariId = target.cari_id, destCustomerId = target.customer_id;
            string? destCustomerName = target.customer_name_snapshot, destCustomerPhone = target.customer_phone_snapshot;
            // As with waiters, an explicit CustomerResolution is needed only when both checks have
            // a cari and the cari ids differ.
            if (target.cari_id != source.cari_id && target.cari_id is not null && source.cari_id is not null)
            {
                // "Destination" keeps the target's four fields, "Source" copies all four from the
                // source, and "Clear" nulls them. Any other value, including null, returns
                // CUSTOMER_CONFLICT with both sides' ids and names.
                switch (request.CustomerResolution)
                {
                    case "Destination": break;
                    case "Source":
                        destCariId = source.cari_id; destCustomerId = source.customer_id;
                        destCustomerName = source.customer_name_snapshot; destCustomerPhone = source.customer_phone_snapshot;
                        break;
                    case "Clear":
                        destCariId = null; destCustomerId = null; destCustomerName = null; destCustomerPhone = null;
                        break;
                    default:
                        return Rollback(tx, Results.Conflict(new { error = "İki masanın müşterisi farklı — birleşik adisyonda kalacak müşteri seçilmeli.", code = "CUSTOMER_CONFLICT", destinationCariId = target.cari_id, destinationCustomerName = target.customer_name_snapshot, sourceCariId = source.cari_id, sourceCustomerName = source.customer_name_snapshot }));
                }
            }
            else if (target.cari_id is null && source.cari_id is not null)
            {
                destCariId = source.cari_id; destCustomerId = source.customer_id;
                destCustomerName = source.customer_name_snapshot; destCustomerPhone = source.customer_phone_snapshot;
            }
            else if (target.customer_id is null && source.customer_id is not null)
            {
                destCustomerId = source.customer_id;
                destCustomerName ??= source.customer_name_snapshot; destCustomerPhone ??= source.customer_phone_snapshot;
            }

            // 6) Move lines/payments/adjustments before recomputing totals.
            var movedLineIds = (await conn.QueryAsync<string>(new CommandDefinition("SELECT id FROM restaurant_check_lines WHERE check_id=@Source", new { Source = source.id }, tx, cancellationToken: ct))).ToArray();
            var movedPaymentIds = (await conn.QueryAsync<string>(new CommandDefinition("SELECT id FROM restaurant_check_payments WHERE check_id=@Source", new { Source = source.id }, tx, cancellationToken: ct))).ToArray();
            var movedAdjustmentIds = (await conn.QueryAsync<string>(new CommandDefinition("SELECT id FROM restaurant_check_adjustments WHERE check_id=@Source", new { Source = source.id }, tx, cancellationToken: ct))).ToArray();
            // Captured before payments move, so the log records how many payments the target had
            // on its own.
            var destinationPaymentCountBefore = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_check_payments WHERE check_id=@Target", new { Target = id }, tx, cancellationToken: ct));
            var offset = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@Target", new { Target = id }, tx, cancellationToken: ct));

            // COALESCE keeps an earlier origin when a line already came from a previous merge, so
            // it still points at its first check and table.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_check_lines
                   SET check_id=@Target, line_no=line_no+@Offset,
                       source_check_id=COALESCE(source_check_id,@Source), source_table_id=COALESCE(source_table_id,@SourceTableId)
                 WHERE check_id=@Source
                """, new { Target = id, Source = source.id, Offset = offset, SourceTableId = source.table_id }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET check_id=@Target WHERE check_id=@Source",
                new { Target = id, Source = source.id }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_payments SET check_id=@Target WHERE check_id=@Source",
                new { Target = id, Source = source.id }, tx, cancellationToken: ct));

            // 7) Close source adisyon (Cancelled/merged) + optimistic version bump.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_checks
                   SET lifecycle_status='Cancelled', merged_into_check_id=@Target, closed_at=@Now,
                       row_version=row_version+1, last_modified_by_user_id=@UserId
                 WHERE id=@Source
                """, new { Source = source.id, Target = id, Now = now, UserId = scope.UserId }, tx, cancellationToken: ct));

            // Guest counts add up. The settled waiter and customer values are written even when
            // unchanged. The version bump makes terminals holding the old target version get
            // STALE_VERSION.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_checks
                   SET guest_count=guest_count+@SrcGuests, waiter_user_id=@WaiterId,
                       cari_id=@CariId, customer_id=@CustomerId,
                       customer_name_snapshot=@CustomerName, customer_phone_snapshot=@CustomerPhone,
                       row_version=row_version+1
                 WHERE id=@Target
                """, new { Target = id, SrcGuests = source.guest_count, WaiterId = destinationWaiterId, CariId = destCariId, CustomerId = destCustomerId, CustomerName = destCustomerName, CustomerPhone = destCustomerPhone }, tx, cancellationToken: ct));

            // Totals are recomputed only after all rows were moved, so they include the source's
            // lines, adjustments and payments.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, scope, source.id, scope.UserId, now, ct);
            // Two change-log rows: one under the source check and one under the target, both
            // naming the source as the changed RestaurantCheck.
            await InsertChangeLogAsync(conn, tx, scope, source.id, "RestaurantCheck", source.id, "CheckMerged", now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", source.id, "CheckMergedIn", now, ct);
            // Records the source as cancelled, with a reason text naming the target id.
            await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, scope, source.id, null, $"Adisyon birleştirildi (hedef {id})", now, ct);

            // 8) Merge log (full un-merge plan).
            var after = await conn.QuerySingleAsync<(long grand_total, long paid_total, long remaining_amount)>(new CommandDefinition(
                "SELECT grand_total, paid_total, remaining_amount FROM restaurant_checks WHERE id=@Id",
                new { Id = id }, tx, cancellationToken: ct));
            // These figures come from the rows read before any update, so they are the true
            // pre-merge totals of both checks.
            var totalsBefore = JsonSerializer.Serialize(new { target.grand_total, target.paid_total, target.remaining_amount, sourceGrand_total = source.grand_total, sourcePaid_total = source.paid_total, sourceRemaining = source.remaining_amount });
            var totalsAfter = JsonSerializer.Serialize(new { after.grand_total, after.paid_total, after.remaining_amount });
            // The row keeps what a reversal needs: the moved ids, the original max line number
            // (the offset), the target's earlier payment count, and totals before and after.
            // ClientRequestId is stored as operation_id.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_merge_log
                 (id, operation_id, tenant_id, branch_id, source_check_id, destination_check_id, source_table_id, destination_table_id,
                  moved_line_ids_json, moved_payment_ids_json, moved_adjustment_ids_json,
                  destination_max_line_no_before, destination_payment_count_before, totals_before_json, totals_after_json,
                  performed_by_user_id, terminal_id, created_at)
                VALUES
                 (@Id, @OperationId, @TenantId, @BranchId, @SourceCheckId, @DestinationCheckId, @SourceTableId, @DestinationTableId,
                  @MovedLineIds, @MovedPaymentIds, @MovedAdjustmentIds,
                  @DestMaxLineNoBefore, @DestPaymentCountBefore, @TotalsBefore, @TotalsAfter,
                  @PerformedBy, @TerminalId, @Now)
                """, new
            {
                Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now).ToString(), OperationId = request.ClientRequestId, scope.TenantId, scope.BranchId,
                SourceCheckId = source.id, DestinationCheckId = id, SourceTableId = source.table_id, DestinationTableId = target.table_id,
                MovedLineIds = JsonSerializer.Serialize(movedLineIds), MovedPaymentIds = JsonSerializer.Serialize(movedPaymentIds), MovedAdjustmentIds = JsonSerializer.Serialize(movedAdjustmentIds),
                DestMaxLineNoBefore = offset, DestPaymentCountBefore = destinationPaymentCountBefore, TotalsBefore = totalsBefore, TotalsAfter = totalsAfter,
                PerformedBy = scope.UserId, TerminalId = scope.TerminalId, Now = now
            }, tx, cancellationToken: ct));

            // 9) Table sessions: TABLE_MERGED event on the source table.
            await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "TABLE_MERGED", source.table_id, null, source.id,
                scope.UserId, JsonSerializer.Serialize(new { sourceTableId = source.table_id, targetTableId = target.table_id, sourceCheckId = source.id, targetCheckId = id, performedBy = scope.UserId, at = now }), now, ct);

            // The detail is loaded inside the transaction, so it reflects every write above before
            // commit.
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(detail);
        }
        catch
        {
            // Any exception, including cancellation or a serialization failure, rolls back and is
            // rethrown unchanged.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static async Task<IResult> UnmergeAsync(string id, UnmergeCheckRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // The manager check runs before any database access, and non-managers get 403 with the
        // permission's display label.
        if (!Permissions.IsManager(user)) return Results.Json(new { error = $"Bu işlem için “{PermissionCatalog.LabelOf("manager.approve")}” yetkisi gerekir.", code = "MANAGER_REQUIRED" }, statusCode: 403);
        var scope = AuthenticatedScope.From(user);
        // Lease key must include the source check id, which is only known from the merge
        // log — resolve it here without taking the lease, then lease both.
        string? sourceCheckId;
        // This separate, transaction-less connection is disposed before the lease is taken, so the
        // lookup holds no locks.
        using (var lookup = factory.Create())
        {
            lookup.Open();
            // Takes the newest merge still not reversed for this target in this tenant and branch.
            // The result is null when there is none.
            sourceCheckId = await lookup.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT source_check_id FROM restaurant_check_merge_log
                 WHERE destination_check_id=@Id AND reversed_at IS NULL AND tenant_id=@TenantId AND branch_id=@BranchId
                 ORDER BY created_at DESC LIMIT 1
                """, new { Id = id, TenantId = scope.TenantId, BranchId = scope.BranchId }, null, cancellationToken: ct));
        }
        // When no unreversed merge exists, only the target id is leased and UnmergeOnceAsync runs
        // with that lease.
        var lease = await RunCheckMutationAsync(http, sourceCheckId is null ? [id] : [id, sourceCheckId], () => UnmergeOnceAsync(id, request, user, factory, dialect, clock, ct), ct);
        return lease;
    }
}
