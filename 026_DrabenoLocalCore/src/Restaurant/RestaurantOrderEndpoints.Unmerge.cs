/*
 * Reverses the most recent unreversed merge into a restaurant check, and moves order lines to
 * another check or table. The unmerge reads the newest open merge-log entry for the destination
 * check and confirms that both checks and their line and payment counts are as the merge left
 * them. It then moves the logged lines, adjustments and payments back, reopens the source check,
 * recomputes both totals and reattaches the source table session. Finally it marks the log entry
 * reversed and writes change and table events, all inside one serializable transaction. The
 * transfer entry point resolves a target table to its open check and runs the transfer under a
 * transition lease covering both checks.
 */
using Dapper;
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Treats id as the merge destination and returns the refreshed destination detail, or NotFound
    /// or Conflict after rolling back.
    /// </summary>
    private static async Task<IResult> UnmergeOnceAsync(string id, UnmergeCheckRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create(); conn.Open();
        // Serializable isolation keeps the counts and statuses checked below from changing before
        // the updates run in the same transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Only the newest unreversed entry is taken, so repeated calls undo stacked merges one
            // at a time, newest first.
            var log = await conn.QuerySingleOrDefaultAsync<MergeLogRow>(new CommandDefinition("""
SELECT id, source_check_id, destination_check_id, source_table_id, destination_table_id,
       moved_line_ids_json, moved_payment_ids_json, moved_adjustment_ids_json,
       destination_max_line_no_before, destination_payment_count_before
  FROM restaurant_check_merge_log
 WHERE destination_check_id=@Id AND reversed_at IS NULL AND tenant_id=@TenantId AND branch_id=@BranchId
 ORDER BY created_at DESC LIMIT 1
""", new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (log is null) return Rollback(tx, Results.NotFound(new { message = "Geri alınabilecek bir birleştirme bulunamadı.", code = "NO_REVERSIBLE_MERGE" }));
            var target = await conn.QuerySingleOrDefaultAsync<UnmergeCheckRow>(new CommandDefinition("SELECT id, lifecycle_status FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));
            var source = await conn.QuerySingleOrDefaultAsync<UnmergeCheckRow>(new CommandDefinition("SELECT id, lifecycle_status FROM restaurant_checks WHERE id=@Id", new { Id = log.source_check_id }, tx, cancellationToken: ct));
            if (target is null || source is null) return Rollback(tx, NotFound());
            // If any share of this check already has an active partial sale, the check cannot be
            // split.
            var partialTotal = await ActivePartialSaleTotalAsync(conn, tx, dialect, id, ct);
            if (partialTotal > 0) return Rollback(tx, Results.Conflict(new { message = "Bu adisyonun bir payının mali fişi kesildi; masalar ayrılamaz.", code = "PARTIAL_FISCAL_LOCKED" }));
            // These two readings detect changes made after the merge. For example, if the
            // destination's maximum line number was 5 before the merge and 3 lines were moved, it
            // must still be 8. If the payment count was 2 and 1 payment moved, it must still be 3.
            var currentMaxLineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@Id", new { Id = id }, tx, cancellationToken: ct));
            var currentPaymentCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_check_payments WHERE check_id=@Id", new { Id = id }, tx, cancellationToken: ct));
            // A stored JSON null deserializes to null, and the ?? turns it into an empty array, so
            // nothing of that kind is moved.
            var movedLineIds = JsonSerializer.Deserialize<string[]>(log.moved_line_ids_json) ?? Array.Empty<string>();
            var movedPaymentIds = JsonSerializer.Deserialize<string[]>(log.moved_payment_ids_json) ?? Array.Empty<string>();
            var movedAdjustmentIds = JsonSerializer.Deserialize<string[]>(log.moved_adjustment_ids_json) ?? Array.Empty<string>();
            // The destination must still be Open and the source Cancelled; any other state, or a
            // count mismatch, refuses the automatic reversal.
            var safe = target.lifecycle_status == "Open" && source.lifecycle_status == "Cancelled"
                && currentMaxLineNo == log.destination_max_line_no_before + movedLineIds.Length
                && currentPaymentCount == log.destination_payment_count_before + movedPaymentIds.Length;
            if (!safe) return Rollback(tx, Results.Conflict(new { message = "Bu masa artık otomatik olarak ayrılamaz. Ürün Taşı özelliğini kullanın.", code = "MERGE_NOT_REVERSIBLE" }));
            if (movedLineIds.Length > 0)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE restaurant_check_lines SET check_id=@Source, line_no=line_no-@Offset, source_check_id=NULL, source_table_id=NULL WHERE id IN @Ids", new { Source = log.source_check_id, Offset = log.destination_max_line_no_before, Ids = movedLineIds }, tx, cancellationToken: ct));
            if (movedAdjustmentIds.Length > 0)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE restaurant_check_adjustments SET check_id=@Source WHERE id IN @Ids", new { Source = log.source_check_id, Ids = movedAdjustmentIds }, tx, cancellationToken: ct));
            if (movedPaymentIds.Length > 0)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE restaurant_check_payments SET check_id=@Source WHERE id IN @Ids", new { Source = log.source_check_id, Ids = movedPaymentIds }, tx, cancellationToken: ct));
            try
            {
                // A unique violation while reopening the source means its table has meanwhile
                // gained another check, and the whole unmerge is rolled back.
                await conn.ExecuteAsync(new CommandDefinition("""
UPDATE restaurant_checks
   SET lifecycle_status='Open', merged_into_check_id=NULL, closed_at=NULL,
       row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Source
""", new { Source = log.source_check_id, scope.UserId }, tx, cancellationToken: ct));
            }
            catch (Exception ex) when (IsUniqueViolation(ex)) { return Rollback(tx, Results.Conflict(new { message = "Kaynak masada bu sırada başka bir adisyon açılmış; ayırma yapılamıyor.", code = "SOURCE_TABLE_REOCCUPIED" })); }
            // Both totals are recomputed after every row has moved, so each check reflects only
            // its own lines, adjustments and payments.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await RecomputeTotalsAsync(conn, tx, dialect, scope, log.source_check_id, now, ct);
            // A session is reattached only when the source check had a table. Its guest count is
            // read from the source check and narrowed to int.
            if (log.source_table_id is not null)
            {
                var guestCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT guest_count FROM restaurant_checks WHERE id=@Id", new { Id = log.source_check_id }, tx, cancellationToken: ct));
                await RestaurantTableSessions.OpenOrAttachSessionAsync(conn, tx, scope, log.source_table_id, log.source_check_id, (int)guestCount, null, now, ct);
            }
            // Setting reversed_at removes this entry from the lookup above, so the same merge
            // cannot be undone twice.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE restaurant_check_merge_log SET reversed_at=@Now, reversed_by_user_id=@UserId WHERE id=@Id", new { Now = now, scope.UserId, Id = log.id }, tx, cancellationToken: ct));
            // Paired change-log entries, each pointing at the other check, record the reversal on
            // both sides.
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", log.source_check_id, "CheckMergeReversed", now, ct);
            await InsertChangeLogAsync(conn, tx, scope, log.source_check_id, "RestaurantCheck", id, "CheckMergeReversedFrom", now, ct);
            await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "TABLE_MERGE_REVERSED", log.source_table_id, null, log.source_check_id, scope.UserId, JsonSerializer.Serialize(new { sourceCheckId = log.source_check_id, targetCheckId = id }), now, ct);
            // The detail is loaded inside the transaction before the commit, so it shows the
            // committed state.
            var result = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit(); return Results.Ok(result);
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }
    /// <summary>
    /// Entry point for moving lines. The work itself happens in TransferLinesOnceAsync.
    /// </summary>
    private static async Task<IResult> TransferLinesAsync(string id, TransferLinesRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // When no target check is given but a target table is, resolve that table's
        // open check; both checks are then serialized under a transition lease.
        var targetCheckId = NormalizeOptional(request.TargetCheckId);
        // An explicit target check takes precedence. The table lookup uses its own connection
        // outside any transaction and takes one open check.
        if (targetCheckId is null && NormalizeOptional(request.TargetTableId) is { } targetTableId)
        {
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create(); conn.Open();
            targetCheckId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM restaurant_checks WHERE table_id=@TableId AND tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open' LIMIT 1", new { TableId = targetTableId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        }
        // When no target check resolves, only the source check id is leased.
        return await RunCheckMutationAsync(http, targetCheckId is null ? [id] : new[] { id, targetCheckId }, () => TransferLinesOnceAsync(id, request, user, factory, dialect, clock, ct), ct, transition: true);
    }
}
