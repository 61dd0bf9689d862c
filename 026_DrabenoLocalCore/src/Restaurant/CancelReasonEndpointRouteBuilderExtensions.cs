/*
 * Serves a tenant's check-cancellation reasons through five endpoints: a read-only list of active
 * reasons for restaurant clients, and backoffice endpoints that list all reasons and create, edit
 * and soft-delete them. Every handler takes the tenant from the caller's claims through
 * AuthenticatedScope and opens its own connection from the factory. Backoffice handlers also
 * require a daily-admin SUPER_ADMIN session on top of the "tenant.manage" policy. Each write runs
 * in a Serializable transaction that also emits a "CANCEL" master-data event, so the row change
 * and the event commit or roll back together.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Authorization;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Restoran adisyon iptal nedeni yönetimi.</summary>
public static class CancelReasonEndpointRouteBuilderExtensions
{
    public const string ReadPolicy = "cancel-reasons-read";

    /// <summary>
    /// A caller who passes the "tenant.manage" policy but fails IsDailySuperAdmin inside a handler
    /// still gets 403 with code DAILY_SUPER_ADMIN_REQUIRED.
    /// </summary>
    public static IEndpointRouteBuilder MapCancelReasonEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/cancel-reasons", ListActiveAsync)
            .RequireAuthorization(ReadPolicy);
        app.MapGet("/backoffice/cancel-reasons", ListAllAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPost("/backoffice/cancel-reasons", CreateAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPut("/backoffice/cancel-reasons/{id}", UpdateAsync)
            .RequireAuthorization("tenant.manage");
        app.MapDelete("/backoffice/cancel-reasons/{id}", DeactivateAsync)
            .RequireAuthorization("tenant.manage");
        return app;
    }

    private static async Task<IResult> ListActiveAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Only active rows of the caller's tenant are returned, ordered by sort_order with label
        // breaking ties. is_active goes through the dialect's BoolAsInt so that it reads into the
        // long field of CancelReasonRow.
        var rows = await conn.QueryListSafeAsync<CancelReasonRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, label AS Label, sort_order AS SortOrder, {dialect.BoolAsInt("is_active")} AS IsActive
              FROM restaurant_cancel_reasons
             WHERE tenant_id=@TenantId AND is_active=1
             ORDER BY sort_order, label
            """,
            new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The long columns are narrowed to the response shape: SortOrder is cast to int, and
        // IsActive becomes a bool by comparing it with zero.
        return Results.Ok(rows.Select(r => new CancelReasonResponse(r.Id, r.Label, (int)r.SortOrder, r.IsActive != 0)));
    }

    private static async Task<IResult> ListAllAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Unlike the restaurant list, this query includes inactive (soft-deleted) rows and sorts
        // them after the active ones.
        var rows = await conn.QueryListSafeAsync<CancelReasonRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, label AS Label, sort_order AS SortOrder, {dialect.BoolAsInt("is_active")} AS IsActive
              FROM restaurant_cancel_reasons
             WHERE tenant_id=@TenantId
             ORDER BY is_active DESC, sort_order, label
            """,
            new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return Results.Ok(rows.Select(r => new CancelReasonResponse(r.Id, r.Label, (int)r.SortOrder, r.IsActive != 0)));
    }

    private static async Task<IResult> CreateAsync(
        CreateCancelReasonRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        // The label is trimmed before both the check and the insert, so "  Late  " is stored as
        // "Late" and an all-space label is rejected with 400.
        var label = request.Label?.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return Results.Json(new { error = "Neden metni zorunludur.", code = "CANCEL_REASON_INVALID" }, statusCode: StatusCodes.Status400BadRequest);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The ULID is built from the injected clock's time, which is the same value stored as
        // created_at and updated_at.
        var id = Ulid.NewUlid(now).ToString();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Without a client-given order, the new reason goes last. With existing sort orders 0
            // to 4, the query gives 4+1 = 5. On an empty tenant, COALESCE turns the missing MAX
            // into -1, so the result is 0. Inactive rows count as well. The read and the insert
            // share the serializable transaction.
            var sortOrder = request.SortOrder ?? await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(sort_order),-1)+1 FROM restaurant_cancel_reasons WHERE tenant_id=@TenantId",
                new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_cancel_reasons (id, tenant_id, label, sort_order, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @Label, @SortOrder, 1, @Now, @Now)
                """,
                new { Id = id, scope.TenantId, Label = label, SortOrder = sortOrder, Now = now },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // The event is written on the same connection and transaction, so a failure here rolls
            // the insert back through the catch below.
            await RestaurantMasterDataEvents.EmitReasonAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, "CANCEL", id, now, ct);
            tx.Commit();
            // The response is built from local values rather than reread, and a new reason is
            // always active.
            return Results.Ok(new CancelReasonResponse(id, label, (int)sortOrder, true));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id, UpdateCancelReasonRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var label = request.Label?.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return Results.Json(new { error = "Neden metni zorunludur.", code = "CANCEL_REASON_INVALID" }, statusCode: StatusCodes.Status400BadRequest);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Every editable field is overwritten from the request, so the caller must send the
            // full state. IsActive true clears deleted_at, which reactivates the reason. IsActive
            // false leaves deleted_at unchanged. row_version is bumped on every update.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_cancel_reasons
                   SET label=@Label, sort_order=@SortOrder, is_active=@IsActive, updated_at=@Now,
                       row_version=row_version+1, deleted_at=CASE WHEN @IsActive=1 THEN NULL ELSE deleted_at END
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = id, scope.TenantId, Label = label, request.SortOrder, IsActive = request.IsActive ? 1 : 0, Now = now },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Zero affected rows means no reason with this id exists in the caller's tenant. The
            // transaction is rolled back and no event is emitted.
            if (updated == 0)
            {
                tx.Rollback();
                return Results.NotFound();
            }
            await RestaurantMasterDataEvents.EmitReasonAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, "CANCEL", id, now, ct);
            tx.Commit();
            // Echoes the request values rather than rereading the row.
            return Results.Ok(new CancelReasonResponse(id, label, request.SortOrder, request.IsActive));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> DeactivateAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Soft delete: the row stays and still appears in the backoffice list. The WHERE
            // clause does not test is_active, so deleting an already inactive reason matches
            // again, moves deleted_at to now, emits another event and returns 200.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_cancel_reasons
                   SET is_active=0, deleted_at=@Now, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = id, scope.TenantId, Now = now },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (updated == 0)
            {
                tx.Rollback();
                return Results.NotFound();
            }
            await RestaurantMasterDataEvents.EmitReasonAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, "CANCEL", id, now, ct);
            tx.Commit();
            return Results.Ok();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// True only when the first "amr" claim is exactly "daily_admin" and at least one "role" claim
    /// is "SUPER_ADMIN". A missing amr claim gives null and fails the check.
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user) =>
        user.FindFirstValue("amr") == "daily_admin" &&
        user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    private static IResult DailySuperAdminRequired() => Results.Json(
        new { error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda yapılabilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" },
        statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Database shape of a reason. SortOrder and IsActive are long so that integer columns map
    /// directly, and the handlers convert them to int and bool.
    /// </summary>
    private sealed record CancelReasonRow(string Id, string Label, long SortOrder, long IsActive);
}
