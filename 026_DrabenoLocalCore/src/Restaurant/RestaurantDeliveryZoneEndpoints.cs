/*
 * Serves HTTP endpoints that list, create or update, and soft-delete delivery zones for the
 * caller's tenant and branch, both taken from the claims principal through AuthenticatedScope.
 * Every statement filters on tenant_id and branch_id, so each request reads or changes only rows
 * in its own branch. The upsert runs inside one serializable transaction: it updates when an id is
 * given and inserts otherwise. Deletion stamps deleted_at instead of removing the row, and the
 * listing hides those rows. All timestamps come from the injected TimeProvider.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantDeliveryZoneEndpoints
{
    /// <summary>
    /// Reading zones requires the restaurant.check.manage policy, while both write routes require
    /// restaurant.menu.manage; the builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantDeliveryZoneEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/delivery-zones", ListZonesAsync)
           .RequireAuthorization("restaurant.check.manage");

        app.MapPut("/restaurant/delivery-zones", UpsertZoneAsync)
           .RequireAuthorization("restaurant.menu.manage");

        app.MapDelete("/restaurant/delivery-zones/{id}", DeleteZoneAsync)
           .RequireAuthorization("restaurant.menu.manage");

        return app;
    }

    private static async Task<IResult> ListZonesAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        using IDbConnection conn = factory.Create();
        conn.Open();
        // Columns are aliased to camelCase so the dynamic rows serialize under those names, and
        // soft-deleted zones are left out.
        const string sql = """
            SELECT id, name, fee, min_order_amount AS "minOrderAmount", is_active AS "isActive", sort_order AS "sortOrder"
              FROM restaurant_delivery_zones
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
             ORDER BY sort_order, name
            """;
        IEnumerable<dynamic> rows = await conn.QueryAsync(new CommandDefinition(sql,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { data = rows });
    }

    private static async Task<IResult> UpsertZoneAsync(
        UpsertDeliveryZoneRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        // Validation runs before any connection is opened: a null or whitespace name, or a fee
        // below zero, returns 400, while a fee of exactly 0 is accepted.
        if (string.IsNullOrWhiteSpace(request.Name)) return Results.BadRequest(new { detail = "Bölge adı zorunludur." });
        if (request.Fee < 0) return Results.BadRequest(new { detail = "Ücret negatif olamaz." });

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();
        using IDbConnection conn = factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A blank id counts as absent, so a request with Id "  " takes the insert path and
            // gets a newly generated id.
            string? id = string.IsNullOrWhiteSpace(request.Id) ? null : request.Id;
            if (id is not null)
            {
                const string update = """
                    UPDATE restaurant_delivery_zones
                       SET name=@Name, fee=@Fee, min_order_amount=@MinOrderAmount, is_active=@IsActive,
                           sort_order=@SortOrder, updated_at=@Now
                     WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                    """;
                int affected = await conn.ExecuteAsync(new CommandDefinition(update, new
                {
                    Id = id, Name = request.Name.Trim(), request.Fee, request.MinOrderAmount,
                    request.IsActive, request.SortOrder, Now = now,
                    TenantId = scope.TenantId, BranchId = scope.BranchId,
                }, tx, cancellationToken: ct));
                // Zero affected rows means no zone with that id exists in this tenant and branch,
                // so the transaction is rolled back before the 404 is returned.
                if (affected == 0) return Rollback(tx, Results.NotFound(new { detail = "Bölge bulunamadı." }));
                tx.Commit();
                return Results.Ok(new { id });
            }

            // The new ULID is built from the same timestamp that is written to created_at and
            // updated_at.
            string newId = Ulid.NewUlid(now).ToString();
            const string insert = """
                INSERT INTO restaurant_delivery_zones
                 (id, tenant_id, branch_id, name, fee, min_order_amount, is_active, sort_order, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @Name, @Fee, @MinOrderAmount, @IsActive, @SortOrder, @Now, @Now)
                """;
            // Insert failures whose message contains UNIQUE or duplicate, in any case, become a
            // 409 with code ZONE_NAME_EXISTS; the match is on the message text, so any other
            // exception goes to the outer catch.
            try
            {
                await conn.ExecuteAsync(new CommandDefinition(insert, new
                {
                    Id = newId, TenantId = scope.TenantId, BranchId = scope.BranchId,
                    Name = request.Name.Trim(), request.Fee, request.MinOrderAmount,
                    request.IsActive, request.SortOrder, Now = now,
                }, tx, cancellationToken: ct));
            }
            catch (Exception ex) when (ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                                       || ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
            {
                return Rollback(tx, Results.Conflict(new { detail = "Bu adda bir bölge zaten var.", code = "ZONE_NAME_EXISTS" }));
            }
            tx.Commit();
            return Results.Ok(new { id = newId });
        }
        catch
        {
            // Any other exception rolls back the transaction and is rethrown unchanged.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> DeleteZoneAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();
        using IDbConnection conn = factory.Create();
        conn.Open();
        // The deleted_at IS NULL guard means deleting an already deleted zone affects zero rows
        // and returns 404. It is a single statement, so it runs without a transaction.
        const string sql = "UPDATE restaurant_delivery_zones SET deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL";
        int affected = await conn.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, Now = now, TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        return affected == 0 ? Results.NotFound(new { detail = "Bölge bulunamadı." }) : Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Rolls back and hands back the given result, so an early return can undo the transaction in
    /// one expression.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result) { tx.Rollback(); return result; }
}
