/*
 * Provides the admin HTTP endpoints that manage the dining halls and tables of the caller's own
 * tenant and branch, apart from the POS table routes. Each handler builds its scope from the
 * claims and opens a connection. Before touching data it calls EnsureRestaurantAsync and returns
 * that 403 unchanged when the sector is not allowed. Halls and tables are soft-deleted through
 * deleted_at, and the create paths go through CreateOrReviveHallAsync and
 * CreateOrReviveTableAsync, which bring a deleted row with the same name back instead of inserting
 * a new one. Table writes emit a master-data event through RestaurantMasterDataEvents inside the
 * same serializable transaction, so the row change and its event commit or roll back together.
 * Unique-constraint failures, recognised by their message text, become 409 conflicts.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Restoran masa & salon yönetimi — kasadan bağımsız yönetici uçları (<c>/restaurant/admin/*</c>).
/// Yalnız <c>restaurant.table.manage</c> yetkisi olanlar erişir (kasiyer değil); PIN/onay işi yok.
/// Sektör koruması: sadece Restaurant/Süper sektörde çalışır (aksi 403). POS'taki
/// <c>/restaurant/tables</c> ile URL'de çakışmaz (<c>/admin/</c> prefix'i).
/// Açık adisyonlu masa silinirken 409 döner.
/// </summary>
public static class RestaurantTableAdminEndpoints
{
    /// <summary>
    /// Trimmed and normalized hall input shared by UpsertHallAsync and QuickSetupAsync. IsActive is
    /// carried as 0 or 1, the integer form written to is_active.
    /// </summary>
    private sealed record HallSpec(string Name, string? Code, string? Description, int IsActive, int SortOrder);

    /// <summary>
    /// Validated table input handed to CreateOrReviveTableAsync. SortOrder is supplied by the
    /// caller: the request value for a single create, or the computed next position for bulk and
    /// quick setup.
    /// </summary>
    private sealed record TableSpec(string HallId, string Name, string? Code, int Capacity, string TableType, string Shape, string? CustomColor, int SortOrder);

    // Masa oluşturan/güncelleyen tüm uçlar bu doğrulama listelerini paylaşır; tip/şekil sınırı
    // tek olmalı ki yollar birbirinden sessizce kaymasın.
    private static readonly string[] ValidShapes = ["square", "round", "rectangle", "oval"];
    /// <summary>
    /// Table types are compared after NormalizeTableType upper-cases them, so "vip" passes as
    /// "VIP". Shapes are compared exactly as sent, so "Round" is rejected while "round" passes.
    /// </summary>
    private static readonly string[] ValidTableTypes = ["STANDARD", "BAR", "VIP", "MERGEABLE", "STANDING", "SPECIAL"];

    /// <summary>
    /// Every route requires the restaurant.table.manage policy. All routes except the floor read,
    /// the layout save and the two table-defaults routes also run QrMenuPublishTriggerFilter. The
    /// builder is returned so calls can be chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantTableAdminEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/admin/floor", GetFloorAsync).RequireAuthorization("restaurant.table.manage");
        app.MapGet("/restaurant/admin/table-defaults", GetTableDefaultsAsync).RequireAuthorization("restaurant.table.manage");
        app.MapPut("/restaurant/admin/table-defaults", SaveTableDefaultsAsync).RequireAuthorization("restaurant.table.manage");
        app.MapPost("/restaurant/admin/halls", UpsertHallAsync).RequireAuthorization("restaurant.table.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>(); // masa yönetimi = menü-yayın tetikleyicisi
        app.MapPut("/restaurant/admin/halls/{id}", UpdateHallAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPut("/restaurant/admin/halls/{id}/default", SetDefaultHallAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/admin/halls/{id}", DeleteHallAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPost("/restaurant/admin/tables", CreateTableAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPost("/restaurant/admin/tables/bulk", BulkCreateTablesAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPost("/restaurant/admin/tables/bulk-delete", BulkDeleteTablesAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPut("/restaurant/admin/tables/{id}", UpdateTableAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/admin/tables/{id}", DeleteTableAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPut("/restaurant/admin/tables/layout", SaveLayoutAsync).RequireAuthorization("restaurant.table.manage");
        app.MapPost("/restaurant/admin/quick-setup", QuickSetupAsync)
            .RequireAuthorization("restaurant.table.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        return app;
    }

    /// <summary>
    /// Returns null when the tenant may use table management, and otherwise a ready 403 JSON result
    /// that the caller returns as is. A tenant with no capability row counts as not allowed. Every
    /// handler calls it with a null transaction, before it opens a transaction of its own.
    /// </summary>
    private static async Task<IResult?> EnsureRestaurantAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, System.Data.IDbTransaction? tx, CancellationToken ct)
    {
        var row = await TenantCapabilities.ReadRowAsync(conn, tx, scope.TenantId, ct);
        if (row is null || !row.IsRestaurantOrSuper)
            return Results.Json(new { error = "Bu işletme sektörü restoran masa yönetimini kullanamaz.", code = "RESTAURANT_MODULE_DISABLED" }, statusCode: StatusCodes.Status403Forbidden);
        return null;
    }

    /// <summary>
    /// Read-only floor snapshot for the admin screen: halls and tables come back as two flat lists,
    /// and the client links them by hallId. Inactive halls and tables are included, because only
    /// deleted_at excludes rows.
    /// </summary>
    private static async Task<IResult> GetFloorAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // tableCount counts every non-deleted table in the hall, inactive ones included. This is
        // the same condition DeleteHallAsync uses to refuse deleting a hall that is not empty.
        var halls = (await conn.QueryAsync(
            new CommandDefinition(
            """
            SELECT h.id, h.name, h.code, h.description, h.sort_order AS "sortOrder",
                   h.is_active AS "isActive", h.is_default AS "isDefault",
                   (SELECT COUNT(*) FROM restaurant_tables t
                     WHERE t.hall_id = h.id AND t.deleted_at IS NULL) AS "tableCount"
              FROM restaurant_halls h
             WHERE h.tenant_id=@TenantId AND h.branch_id=@BranchId AND h.deleted_at IS NULL
             ORDER BY h.sort_order, h.name
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct))).ToList();

        // isOccupied is 1 when at least one check on the table has lifecycle_status 'Open', and 0
        // otherwise. It is derived per row at read time and not stored.
        var tables = await conn.QueryAsync(
            new CommandDefinition(
            """
            SELECT t.id, t.hall_id AS "hallId", t.name, t.code, t.capacity,
                   t.table_type AS "tableType", t.shape, t.custom_color AS "customColor",
                   t.sort_order AS "sortOrder", t.is_active AS "isActive",
                   t.pos_x AS "posX", t.pos_y AS "posY",
                   t.width, t.height, t.rotation,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM restaurant_checks c
                        WHERE c.table_id = t.id AND c.lifecycle_status = 'Open'
                   ) THEN 1 ELSE 0 END AS "isOccupied"
              FROM restaurant_tables t
             WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.deleted_at IS NULL
             ORDER BY t.sort_order, t.name
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));

        return Results.Ok(new { halls, tables });
    }

    /// <summary>
    /// Despite the name, this path only creates a hall or revives a deleted one. A live hall with
    /// the same name gives 409 rather than being updated; renames go through UpdateHallAsync. It
    /// runs without a transaction, and a unique-constraint error from the insert or update is also
    /// mapped to the same 409.
    /// </summary>
    private static async Task<IResult> UpsertHallAsync(
        UpsertHallRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.BadRequest(new { error = "Salon adı zorunludur." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        try
        {
            var name = request.Name.Trim();
            // Only an explicit false makes the hall inactive. A null or true IsActive stores 1, so
            // a request that omits the field creates an active hall.
            var spec = new HallSpec(name, NormalizeOptional(request.Code), NormalizeOptional(request.Description), request.IsActive != false ? 1 : 0, request.SortOrder);

            // A null id means a live hall already holds this name in the branch. A deleted hall
            // with the name comes back revived under its old id.
            var newId = await CreateOrReviveHallAsync(conn, null, scope, spec, now, ct);
            return newId is null ? HallExistsConflict() : Results.Ok(new { id = newId });
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            return HallExistsConflict();
        }
    }

    /// <summary>Aynı adlı aktif salon varsa <c>null</c> döner (çağıran 409 verir). Aynı adlı
    /// silinmiş bir kayıt varsa yeni satır eklemek yerine o kayıt diriltilir; yoksa yeni salon eklenir.</summary>
    private static async Task<string?> CreateOrReviveHallAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, AuthenticatedScope scope, HallSpec spec, DateTimeOffset now, CancellationToken ct)
    {
        // The lookup matches the exact name in the same tenant and branch, whether the row is live
        // or soft-deleted. IsDeleted is 0 for a live row and 1 for a deleted one.
        var existing = await conn.QuerySingleOrDefaultAsync<SameNameRow>(new CommandDefinition(
            """
            SELECT id AS Id, CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted
              FROM restaurant_halls
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND name=@Name
            """,
            new { scope.TenantId, BranchId = scope.BranchId, Name = spec.Name }, transaction: tx, cancellationToken: ct));
        // A live hall with the same name is a conflict. Returning null leaves the choice of
        // response to the caller: 409 in UpsertHallAsync, and an exception in QuickSetupAsync.
        if (existing is not null && existing.IsDeleted == 0) return null;

        if (existing is not null)
        {
            // Revival keeps the old id and name, and overwrites code, description, active flag and
            // sort order with the new values, including nulls. is_default is forced to 0 so that a
            // revived hall never becomes a second default next to the current one.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_halls
                   SET deleted_at=NULL, is_default=0, is_active=@IsActive, code=@Code, description=@Description,
                       sort_order=@SortOrder, row_version=row_version+1, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = existing.Id, TenantId = scope.TenantId, BranchId = scope.BranchId,
                      IsActive = spec.IsActive, Code = spec.Code, Description = spec.Description, SortOrder = spec.SortOrder, Now = now },
                transaction: tx, cancellationToken: ct));
            return existing.Id;
        }

        // The ULID is seeded with the request time, so ids of halls created later sort after
        // earlier ones.
        var newId = Ulid.NewUlid(now).ToString();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO restaurant_halls
                (id, tenant_id, branch_id, name, code, description, is_active, sort_order, created_at, updated_at)
            VALUES (@Id, @TenantId, @BranchId, @Name, @Code, @Description, @IsActive, @SortOrder, @Now, @Now)
            """,
            new { Id = newId, TenantId = scope.TenantId, BranchId = scope.BranchId,
                  Name = spec.Name, Code = spec.Code, Description = spec.Description, IsActive = spec.IsActive, SortOrder = spec.SortOrder, Now = now },
            transaction: tx, cancellationToken: ct));
        return newId;
    }

    /// <summary>
    /// Shared 409 body for name collisions on hall create. UpdateHallAsync builds the same body
    /// inline.
    /// </summary>
    private static IResult HallExistsConflict()
        => Results.Conflict(new { error = "Bu adda bir salon zaten var.", code = "HALL_NAME_EXISTS" });

    /// <summary>
    /// Updates a live hall in place. Name and sort_order are always overwritten. Code, description
    /// and is_active go through COALESCE, so a null or blank value keeps the stored one. For
    /// example, Code "  " normalizes to null and leaves the old code unchanged, which means a code
    /// cannot be cleared through this route.
    /// </summary>
    private static async Task<IResult> UpdateHallAsync(
        string id, UpsertHallRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.BadRequest(new { error = "Salon adı zorunludur." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // The serializable transaction covers both the update and the event emission for the
        // hall's tables, so a failed emission undoes the rename too.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var rows = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_halls
                   SET name=@Name, sort_order=@SortOrder,
                       code=COALESCE(@Code, code), description=COALESCE(@Description, description),
                       is_active=COALESCE(@IsActive, is_active), updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                """,
                new { Id = id, Name = request.Name.Trim(), SortOrder = request.SortOrder, Code = NormalizeOptional(request.Code), Description = NormalizeOptional(request.Description),
                      IsActive = request.IsActive is null ? (int?)null : (request.IsActive.Value ? 1 : 0), Now = now, scope.TenantId, scope.BranchId },
                transaction: tx, cancellationToken: ct));
            // Zero rows covers an unknown id, a deleted hall, and a hall belonging to another
            // tenant or branch; all of them give 404.
            if (rows == 0)
                return Rollback(tx, Results.NotFound(new { error = "Salon bulunamadı." }));

            // Salon adı/kodu değişince salondaki masalar yeniden yayımlanır.
            await RestaurantMasterDataEvents.EmitHallTablesAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, id, now, ct);
            // Committed only after the tables of the hall have been re-emitted, so readers of the
            // events see the new hall name together with the row change.
            tx.Commit();
            return Results.Ok(new { id });
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // Reached when the rename collides with another hall's name under a unique constraint.
            // The body matches HallExistsConflict.
            tx.Rollback();
            return Results.Conflict(new { error = "Bu adda bir salon zaten var.", code = "HALL_NAME_EXISTS" });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Makes one hall the branch default. Inside a single serializable transaction it checks that
    /// the hall exists, clears every current default, and then sets the chosen hall. Calling it on
    /// a hall that is already the default is harmless: the flag is cleared and set again.
    /// </summary>
    private static async Task<IResult> SetDefaultHallAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_halls WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = id, scope.TenantId, BranchId = scope.BranchId },
                transaction: tx, cancellationToken: ct));
            if (exists == 0)
                return Rollback(tx, Results.NotFound(new { error = "Salon bulunamadı." }));

            // The clear must run before the set. If the order were reversed, this statement would
            // also reset the hall that had just been marked as default.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_halls SET is_default=0, updated_at=@Now WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_default=1 AND deleted_at IS NULL",
                new { Now = now, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct));
            // This update does not filter on deleted_at, because the existence check above, in the
            // same transaction, already confirmed the hall is live.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_halls SET is_default=1, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { Id = id, Now = now, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct));
            tx.Commit();
            return Results.Ok(new { id, isDefault = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Helper for early exits inside a try block. It rolls the transaction back and hands back the
    /// given result. Because it returns instead of throwing, the catch blocks never attempt a
    /// second rollback.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Soft-deletes an empty hall without a transaction and without emitting an event. For an
    /// unknown id the table count is 0 and the update then touches no row, so the response is 404.
    /// </summary>
    private static async Task<IResult> DeleteHallAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Inactive tables count here too; only deleted tables do not hold the hall.
        var tableCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_tables WHERE hall_id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        // 409 rather than cascading, so tables are never left pointing at a deleted hall through
        // this route.
        if (tableCount > 0)
            return Results.Conflict(new { error = "Salonda masa var. Önce masaları silin veya taşıyın.", code = "HALL_NOT_EMPTY" });

        // The soft-deleted row keeps its name. A later create with the same name revives this row
        // through CreateOrReviveHallAsync instead of inserting a new one.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_halls SET deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = id, Now = now, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        return rows == 0 ? Results.NotFound(new { error = "Salon bulunamadı." }) : Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Creates one table in a hall. Validation and the hall ownership check run before the
    /// transaction opens, and only the create-or-revive step and its event run inside it.
    /// </summary>
    private static async Task<IResult> CreateTableAsync(
        CreateTableRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The type is normalized before validation, so a blank type becomes "STANDARD" and " bar "
        // becomes "BAR" before the allowed-list check.
        var tableType = NormalizeTableType(request.TableType);
        var bad = ValidateTable(request.Name, request.Capacity, request.Shape, tableType); if (bad is not null) return bad;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Hall ownership: salon bulunamazsa açıklayıcı 400; aksi halde sessiz FK 500 olurdu.
        var hallCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_halls WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = request.HallId, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        // 400 rather than 404, because the hall id comes from the request body and not from the
        // route.
        if (hallCount == 0)
            return Results.BadRequest(new { error = "Salon bulunamadı.", code = "HALL_NOT_FOUND" });

        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // ValidateTable has already rejected whitespace-only names, so the trimmed name is
            // never empty.
            var spec = new TableSpec(request.HallId, request.Name.Trim(), NormalizeOptional(request.Code), request.Capacity, tableType, request.Shape, NormalizeOptional(request.CustomColor), request.SortOrder);
            var tableResult = await CreateOrReviveTableAsync(conn, tx, dialect, scope, spec, now, ct);
            // Null means a live table with the same name already exists in this hall. The rollback
            // discards nothing, because no write has happened yet.
            if (tableResult is null) return Rollback(tx, TableExistsConflict());

            tx.Commit();
            // Only the id is returned. Whether the table was newly inserted or revived is not
            // exposed on this route.
            return Results.Ok(new { id = tableResult.Value.Id });
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            tx.Rollback();
            return TableExistsConflict();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Dapper target for the same-name lookups of halls and tables. Id and IsDeleted are filled
    /// from the SQL aliases, and IsDeleted is 0 for a live row and 1 for a soft-deleted one.
    /// </summary>
    private sealed class SameNameRow
    {
        public string Id { get; set; } = string.Empty;
        public long IsDeleted { get; set; }
    }

    /// <summary>
    /// Shared by single create, bulk create and quick setup. Names are unique per hall: the same
    /// name in another hall is not a collision here. It returns null for a live match, and
    /// otherwise the table id plus a flag telling whether a deleted row was revived. A non-null
    /// transaction is expected, because the event is written inside it.
    /// </summary>
    private static async Task<(string Id, bool Revived)?> CreateOrReviveTableAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        TableSpec spec, DateTimeOffset now, CancellationToken ct)
    {
        var existing = await conn.QuerySingleOrDefaultAsync<SameNameRow>(new CommandDefinition(
            """
            SELECT id AS Id, CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted
              FROM restaurant_tables
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND hall_id=@HallId AND name=@Name
            """,
            new { scope.TenantId, BranchId = scope.BranchId, HallId = spec.HallId, Name = spec.Name }, transaction: tx, cancellationToken: ct));

        // Aynı salonda aynı adlı aktif masa varsa çakışma; silinmiş aynı adlı kayıt varsa diriltilir.
        if (existing is not null && existing.IsDeleted == 0)
            return null;

        // Assigned on both branches below, so it is always set when the event is emitted.
        string tableId;
        if (existing is not null)
        {
            tableId = existing.Id;
            // Revival keeps the old id, hall and name, forces is_active to 1, and overwrites code,
            // capacity, type, shape, color and sort order with the new values.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_tables
                   SET deleted_at=NULL, is_active=1, code=@Code, capacity=@Capacity, table_type=@TableType,
                       shape=@Shape, custom_color=@CustomColor, sort_order=@SortOrder,
                       row_version=row_version+1, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = tableId, scope.TenantId, BranchId = scope.BranchId, spec.Code, spec.Capacity, TableType = spec.TableType, spec.Shape, spec.CustomColor, spec.SortOrder, Now = now },
                transaction: tx, cancellationToken: ct));

            // Diriltilen masada kalmış açık oturumlar kapatılır.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_table_sessions
                   SET status='Closed', closed_at=@Now, closed_by_user_id=@By, updated_at=@Now, row_version=row_version+1
                 WHERE table_id=@Id AND status='Open'
                """,
                new { Id = tableId, Now = now, By = scope.UserId }, transaction: tx, cancellationToken: ct));
        }
        else
        {
            // A time-seeded ULID, like hall ids, so tables created later get higher ids.
            tableId = Ulid.NewUlid(now).ToString();
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_tables
                 (id, tenant_id, branch_id, hall_id, name, code, capacity, table_type, shape, custom_color,
                  sort_order, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @HallId, @Name, @Code, @Capacity, @TableType, @Shape, @CustomColor,
                        @SortOrder, 1, @Now, @Now)
                """,
                new { Id = tableId, scope.TenantId, BranchId = scope.BranchId, HallId = spec.HallId, Name = spec.Name, spec.Code, spec.Capacity, TableType = spec.TableType,
                      spec.Shape, spec.CustomColor, SortOrder = spec.SortOrder, Now = now },
                transaction: tx, cancellationToken: ct));
        }

        // Yeni ya da diriltilen masa, aynı transaction içinde master-data olayı olarak yayımlanır.
        await RestaurantMasterDataEvents.EmitTableAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, tableId, now, ct);
        // Reaching this line with a non-null existing row means that row was deleted and has just
        // been revived, so Revived is true only in that case.
        return (tableId, existing is not null);
    }

    /// <summary>
    /// The message mentions codes as well as names, because bulk creation treats a matching code as
    /// a collision too.
    /// </summary>
    private static IResult TableExistsConflict()
        => Results.Conflict(new { error = "Bu salonda bu adda (veya kodda) bir masa zaten var.", code = "TABLE_NAME_EXISTS" });

    /// <summary>
    /// Creates a numbered run of tables in one hall inside one transaction. Names are prefix plus
    /// number. When CodePrefix is set, codes are CodePrefix plus the number padded to at least two
    /// digits. For example, Prefix "A", Start 1, Count 3 and CodePrefix "T" give A1/T01, A2/T02 and
    /// A3/T03, while number 100 gives T100. Collisions are skipped and counted, not treated as
    /// errors.
    /// </summary>
    private static async Task<IResult> BulkCreateTablesAsync(
        BulkCreateTablesRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (request.Count < 1 || request.Count > 200) return Results.BadRequest(new { error = "Adet 1–200 arası olmalıdır." });
        if (request.Capacity < 1 || request.Capacity > 100) return Results.BadRequest(new { error = "Kapasite 1–100 arası olmalıdır." });
        if (!ValidShapes.Contains(request.Shape)) return Results.BadRequest(new { error = "Geçersiz masa şekli." });
        var tableType = NormalizeTableType(request.TableType);
        if (!ValidTableTypes.Contains(tableType)) return Results.BadRequest(new { error = "Geçersiz masa tipi." });
        var codePrefix = NormalizeOptional(request.CodePrefix);

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Hall ownership: yabancı/olmayan salona masa yüklenemez (dialog boş select gönderebilir).
        var hallCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_halls WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = request.HallId, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        if (hallCount == 0)
            return Results.BadRequest(new { error = "Salon bulunamadı.", code = "HALL_NOT_FOUND" });

        // Continues numbering after the highest sort_order among the hall's live tables, or from
        // -1 when the hall has none, so the first new table gets 0. With a current maximum of 7,
        // the first new table gets 8.
        var baseSort = (int)(await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT MAX(sort_order) FROM restaurant_tables WHERE hall_id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = request.HallId, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct)) ?? -1);
        // A null prefix becomes empty, so the names are just the numbers, such as "1", "2" and so
        // on.
        var prefix = (request.Prefix ?? string.Empty).Trim();

        var created = 0;
        var revived = 0;
        var skipped = 0;
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            for (var i = 0; i < request.Count; i++)
            {
                var n = request.Start + i;
                var name = $"{prefix}{n}".Trim();
                if (name.Length == 0) continue;
                var code = codePrefix is null ? null : $"{codePrefix}{n:00}";

                // Either the same name OR the same derived code is an obstacle.
                var nameOwner = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    """
                    SELECT COUNT(*) FROM restaurant_tables
                     WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                       AND ((hall_id=@HallId AND name=@Name) OR (@Code IS NOT NULL AND code=@Code))
                    """,
                    new { scope.TenantId, BranchId = scope.BranchId, HallId = request.HallId, Name = name, Code = (string?)code }, transaction: tx, cancellationToken: ct));
                // The check above counts live tables only. A name clash is limited to this hall,
                // while a code clash counts in any hall of the branch. Either one skips the number
                // without writing anything.
                if (nameOwner > 0) { skipped++; continue; }

                // The sort order uses created, not i, so skipped numbers leave no gaps. With
                // baseSort 7, if the first two are created at 8 and 9 and the third is skipped,
                // the fourth gets 10.
                var spec = new TableSpec(request.HallId, name, code, request.Capacity, tableType, request.Shape, null, (int)(baseSort + 1 + created));
                var tableResult = await CreateOrReviveTableAsync(conn, tx, dialect, scope, spec, now, ct);
                if (tableResult is null) { skipped++; continue; }
                created++;
                // Revived tables are also counted in created, so revived is a subset of created
                // and not a separate total.
                if (tableResult.Value.Revived) revived++;
            }
            tx.Commit();
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // Any unique-constraint error rolls back the whole batch, so nothing from this request
            // is kept and the counters are not returned.
            tx.Rollback();
            return TableExistsConflict();
        }
        catch { tx.Rollback(); throw; }
        // skipped covers both clashes found by the pre-check and those reported by
        // CreateOrReviveTableAsync.
        return Results.Ok(new { created, skipped, revived });
    }

    // Açık adisyonu olan masa silinmez; atlananlar yanıtta listelenir.
    private static async Task<IResult> BulkDeleteTablesAsync(
        BulkDeleteTablesRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Ids are cleaned before the limits are checked: blanks are dropped, the rest trimmed, and
        // duplicates removed, so each table is handled once. For example, [" a", "a", ""] becomes
        // ["a"]. An empty result gives 400, and more than 500 ids after cleaning also gives 400.
        var ids = (request.Ids ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct().ToList();
        if (ids.Count == 0) return Results.BadRequest(new { error = "Silinecek masa seçilmedi." });
        if (ids.Count > 500) return Results.BadRequest(new { error = "Tek seferde en fazla 500 masa silinebilir." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // The three outcomes are kept apart in the response: deleted, notFound, and a list of id
        // and name pairs skipped because of an open check.
        int deleted = 0, notFound = 0;
        var skippedOpenCheck = new List<object>();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            foreach (var id in ids)
            {
                // The name lookup doubles as the existence check. Unknown ids, tables that are
                // already deleted, and tables of another tenant or branch all return null and are
                // counted as notFound.
                var name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT name FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { Id = id, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct));
                if (name is null) { notFound++; continue; }

                // A table with any Open check is skipped and listed with its name, and the rest of
                // the batch continues.
                var openCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_checks WHERE table_id=@Id AND lifecycle_status='Open'",
                    new { Id = id }, transaction: tx, cancellationToken: ct));
                if (openCount > 0) { skippedOpenCheck.Add(new { id, name }); continue; }

                // Each deletion and its event are written inside the one serializable transaction,
                // so the whole batch commits together or, on an exception, not at all.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_tables SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { Id = id, Now = now, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct));
                await RestaurantMasterDataEvents.EmitTableAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, id, now, ct);
                deleted++;
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
        // A request whose ids all fail still returns 200, with deleted set to 0 and the reasons
        // given in the counts and the list.
        return Results.Ok(new { deleted, notFound, skippedOpenCheck });
    }

    /// <summary>
    /// Full replacement of a live table's fields, unlike UpdateHallAsync. Every column is
    /// overwritten, so a blank code or color clears it to null, and IsActive is always written from
    /// the request. Changing HallId moves the table to another hall after the target hall is
    /// confirmed live in the same scope.
    /// </summary>
    private static async Task<IResult> UpdateTableAsync(
        string id, UpdateTableRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var tableType = NormalizeTableType(request.TableType);
        var bad = ValidateTable(request.Name, request.Capacity, request.Shape, tableType); if (bad is not null) return bad;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Yabancı/olmayan salon hedefine taşıma sessizce FK 500'e düşmesin: 400 + okunur mesaj.
        var hallCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_halls WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = request.HallId, scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        if (hallCount == 0)
            return Results.BadRequest(new { error = "Salon bulunamadı.", code = "HALL_NOT_FOUND" });

        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // The update and the event share one serializable transaction, so a failed emission
            // leaves the table unchanged.
            var rows = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_tables
                   SET hall_id=@HallId, name=@Name, code=@Code, capacity=@Capacity, table_type=@TableType,
                       shape=@Shape, custom_color=@CustomColor, is_active=@IsActive, sort_order=@SortOrder,
                       row_version=row_version+1, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                """,
                new { Id = id, HallId = request.HallId, Name = request.Name.Trim(), Code = NormalizeOptional(request.Code),
                      Capacity = request.Capacity, TableType = tableType, Shape = request.Shape, CustomColor = NormalizeOptional(request.CustomColor),
                      IsActive = request.IsActive ? 1 : 0, SortOrder = request.SortOrder, Now = now, scope.TenantId, BranchId = scope.BranchId },
                transaction: tx, cancellationToken: ct));
            // Zero rows covers an unknown id, a deleted table, or a table of another tenant or
            // branch.
            if (rows == 0)
                return Rollback(tx, Results.NotFound(new { error = "Masa bulunamadı." }));

            await RestaurantMasterDataEvents.EmitTableAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, id, now, ct);
            tx.Commit();
            return Results.Ok(new { id });
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // Reached when the new name or code hits a unique constraint, for example renaming to
            // a name another table in the target hall already has.
            tx.Rollback();
            return Results.Conflict(new { error = "Bu salonda bu adda (veya kodda) bir masa zaten var.", code = "TABLE_NAME_EXISTS" });
        }
        catch { tx.Rollback(); throw; }
    }

    // Açık adisyonu olan masa silinemez (409); diğerleri soft-delete edilir ve olay yayımlanır.
    private static async Task<IResult> DeleteTableAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // The open-check test runs before the transaction, and ahead of the not-found check, so a
        // table with an Open check gives 409 before any 404 is considered.
        var openCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE table_id=@Id AND lifecycle_status='Open'",
            new { Id = id }, cancellationToken: ct));
        if (openCount > 0)
            return Results.Conflict(new { error = "Masada açık adisyon var. Önce adisyonu kapatın.", code = "TABLE_HAS_OPEN_CHECK" });

        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // Soft delete only. The row stays so that a later create with the same name in the
            // same hall can revive it.
            var rows = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_tables SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = id, Now = now, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct));
            if (rows == 0)
                return Rollback(tx, Results.NotFound(new { error = "Masa bulunamadı." }));

            // The deletion is published in the same transaction, so readers of the events learn
            // that the table is gone only if the delete commits.
            await RestaurantMasterDataEvents.EmitTableAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, id, now, ct);
            tx.Commit();
            return Results.Ok(new { ok = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Saves drag-and-drop positions for many tables in one transaction. A null or empty item list
    /// returns updated 0 at once, before any connection or sector guard. pos_x and pos_y are always
    /// written, while width, height and rotation keep their stored values when sent as null. This
    /// path emits no event.
    /// </summary>
    private static async Task<IResult> SaveLayoutAsync(
        SaveLayoutRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (request.Items is null || request.Items.Count == 0)
            return Results.Ok(new { updated = 0 });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        var updated = 0;
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            foreach (var item in request.Items)
            {
                // Unknown, deleted or out-of-scope ids add 0, so updated counts only rows that
                // actually changed. Three items with one deleted table give updated 2.
                updated += await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_tables
                       SET pos_x=@PosX, pos_y=@PosY,
                           width=COALESCE(@Width, width), height=COALESCE(@Height, height),
                           rotation=COALESCE(@Rotation, rotation), updated_at=@Now
                     WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                    """,
                    new { PosX = item.PosX, PosY = item.PosY, Width = item.Width, Height = item.Height, Rotation = item.Rotation,
                          Now = now, Id = item.Id, scope.TenantId, BranchId = scope.BranchId },
                    transaction: tx, cancellationToken: ct));
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
        // Returned after the commit; an exception in any item rolls back all positions.
        return Results.Ok(new { updated });
    }

    // İlk kurulum: her grup için salon (yoksa) ve masalar tek transaction içinde oluşturulur.
    private static async Task<IResult> QuickSetupAsync(
        QuickSetupRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Every group is validated before any database work, so one bad group rejects the whole
        // request. The table type is not validated, because quick setup always uses "STANDARD".
        if (request.Groups is null || request.Groups.Count == 0)
            return Results.BadRequest(new { error = "En az bir masa grubu gerekli." });
        foreach (var g in request.Groups)
        {
            if (string.IsNullOrWhiteSpace(g.HallName)) return Results.BadRequest(new { error = "Salon adı zorunludur." });
            if (g.Count < 1 || g.Count > 200) return Results.BadRequest(new { error = $"'{g.HallName}' için adet 1–200 arası olmalıdır." });
            if (g.Capacity < 1 || g.Capacity > 100) return Results.BadRequest(new { error = $"'{g.HallName}' için kapasite 1–100 arası olmalıdır." });
            if (!ValidShapes.Contains(g.Shape)) return Results.BadRequest(new { error = $"'{g.HallName}' için geçersiz masa şekli." });
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Counters for the response. tablesCreated includes revived tables, and tablesSkipped
        // counts names already live in their hall.
        int hallsCreated = 0, tablesCreated = 0, tablesSkipped = 0;
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // Mevcut max sort'tan devam edilir; hiç salon yoksa -1'den başlanır, ilk salon 0 alır.
            var hallSort = (int)(await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT MAX(sort_order) FROM restaurant_halls WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct)) ?? -1);

            // Each group reuses a live hall with the trimmed name as it is, without touching its
            // code or sort order. Only when no live hall has that name is one created or revived.
            foreach (var g in request.Groups)
            {
                var hallName = g.HallName.Trim();
                var hallId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM restaurant_halls WHERE tenant_id=@TenantId AND branch_id=@BranchId AND name=@Name AND deleted_at IS NULL",
                    new { scope.TenantId, BranchId = scope.BranchId, Name = hallName }, transaction: tx, cancellationToken: ct));
                if (hallId is null)
                {
                    // The hall sort order advances only when a hall is created. With a current
                    // maximum of 2, two new halls get 3 and 4, and an existing hall keeps its
                    // position.
                    hallSort++;
                    // A deleted hall with this name is revived here rather than duplicated, so
                    // hallsCreated counts revivals too.
                    var newHallId = await CreateOrReviveHallAsync(conn, tx, scope, new HallSpec(hallName, null, null, 1, hallSort), now, ct)
                        ?? throw new InvalidOperationException("Salon aynı işlem içinde beklenmedik biçimde aktif göründü."); // isim daha önce `SELECT id WHERE deleted_at IS NULL` ile yok diye teyit edilmişti
                    hallId = newHallId;
                    hallsCreated++;
                }

                // Read per group after the hall is known, so a new hall starts at -1 and its first
                // table gets sort order 0.
                var baseSort = (int)(await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT MAX(sort_order) FROM restaurant_tables WHERE hall_id=@HallId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { HallId = hallId, scope.TenantId, BranchId = scope.BranchId }, transaction: tx, cancellationToken: ct)) ?? -1);
                // A null or blank prefix makes the names just the numbers.
                var prefix = (g.Prefix ?? string.Empty).Trim();
                // Counts only the tables actually created in this group, so sort orders stay
                // contiguous when some names are skipped.
                var addedInGroup = 0;
                for (var i = 0; i < g.Count; i++)
                {
                    // With Prefix "Masa " and Start 1, names are trimmed to "Masa 1", "Masa 2",
                    // and so on.
                    var name = $"{prefix}{g.Start + i}".Trim();
                    if (name.Length == 0) continue;
                    // Aktif masa varsa atla; silinmiş masa varsa dirilt.
                    var tableSpec = new TableSpec(hallId, name, null, g.Capacity, "STANDARD", g.Shape, null, (int)(baseSort + 1 + addedInGroup));
                    // Codes are null here, so only a live table with the same name in the same
                    // hall makes the call return null.
                    var tableResult = await CreateOrReviveTableAsync(conn, tx, dialect, scope, tableSpec, now, ct);
                    // A skipped name does not advance addedInGroup, so the next created table
                    // takes the freed sort position.
                    if (tableResult is null) { tablesSkipped++; continue; }
                    tablesCreated++;
                    addedInGroup++;
                }
            }

            // All groups commit together, so a failure in a later group also undoes the halls and
            // tables of earlier groups.
            tx.Commit();
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            tx.Rollback();
            // Any unique-constraint error, whether from a hall or a table, is reported as a table
            // conflict, and the whole setup is rolled back.
            return TableExistsConflict();
        }
        catch { tx.Rollback(); throw; }
        return Results.Ok(new { hallsCreated, tablesCreated, tablesSkipped });
    }

    /// <summary>Şube için kayıtlı masa varsayılanlarını döner; kayıt yoksa sabit varsayılanlar döner.</summary>
    private static async Task<IResult> GetTableDefaultsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // The settings row is looked up by branch only; the tenant is checked solely by the sector
        // guard.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        var row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            """
            SELECT default_table_capacity AS "capacity", default_table_type AS "tableType",
                   default_table_shape AS "shape", default_table_width AS "width",
                   default_table_height AS "height"
              FROM branch_restaurant_settings WHERE branch_id=@BranchId
            """,
            new { scope.BranchId }, cancellationToken: ct));

        // When a row exists, its columns are returned as stored, possibly null. The fixed fallback
        // of 4 seats, STANDARD, square and 96 by 96 applies only when the branch has no settings
        // row at all.
        return Results.Ok(row ?? new { capacity = 4, tableType = "STANDARD", shape = "square", width = 96.0, height = 96.0 });
    }

    /// <summary>
    /// Saves the branch's table defaults with the same ranges used elsewhere, plus 20–400 for width
    /// and height. It writes without a transaction, as an update followed by an insert when no row
    /// was touched.
    /// </summary>
    private static async Task<IResult> SaveTableDefaultsAsync(
        TableDefaultsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (request.Capacity < 1 || request.Capacity > 100) return Results.BadRequest(new { error = "Kapasite 1–100 arası olmalıdır." });
        var tableType = NormalizeTableType(request.TableType);
        if (!ValidTableTypes.Contains(tableType)) return Results.BadRequest(new { error = "Geçersiz masa tipi." });
        if (!ValidShapes.Contains(request.Shape)) return Results.BadRequest(new { error = "Geçersiz masa şekli." });
        // Each bound is inclusive: 20 and 400 pass, while 19 or 401 gives the 400 error.
        if (request.Width is < 20 or > 400 || request.Height is < 20 or > 400)
            return Results.BadRequest(new { error = "Genişlik/yükseklik 20–400 arası olmalıdır." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var guard = await EnsureRestaurantAsync(conn, scope, null, ct); if (guard is not null) return guard;

        // Şubenin ayar kaydı yoksa güncelleme hiçbir satırı etkilemez; o durumda eklenir.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE branch_restaurant_settings
               SET default_table_capacity=@Capacity, default_table_type=@TableType,
                   default_table_shape=@Shape, default_table_width=@Width, default_table_height=@Height,
                   updated_at=@Now
             WHERE branch_id=@BranchId
            """,
            new { request.Capacity, TableType = tableType, request.Shape, request.Width, request.Height, Now = now, scope.BranchId },
            cancellationToken: ct));
        // Reached on the first save for a branch, when no settings row exists yet.
        if (rows == 0)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branch_restaurant_settings
                    (branch_id, default_table_capacity, default_table_type, default_table_shape,
                     default_table_width, default_table_height, updated_at)
                VALUES (@BranchId, @Capacity, @TableType, @Shape, @Width, @Height, @Now)
                """,
                new { scope.BranchId, request.Capacity, TableType = tableType, request.Shape, request.Width, request.Height, Now = now }, cancellationToken: ct));

        return Results.Ok(new { ok = true });
    }

    // Tek-masa create ve update aynı doğrulamadan geçer.
    private static IResult? ValidateTable(string name, int capacity, string shape, string tableType)
    {
        // The checks run in a fixed order and only the first failure is reported. A blank name
        // combined with capacity 0 returns the name error.
        if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { error = "Masa adı zorunludur." });
        if (capacity < 1 || capacity > 100) return Results.BadRequest(new { error = "Kapasite 1–100 arası olmalıdır." });
        if (!ValidShapes.Contains(shape)) return Results.BadRequest(new { error = "Geçersiz masa şekli." });
        if (!ValidTableTypes.Contains(tableType)) return Results.BadRequest(new { error = "Geçersiz masa tipi." });
        return null;
    }

    /// <summary>
    /// Whitespace-only or null input becomes null, and anything else is trimmed, so "  T1 " becomes
    /// "T1". Optional columns therefore store null rather than empty strings.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input defaults to "STANDARD", and anything else is trimmed and upper-cased. An unknown
    /// value such as "lounge" becomes "LOUNGE" and is then rejected by the allowed-list check.
    /// </summary>
    private static string NormalizeTableType(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "STANDARD" : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Decides by message text alone, matching "UNIQUE" or "duplicate" in any letter case. It is
    /// used only in catch filters, so every other exception falls through to the generic catch,
    /// which rolls back and rethrows.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex) =>
        ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
}
