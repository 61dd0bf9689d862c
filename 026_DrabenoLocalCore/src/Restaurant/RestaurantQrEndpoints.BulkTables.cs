/*
 * Creates, in one serializable transaction, a table-scoped QR configuration with a fresh token for
 * every live table of the branch that has no live QR yet, after checking the optional service user
 * and menu. It returns the count and the created items. It also holds the row records that the
 * public check, line, call and menu queries map into.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// hall_name is null for a table with no hall, which makes the label fall back to the table
    /// name alone.
    /// </summary>
    private sealed record BulkTableRow(string id, string name, string? hall_name);

    /// <summary>
    /// Şubenin canlı QR'ı olmayan her masasına tek transaction'da bir MASA QR'ı ve token'ı açar;
    /// QR'ı olan masaya dokunmaz, bu yüzden ikinci çağrı aynı masaya ikinci QR açmaz.
    /// </summary>
    private static async Task<IResult> BulkCreateForTablesOnceAsync(
        BulkTableQrRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Blank ids become null and are then neither checked nor stored; the service user id is
        // trimmed.
        var serviceUserId = string.IsNullOrWhiteSpace(request.ServiceUserId) ? null : request.ServiceUserId.Trim();
        var menuId = string.IsNullOrWhiteSpace(request.MenuId) ? null : request.MenuId;
        // A non-blank prefix is trimmed and followed by one space, so " QR " becomes "QR ".
        var prefix = string.IsNullOrWhiteSpace(request.LabelPrefix) ? string.Empty : request.LabelPrefix.Trim() + " ";
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the no-QR read and the inserts in one consistent view, so
        // the outcome of parallel calls matches running them one after another.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // A given service user must be an active user of this tenant; otherwise the
            // transaction is rolled back with SERVICE_USER_NOT_FOUND.
            if (serviceUserId is not null &&
                await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active", new { Id = serviceUserId, scope.TenantId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Results.BadRequest(new { message = "Servis personeli bulunamadı.", code = "SERVICE_USER_NOT_FOUND" }));
            // A given menu must be an undeleted menu of this branch; otherwise the result is
            // MENU_NOT_FOUND.
            if (menuId is not null &&
                await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_menus WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL", new { Id = menuId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Results.BadRequest(new { message = "Menü bulunamadı.", code = "MENU_NOT_FOUND" }));

            // Tables that already have an undeleted QR config are left out, so a repeat call
            // covers only tables added since the last one.
            var tables = await conn.QueryAsync<BulkTableRow>(new CommandDefinition("""
SELECT t.id, t.name, h.name AS hall_name
  FROM restaurant_tables t
  LEFT JOIN restaurant_halls h ON h.id = t.hall_id
 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.deleted_at IS NULL
   AND NOT EXISTS (SELECT 1 FROM restaurant_qr_configs q WHERE q.table_id = t.id AND q.deleted_at IS NULL)
 ORDER BY h.sort_order, t.sort_order, t.name
""", new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

            var created = new List<object>();
            foreach (var t in tables)
            {
                var id = Ulid.NewUlid(now).ToString();
                // Format "N" gives 32 hex digits with no hyphens.
                var token = Guid.NewGuid().ToString("N");
                // For example, prefix "QR ", hall "Bahçe" and table "5" give "QR Bahçe / 5"; with
                // no hall the label is "QR 5".
                var label = prefix + (string.IsNullOrWhiteSpace(t.hall_name) ? t.name : t.hall_name + " / " + t.name);
                // Ordering and service calls stay on unless the request sets them to false, so
                // null counts as on, while auto-accept is on only when true. The config is always
                // enabled, TABLE-scoped and has no hall.
                await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_qr_configs
 (id, tenant_id, branch_id, token, label, table_id, service_user_id, is_enabled, auto_accept, menu_id,
  ordering_enabled, service_calls_enabled, scope, hall_id, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @Token, @Label, @TableId, @ServiceUserId, 1, @AutoAccept, @MenuId,
  @OrderingEnabled, @ServiceCallsEnabled, 'TABLE', NULL, @Now, @Now)
""", new { Id = id, scope.TenantId, scope.BranchId, Token = token, Label = label, TableId = t.id, ServiceUserId = serviceUserId, AutoAccept = request.AutoAccept ? 1 : 0, MenuId = menuId, OrderingEnabled = request.OrderingEnabled == false ? 0 : 1, ServiceCallsEnabled = request.ServiceCallsEnabled == false ? 0 : 1, Now = now }, tx, cancellationToken: ct));
                created.Add(new { id, token, label, tableId = t.id });
            }
            tx.Commit();
            // With no eligible tables, the call still commits and returns created = 0 with an
            // empty list.
            return Results.Ok(new { created = created.Count, items = created });
        }
        catch
        {
            // Any exception rolls back and is rethrown; validation failures return through
            // Rollback instead.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Dapper fills these records through the constructor, so parameter names must match the
    /// query's column names.
    /// </summary>
    private sealed record PublicCheckRow(
        string id,
        string check_no,
        string lifecycle_status,
        string settlement_status,
        string check_type,
        string order_source,
        string table_id,
        long grand_total,
        long paid_total,
        long remaining_amount,
        string check_requested_at,
        string opened_at,
        string? closed_at);

    /// <summary>
    /// is_voided is an integer flag, held as long.
    /// </summary>
    private sealed record PublicLineRow(
        string id,
        long line_no,
        string product_id,
        string product_name,
        long quantity,
        string unit,
        long line_total,
        string? note,
        string line_source,
        string kitchen_status,
        long is_voided,
        string added_at,
        string? voided_reason);

    private sealed record TableCallRow(string id, string service_call_at);

    private sealed partial record PublicMenuInfoRow(
        string branch_name,
        string table_name,
        string? table_hall_name,
        string? venue_hall_name,
        string? menu_name)
    {
        /// <summary>
        /// The table's own hall name wins, falling back to the venue's; null only when both are
        /// null.
        /// </summary>
        public string? hall_name => table_hall_name ?? venue_hall_name;
    }
}
