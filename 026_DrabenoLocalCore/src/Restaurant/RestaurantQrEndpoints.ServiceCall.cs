/*
 * Handles a guest's service call from a QR table menu inside one serializable transaction. It
 * loads the QR configuration by token, checks the session, dine-in and service-call settings,
 * resolves the venue table and a system user, then records either a bill request on the table's
 * open check or a waiter call on the table. A bill request becomes a waiter call when the branch
 * disables check requests, no open check exists, or a required venue session has no active lines
 * of its own on that check. A waiter call inside ServiceCallCooldown of the previous one is
 * reported as already pending and nothing is written.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Each return path either commits or passes the transaction to Rollback with the response. Any
    /// exception is rolled back and rethrown.
    /// </summary>
    private static async Task<IResult> ServiceCallAttemptAsync(
        string token, string kind, string? note, ServiceCallRequest? request,
        IDbConnectionFactory factory, DateTimeOffset now, SessionRequirement? session, CancellationToken ct)
    {
        using IDbConnection connection = factory.Create();
        connection.Open();
        using IDbTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            QrConfigRow? config = await LoadConfigAsync(connection, transaction, token, ct);
            if (config is null || config.is_enabled == 0)
                return Rollback(transaction, Results.NotFound(new { error = "Menü kapalı.", code = "QR_INVALID" }));
            RestaurantQrSecurity.SessionRow? session2 = null;
            // The session is validated only when required. Otherwise session2 stays null, so venue
            // table selection and the bill ownership check run without a session.
            if (session is not null && session.Required)
            {
                (var s, var fail) = await RestaurantQrSecurity.ValidateAsync(connection, transaction, session.SessionId, config.id, now, false, ct);
                if (fail is not null) return Rollback(transaction, fail);
                session2 = s;
            }
            if (!config.IsDineIn)
                return Rollback(transaction, Results.BadRequest(new { error = "Servis çağrısı yalnız masa menüsünde.", code = "NOT_DINE_IN" }));
            if (config.service_calls_enabled == 0)
                return Rollback(transaction, Results.Json(new { error = "Bu masada servis çağrısı kapalı.", code = "SERVICE_CALLS_DISABLED" }, statusCode: 403));
            if (config.IsVenue)
            {
                (var resolved, var fail) = await SelectVenueTableAsync(connection, transaction, config, request?.TableId, session2, ct, true);
                if (fail is not null) return Rollback(transaction, fail);
                // For a venue the config is replaced by the resolved table's config. The table_id,
                // tenant and branch used below come from that replacement.
                config = resolved;
            }
            if (config.service_user_id is null)
            {
                // A missing service user is created, or an existing one fetched, so the scope,
                // events and check update below always have a user id.
                config = config with { service_user_id = await QrSystemUser.GetOrCreateAsync(connection, transaction, config.tenant_id, now, ct) };
            }
            string tableId = config.table_id!;
            TableCallRow? table = await connection.QuerySingleOrDefaultAsync<TableCallRow>(new CommandDefinition(
                "SELECT id, service_call_at FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = tableId, TenantId = config.tenant_id, BranchId = config.branch_id }, transaction, cancellationToken: ct));
            if (table is null) return Rollback(transaction, Results.NotFound(new { error = "Masa bulunamadı.", code = "TABLE_NOT_FOUND" }));
            string ownerTerminalId = await connection.ExecuteScalarAsync<string>(new CommandDefinition(
                QrOwnerTerminalSql, new { TenantId = config.tenant_id, BranchId = config.branch_id }, transaction, cancellationToken: ct)) ?? string.Empty;
            AuthenticatedScope scope = new(config.tenant_id, config.branch_id, ownerTerminalId, string.Empty, config.service_user_id!);
            string payload = JsonSerializer.Serialize(new { source = "QR", note });
            if (kind == "BILL")
            {
                // If check requests are disabled for the branch, the bill request silently becomes
                // a waiter call.
                if (!await RestaurantFloorEndpoints.IsCheckRequestEnabledAsync(connection, transaction, config.branch_id, ct)) kind = "WAITER";
            }
            if (kind == "BILL")
            {
                string? checkId = await FindOpenTableCheckIdAsync(connection, transaction, tableId, ct);
                if (config.IsVenue && session is not null && session.Required && checkId is not null)
                {
                    RestaurantQrSecurity.SessionRow? own = session2 is null ? null
                        : await RestaurantQrSecurity.LoadAsync(connection, transaction, session2.id, ct);
                    // When own is null, its check_id compares unequal to a non-null checkId, so
                    // the right side is skipped and own! is never dereferenced as null. A mismatch
                    // or no own active lines drops the bill path.
                    if (own?.check_id != checkId || !await RestaurantQrSecurity.HasOwnActiveLinesAsync(connection, transaction, own!.id, checkId, ct))
                        checkId = null;
                }
                if (checkId is not null)
                {
                    // Only the first request sets the timestamp. A repeat matches no row, updated
                    // is 0, no event is logged, and the response says alreadyPending.
                    int updated = await connection.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_checks SET check_requested_at=@At, check_requested_by_user_id=@By WHERE id=@Id AND check_requested_at IS NULL",
                        new { At = now, By = config.service_user_id, Id = checkId }, transaction, cancellationToken: ct));
                    if (updated > 0)
                    {
                        await RestaurantTableSessions.InsertEventAsync(connection, transaction, scope, "CHECK_REQUESTED",
                            tableId, null, checkId, config.service_user_id, payload, now, ct);
                        await connection.ExecuteAsync(new CommandDefinition(
                            "INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at) VALUES (@TenantId, @BranchId, @CheckId, 'RestaurantCheck', @CheckId, 'CheckRequested', @Now)",
                            new { TenantId = config.tenant_id, BranchId = config.branch_id, CheckId = checkId, Now = now }, transaction, cancellationToken: ct));
                    }
                    transaction.Commit();
                    return Results.Ok(new { kind = "BILL", requested = true, alreadyPending = updated == 0 });
                }
                // No usable check, so the request continues as a waiter call.
                kind = "WAITER";
            }
            // A null or unparseable timestamp skips the cooldown. For example, a call 30 seconds
            // after the last one, with a longer cooldown, returns pending without moving
            // service_call_at. The cooldown therefore still counts from the earlier call.
            if (DateTimeOffset.TryParse(table.service_call_at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset last)
                && now - last < ServiceCallCooldown)
            {
                transaction.Commit();
                return Results.Ok(new { kind = "WAITER", requested = true, alreadyPending = true });
            }
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_tables SET service_call_at=@At, service_call_kind='WAITER' WHERE id=@Id",
                new { At = now.ToString("O"), Id = tableId }, transaction, cancellationToken: ct));
            await RestaurantTableSessions.InsertEventAsync(connection, transaction, scope, "SERVICE_CALLED",
                tableId, null, null, config.service_user_id, payload, now, ct);
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at) VALUES (@TenantId, @BranchId, NULL, 'RestaurantTable', @TableId, 'TableServiceCalled', @Now)",
                new { TenantId = config.tenant_id, BranchId = config.branch_id, TableId = tableId, Now = now }, transaction, cancellationToken: ct));
            transaction.Commit();
            return Results.Ok(new { kind = "WAITER", requested = true, alreadyPending = false });
        }
        catch { TransactionRetry.SafeRollback(transaction); throw; }
    }
}
