/*
 * Performs restaurant check mutations: it records a delivery payment declaration inside the
 * caller's transaction, reads the fields used for settling, sets or clears the settled_at_order
 * flag, undoes a failed at-order settlement with retries, moves a table check to another table,
 * and checks a merge request before handing it on. Transfer and merge go through
 * RunCheckMutationAsync with the ids of the checks they touch. The revert goes through
 * RetryInnerAsync. The writes shown bump row_version and add a change-log entry in the same
 * transaction as the update.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Restoran sipariş uçları: paket servis ödeme beyanı, sipariş anında kapanışın geri alınması,
/// masa taşıma ve adisyon birleştirme.
/// </summary>
public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Açık paket servis siparişine ödeme beyanını (yöntem + müşterinin vereceği nakit tutar)
    /// çağıranın işlemi içinde yazar. Beyan yoksa ya da başarıyla yazıldıysa null döner.
    /// </summary>
    internal static async Task<IResult?> DeclareDeliveryCollectionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string id,
        string? collectionMethod, long? declaredTendered, DateTimeOffset now, CancellationToken ct)
    {
        var normalized = NormalizeOptional(collectionMethod);
        // A null method means no declaration and passes this check; any other value must be
        // exactly CASH, CARD or CREDIT after normalization.
        if (normalized is not null && normalized is not "CASH" and not "CARD" and not "CREDIT")
        {
            return Invalid("Geçersiz ödeme beyanı.", "DELIVERY_PAYMENT_DECLARATION_INVALID");
        }
        // This runs before the null return below, so a tendered amount sent without a method is
        // also rejected here. For example, CARD with 5000 is rejected, CASH with 0 is rejected,
        // and CASH with 5000 passes.
        if (declaredTendered.HasValue && (normalized != "CASH" || declaredTendered.Value <= 0))
        {
            return Invalid("Müşterinin vereceği tutar yalnız nakit beyanında ve sıfırdan büyük girilebilir.",
                "DELIVERY_TENDERED_INVALID");
        }
        // Null tells the caller to go on without writing anything for the declaration.
        if (normalized is null)
        {
            return null;
        }

        // The WHERE clause restricts the write to an open delivery check in the caller's tenant
        // and branch that is not settled at order and not from a ThirdParty source. When no
        // tendered amount is given, null is written over any earlier amount.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE restaurant_checks
               SET collection_method=@Method, declared_tendered_amount=@Tendered, row_version=row_version+1,
                   last_modified_by_user_id=@UserId
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND check_type='Delivery'
               AND lifecycle_status='Open' AND settled_at_order=0
               AND (order_source IS NULL OR order_source<>'ThirdParty')
            """,
            new { Id = id, scope.TenantId, scope.BranchId, scope.UserId, Method = normalized,
                Tendered = declaredTendered }, tx, cancellationToken: ct));
        // Zero rows covers every failed condition at once: a missing check, the wrong type or
        // state, or a third-party source. They all give this one error.
        if (affected == 0)
        {
            return Invalid("Ödeme beyanı yalnız açık paket servis siparişine yazılabilir.",
                "DELIVERY_PAYMENT_DECLARATION_NOT_ALLOWED");
        }
        // The log entry shares the caller's transaction, so it is rolled back or committed
        // together with the declaration.
        await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id,
            "DeliveryPaymentDeclared", now, ct);
        return null;
    }

    /// <summary>
    /// No transaction is passed, so this read is outside any caller transaction. It returns null
    /// when no check with this id exists in the tenant and branch. BoolAsInt gives the flag back as
    /// an integer column whatever the SQL dialect.
    /// </summary>
    private static async Task<SettleSourceRow?> LoadSettleSourceAsync(
        IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, string id,
        CancellationToken ct) => await conn.QuerySingleOrDefaultAsync<SettleSourceRow>(new CommandDefinition(
        "SELECT check_type, lifecycle_status, collection_method, remaining_amount,\r\n" +
        $"       {dialect.BoolAsInt("settled_at_order")} AS settled_at_order, declared_tendered_amount,\r\n" +
        "       order_source, sale_id\r\n" +
        "  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
        new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));

    // Açık adisyonda sipariş anında kapanış bayrağını (settled_at_order) kendi işleminde
    // işaretler ya da sıfırlar ve değişiklik kaydı düşer.
    private static async Task SetSettledAtOrderAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, string id, bool value,
        DateTimeOffset now, CancellationToken ct)
    {
        // Uses its own connection and transaction, independent of any caller. The bool is stored
        // as 1 or 0.
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_checks SET settled_at_order=@Value, row_version=row_version+1 WHERE id=@Id AND lifecycle_status='Open'",
            new { Id = id, Value = value ? 1 : 0 }, tx, cancellationToken: ct));
        await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id,
            value ? "SettledAtOrderMarked" : "SettledAtOrderReverted",
            now, ct);
        // The flag change and its log entry become visible together, only on this commit.
        tx.Commit();
    }

    /// <summary>
    /// Sipariş anında kapanış tamamlanamadığında geri alma yolu: ödeme iptali, toplamların
    /// yeniden hesabı ve bayrağın sıfırlanması tek işlemde, yeniden denemeyle yapılır.
    /// Hata olursa kritik log yazılır ve false döner.
    /// </summary>
    private static async Task<bool> RevertSettleIfStillOpenAsync(
        HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        string id, string payKey, DateTimeOffset now, ILogger log, CancellationToken ct)
    {
        try
        {
            // RetryInnerAsync reruns RevertSettleOnceAsync under its own retry rules. A false from
            // here can mean either that the check was no longer open or that an error went past
            // the retries.
            return await RetryInnerAsync(http, () => RevertSettleOnceAsync(factory, dialect, scope, id,
                payKey, now, ct), ct);
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the caller gets false instead of an
            // exception.
            log.LogCritical(e, "Paket sipariş anında kapanış geri alınamadı: check={CheckId}", id);
            return false;
        }
    }

    private static async Task<bool> RevertSettleOnceAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, string id,
        string payKey, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the status read below consistent with the writes that
        // follow it in the same transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Durum işlem içinde yeniden okunur: adisyon artık açık değilse hiçbir şey
            // değiştirilmeden false döner.
            var lifecycle = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT lifecycle_status FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId }, tx, cancellationToken: ct));
            if (lifecycle != "Open")
            {
                // Nothing has been written at this point, so committing only ends the read.
                tx.Commit();
                return false;
            }
            // Only Posted payments with this client request id are cancelled. If none match,
            // nothing is updated, and the recompute and flag reset below still run.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_payments\r\n" +
                "   SET status='Cancelled', cancelled_at=@Now, cancelled_by_user_id=@UserId,\r\n" +
                "       cancellation_reason=@Reason, row_version=row_version+1\r\n" +
                " WHERE check_id=@CheckId AND tenant_id=@TenantId AND client_request_id=@Key AND status='Posted'",
                new { CheckId = id, scope.TenantId, Key = payKey, Now = now, scope.UserId,
                    Reason = SettleRevertReason }, tx, cancellationToken: ct));
            // Totals are recomputed after the cancellation so that they no longer count the
            // cancelled payment.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET settled_at_order=0, row_version=row_version+1 WHERE id=@Id",
                new { Id = id }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id,
                "SettledAtOrderReverted", now, ct);
            tx.Commit();
            return true;
        }
        catch
        {
            // Rolls back, then rethrows so that RetryInnerAsync can decide whether to try again.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// A result that does not expose a status code counts as a failure. A null status code is
    /// treated as 200. For example, 204 gives true and 409 gives false.
    /// </summary>
    private static bool IsSuccess(IResult result) =>
        result is IStatusCodeHttpResult status && (status.StatusCode ?? 200) is >= 200 and < 300;

    /// <summary>
    /// Only the moved check's id goes to RunCheckMutationAsync, because the target is a table and
    /// not another check.
    /// </summary>
    private static Task<IResult> TransferTableAsync(
        string id, TransferTableRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock,
        CancellationToken ct) => RunCheckMutationAsync(http, [id], () => TransferTableOnceAsync(
            id, request, user, factory, dialect, clock, ct), ct);

    private static async Task<IResult> TransferTableOnceAsync(
        string id, TransferTableRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the feature, check and target-table reads consistent with
        // the update.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Şube ayarında masa taşıma kapalıysa istek reddedilir.
            if (!await IsFeatureEnabledAsync(conn, tx, dialect, scope, "table_transfer_enabled", ct))
            {
                return Rollback(tx, Microsoft.AspNetCore.Http.Results.Json(
                    new { error = "Masa taşıma özelliği bu şubede kapalı.", code = "TABLE_TRANSFER_DISABLED" }, statusCode: 403));
            }
            // The check is looked up only within the caller's tenant and branch, so a check from
            // another branch returns NotFound.
            var check = await conn.QuerySingleOrDefaultAsync<TransferCheckRow>(new CommandDefinition(
                "SELECT check_type, lifecycle_status, table_id, row_version FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (check is null)
            {
                return Rollback(tx, NotFound());
            }
            if (check.check_type != "Table")
            {
                return Rollback(tx, Invalid("Yalnızca masa siparişleri taşınabilir.", null));
            }
            if (check.lifecycle_status != "Open")
            {
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
            }
            // Opsiyonel beklenen sürüm: gönderilir ve adisyonun güncel sürümüyle uyuşmazsa 409.
            if (request.ExpectedVersion is { } expected && expected != check.row_version)
            {
                return Rollback(tx, Microsoft.AspNetCore.Http.Results.Conflict(
                    new { error = "Masa başka bir terminal tarafından değiştirildi. Güncel durum yeniden yüklendi.",
                        code = "STALE_VERSION" }));
            }
            // Moving to the same table is rejected before the target table is looked up.
            if (check.table_id == request.NewTableId)
            {
                return Rollback(tx, Invalid("Adisyon zaten bu masada.", null));
            }
            // The target table must be in the same tenant and branch, active, and not deleted.
            var target = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active AND deleted_at IS NULL",
                new { Id = request.NewTableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (target == 0)
            {
                return Rollback(tx, Invalid("Hedef masa bulunamadı.", null));
            }
            try
            {
                // Only table_id changes. The check's status and version were checked earlier in
                // this same transaction.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_checks SET table_id=@NewTableId, row_version=row_version+1, last_modified_by_user_id=@UserId WHERE id=@Id",
                    new { Id = id, NewTableId = request.NewTableId, scope.UserId }, tx, cancellationToken: ct));
            }
            catch (Exception exception) when (IsUniqueViolation(exception))
            {
                // A unique-key violation on this update is reported as the target table already
                // holding an open check.
                return Rollback(tx, Microsoft.AspNetCore.Http.Results.Conflict(
                    new { error = "Hedef masada zaten açık bir adisyon var.", code = "TABLE_ALREADY_OPEN" }));
            }
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "TableTransferred", now, ct);
            // The table session is moved from the old table_id to the new one inside the same
            // transaction. If this fails, the catch below rolls back the transfer as well.
            await RestaurantTableSessions.RepointSessionAsync(conn, tx, scope, id, check.table_id,
                request.NewTableId, scope.UserId, now, ct);
            // The detail is read before commit, so the response shows the check on its new table.
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Microsoft.AspNetCore.Http.Results.Ok(detail);
        }
        catch
        {
            // Any exception, including one from the session or detail steps, rolls everything back
            // and is passed on to RunCheckMutationAsync.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static Task<IResult> MergeCheckAsync(
        string id, MergeCheckRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock,
        CancellationToken ct)
    {
        // These checks run before any connection is opened, so bad input costs no database work.
        if (string.IsNullOrWhiteSpace(request.SourceCheckId))
        {
            return Task.FromResult(Invalid("Kaynak adisyon belirtilmelidir.", null));
        }
        // The comparison is ordinal, so ids that differ only in letter case are not caught here.
        if (string.Equals(request.SourceCheckId, id, StringComparison.Ordinal))
        {
            return Task.FromResult(Invalid("Bir adisyon kendisiyle birleştirilemez.", "MERGE_SELF"));
        }
        // Both the target and the source check ids are given to RunCheckMutationAsync, since the
        // merge changes both checks.
        return RunCheckMutationAsync(http, [id, request.SourceCheckId], () => MergeCheckOnceAsync(
            id, request, user, factory, dialect, clock, ct), ct);
    }
}
