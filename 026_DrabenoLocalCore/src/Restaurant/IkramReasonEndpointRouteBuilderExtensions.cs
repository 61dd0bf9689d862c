/*
 * Serves a tenant's list of gift ("ikram") reasons over HTTP. There is one read route for callers
 * with the read policy, which returns only active rows, and four backoffice routes that list,
 * create, update and deactivate reasons. Each handler derives tenant, branch, terminal and user
 * from the caller's claims through AuthenticatedScope, opens its own connection from the injected
 * factory, and filters every query by tenant_id. The backoffice handlers also require a daily
 * super admin session. The three write handlers run their change and a "GIFT" master-data event
 * inside one serializable transaction, so both commit or both roll back.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>`ikram-reasons` — günlük super admin yönetir; vardiya/POS okur.</summary>
public static class IkramReasonEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Authorization policy name for the read route only; the backoffice routes use "tenant.manage"
    /// and then also check the daily super admin session inside each handler.
    /// </summary>
    public const string ReadPolicy = "ikram-reasons-read";

    public static IEndpointRouteBuilder MapIkramReasonEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/ikram-reasons", ListActiveAsync).RequireAuthorization(ReadPolicy);
        app.MapGet("/backoffice/ikram-reasons", ListAllAsync).RequireAuthorization("tenant.manage");
        app.MapPost("/backoffice/ikram-reasons", CreateAsync).RequireAuthorization("tenant.manage");
        app.MapPut("/backoffice/ikram-reasons/{id}", UpdateAsync).RequireAuthorization("tenant.manage");
        app.MapDelete("/backoffice/ikram-reasons/{id}", DeactivateAsync).RequireAuthorization("tenant.manage");
        return app;
    }

    private static async Task<IResult> ListActiveAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // is_active is selected through the dialect's BoolAsInt so it fills the row's long
        // IsActive field; it is turned back into a bool with != 0 when the response is built.
        var rows = await conn.QueryListSafeAsync<IkramReasonRow>(
            new CommandDefinition(
                "SELECT id AS Id, label AS Label, sort_order AS SortOrder, " + dialect.BoolAsInt("is_active") + @" AS IsActive
  FROM restaurant_ikram_reasons
 WHERE tenant_id=@TenantId AND is_active=1
 ORDER BY sort_order, label",
                new { TenantId = scope.TenantId },
                cancellationToken: ct));
        return Results.Ok(rows.Select(r => new IkramReasonResponse(r.Id, r.Label, (int)r.SortOrder, r.IsActive != 0)));
    }

    private static async Task<IResult> ListAllAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // Passing the "tenant.manage" policy is not enough here; without a daily super admin
        // session the handler returns 403 before touching the database.
        if (!IsDailySuperAdmin(user))
            return DailySuperAdminRequired();
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Unlike the read route, inactive reasons are included, and ORDER BY is_active DESC places
        // them after all active ones.
        var rows = await conn.QueryListSafeAsync<IkramReasonRow>(
            new CommandDefinition(
                "SELECT id AS Id, label AS Label, sort_order AS SortOrder, " + dialect.BoolAsInt("is_active") + @" AS IsActive
  FROM restaurant_ikram_reasons
 WHERE tenant_id=@TenantId
 ORDER BY is_active DESC, sort_order, label",
                new { TenantId = scope.TenantId },
                cancellationToken: ct));
        return Results.Ok(rows.Select(r => new IkramReasonResponse(r.Id, r.Label, (int)r.SortOrder, r.IsActive != 0)));
    }

    private static async Task<IResult> CreateAsync(
        CreateIkramReasonRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return DailySuperAdminRequired();
        // The label is trimmed first, so a null, empty or whitespace-only label gets the 400
        // IKRAM_REASON_INVALID response before any connection is opened.
        var label = request.Label?.Trim();
        if (string.IsNullOrWhiteSpace(label))
            return Results.Json(new { error = "Gerekçe metni zorunludur.", code = "IKRAM_REASON_INVALID" }, statusCode: 400);
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The ULID is built from the same timestamp that is stored as created_at and updated_at.
        var id = Domain.Ulid.NewUlid(now).ToString();
        // Serializable isolation keeps the MAX(sort_order) read and the insert together, so two
        // concurrent creates for one tenant do not compute from the same maximum unnoticed.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // With no SortOrder in the request, the next slot is used. Existing orders 0, 1 and 4
            // give 5, and a tenant with no rows gets COALESCE(-1)+1 = 0. An explicit value is
            // stored as given, duplicates included.
            var sortOrder = request.SortOrder ?? await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    "SELECT COALESCE(MAX(sort_order),-1)+1 FROM restaurant_ikram_reasons WHERE tenant_id=@TenantId",
                    new { TenantId = scope.TenantId },
                    transaction: tx,
                    cancellationToken: ct));
            await conn.ExecuteAsync(
                new CommandDefinition(
                    @"INSERT INTO restaurant_ikram_reasons (id, tenant_id, label, sort_order, is_active, created_at, updated_at)
VALUES (@Id, @TenantId, @Label, @SortOrder, 1, @Now, @Now)",
                    new { Id = id, TenantId = scope.TenantId, Label = label, SortOrder = sortOrder, Now = now },
                    transaction: tx,
                    cancellationToken: ct));
            // The event is written on the same connection and transaction, so a failed emit also
            // undoes the insert.
            await RestaurantMasterDataEvents.EmitReasonAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                "GIFT", id, now, ct);
            tx.Commit();
            return Results.Ok(new IkramReasonResponse(id, label, (int)sortOrder, true));
        }
        catch
        {
            // The rollback runs before the exception is rethrown, leaving neither a row nor an
            // event behind.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id,
        UpdateIkramReasonRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return DailySuperAdminRequired();
        var label = request.Label?.Trim();
        if (string.IsNullOrWhiteSpace(label))
            return Results.Json(new { error = "Gerekçe metni zorunludur.", code = "IKRAM_REASON_INVALID" }, statusCode: 400);
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Label, sort order and the active flag are all overwritten at once, and row_version
            // is incremented. IsActive becomes 0 only when the request says false; null or true
            // stores 1. Reactivating clears deleted_at, while deactivating here keeps any existing
            // deleted_at.
            var affected = await conn.ExecuteAsync(
                new CommandDefinition(
                    @"UPDATE restaurant_ikram_reasons
   SET label=@Label, sort_order=@SortOrder, is_active=@IsActive, updated_at=@Now,
       row_version=row_version+1, deleted_at=CASE WHEN @IsActive=1 THEN NULL ELSE deleted_at END
 WHERE id=@Id AND tenant_id=@TenantId",
                    new
                    {
                        Id = id,
                        TenantId = scope.TenantId,
                        Label = label,
                        SortOrder = request.SortOrder,
                        IsActive = request.IsActive == false ? 0 : 1,
                        Now = now,
                    },
                    transaction: tx,
                    cancellationToken: ct));
            // Zero rows means the id does not exist for this tenant. The transaction is rolled
            // back and no event is emitted.
            if (affected == 0)
            {
                tx.Rollback();
                return Results.NotFound();
            }

            await RestaurantMasterDataEvents.EmitReasonAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                "GIFT", id, now, ct);
            tx.Commit();
            return Results.Ok(new IkramReasonResponse(id, label, request.SortOrder, request.IsActive));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> DeactivateAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return DailySuperAdminRequired();
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Soft delete: the row is kept, with is_active set to 0 and deleted_at stamped. The
            // WHERE clause does not filter on is_active, so repeating the call on an inactive row
            // still succeeds, moves deleted_at forward, increments row_version and emits another
            // event.
            var affected = await conn.ExecuteAsync(
                new CommandDefinition(
                    @"UPDATE restaurant_ikram_reasons
   SET is_active=0, deleted_at=@Now, updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId",
                    new { Id = id, TenantId = scope.TenantId, Now = now },
                    transaction: tx,
                    cancellationToken: ct));
            if (affected == 0)
            {
                tx.Rollback();
                return Results.NotFound();
            }

            await RestaurantMasterDataEvents.EmitReasonAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                "GIFT", id, now, ct);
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
    /// Both conditions must hold. The first "amr" claim must equal "daily_admin", and at least one
    /// "role" claim must be "SUPER_ADMIN".
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user) =>
        user.FindFirstValue("amr") == "daily_admin" &&
        user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    private static IResult DailySuperAdminRequired() =>
        Results.Json(new { error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda yapılabilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" }, statusCode: 403);

    /// <summary>
    /// Dapper target for the SELECT column aliases; SortOrder and IsActive are declared long and
    /// narrowed to int and bool in the responses.
    /// </summary>
    private sealed record IkramReasonRow(string Id, string Label, long SortOrder, long IsActive);
}
