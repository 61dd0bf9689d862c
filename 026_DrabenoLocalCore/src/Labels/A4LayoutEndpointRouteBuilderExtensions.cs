/*
 * Registers four backoffice HTTP endpoints that list, create, update and soft-delete A4 label
 * layout profiles for the caller's tenant, using Dapper over a connection from the injected
 * factory. Create and update run Validate first, then write inside a transaction. When a request
 * marks a profile as default, ClearExistingDefaultAsync unsets is_default on the tenant's other
 * live profiles in that same transaction, so the clearing and the write commit or roll back
 * together. Update uses the integer row_version for optimistic concurrency, and update and delete
 * both increment it. After a commit the saved row is read back through SelectSql and shaped by
 * ToResponse.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Labels;

public static class A4LayoutEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Each route calls RequireAuthorization with no policy name, so the app's default
    /// authorization policy applies. PUT and DELETE take the profile id from the URL segment. The
    /// builder is returned so the call can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapA4LayoutEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/a4-layout-profiles", ListAsync).RequireAuthorization();
        app.MapPost("/backoffice/a4-layout-profiles", CreateAsync).RequireAuthorization();
        app.MapPut("/backoffice/a4-layout-profiles/{id}", UpdateAsync).RequireAuthorization();
        app.MapDelete("/backoffice/a4-layout-profiles/{id}", DeleteAsync).RequireAuthorization();
        return app;
    }

    /// <summary>
    /// Shared projection for the list and for read-back after writes. Dapper binds columns to
    /// properties by name, so these quoted aliases decide which property each column fills.
    /// Timestamps are rendered as text by the injected dialect. Callers append their own WHERE
    /// clause, which is why the string ends at FROM.
    /// </summary>
    private static string SelectSql(SqlDialect dialect) => $"""
        SELECT id AS "Id", name AS "Name", page_width_mm AS "PageWidthMm", page_height_mm AS "PageHeightMm",
               margin_top_mm AS "MarginTopMm", margin_bottom_mm AS "MarginBottomMm",
               margin_left_mm AS "MarginLeftMm", margin_right_mm AS "MarginRightMm",
               rows AS "Rows", columns AS "Columns", h_gap_mm AS "HGapMm", v_gap_mm AS "VGapMm",
               is_default AS "IsDefault", is_active AS "IsActive",
               {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
          FROM a4_layout_profiles
        """;

    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var connection = factory.Create();
        connection.Open();

        // Soft-deleted rows are excluded, but inactive ones are still listed, ordered by name.
        var rows = await connection.QueryAsync<A4LayoutProfileRow>(new CommandDefinition(
            SelectSql(dialect) + " WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY name",
            new { TenantId = scope.TenantId }, cancellationToken: ct));
        return Results.Ok(new { items = rows.Select(ToResponse) });
    }

    private static async Task<IResult> CreateAsync(
        UpsertA4LayoutProfileRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Validation runs before a connection is opened, so a bad request gets its 400 without
        // touching the database.
        if (Validate(request) is { } error) return error;
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var connection = factory.Create();
        connection.Open();
        using var tx = connection.BeginTransaction();
        try
        {
            if (request.IsDefault)
            {
                // The clearing runs before the insert so that the new row is the tenant's only
                // default once the transaction commits. excludeId is null because the new id does
                // not exist yet.
                await ClearExistingDefaultAsync(connection, tx, scope.TenantId, excludeId: null, now, ct);
            }

            // The id is generated from the same clock reading that is stored as created_at and
            // updated_at.
            var id = Domain.Ulid.NewUlid(now);
            // New rows start at row_version 1, with created_at equal to updated_at.
            await connection.ExecuteAsync(new CommandDefinition("""
                INSERT INTO a4_layout_profiles
                 (id, tenant_id, name, page_width_mm, page_height_mm, margin_top_mm, margin_bottom_mm,
                  margin_left_mm, margin_right_mm, rows, columns, h_gap_mm, v_gap_mm, is_default, is_active,
                  created_at, updated_at, row_version)
                VALUES
                 (@Id, @TenantId, @Name, @PageWidthMm, @PageHeightMm, @MarginTopMm, @MarginBottomMm,
                  @MarginLeftMm, @MarginRightMm, @Rows, @Columns, @HGapMm, @VGapMm, @IsDefault, @IsActive,
                  @Now, @Now, 1)
                """,
                new
                {
                    Id = id,
                    TenantId = scope.TenantId,
                    request.Name,
                    request.PageWidthMm,
                    request.PageHeightMm,
                    request.MarginTopMm,
                    request.MarginBottomMm,
                    request.MarginLeftMm,
                    request.MarginRightMm,
                    request.Rows,
                    request.Columns,
                    request.HGapMm,
                    request.VGapMm,
                    request.IsDefault,
                    request.IsActive,
                    Now = now
                }, tx, cancellationToken: ct));
            tx.Commit();

            // Read-back runs after the commit and outside the transaction. It uses the list
            // projection, so the 201 body has the same shape as a list item.
            var row = await connection.QuerySingleAsync<A4LayoutProfileRow>(new CommandDefinition(
                SelectSql(dialect) + " WHERE id=@Id", new { Id = id }, cancellationToken: ct));
            return Results.Created($"/backoffice/a4-layout-profiles/{id}", ToResponse(row));
        }
        catch
        {
            // Any failure, including cancellation, rolls back the default clearing and the insert
            // together before rethrowing.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id, UpsertA4LayoutProfileRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (Validate(request) is { } error) return error;
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var connection = factory.Create();
        connection.Open();
        using var tx = connection.BeginTransaction();
        try
        {
            // Reads the current version inside the transaction. Null means there is no live row
            // with this id for this tenant, which covers other tenants' ids as well as
            // soft-deleted rows.
            var currentRowVersion = await connection.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
                "SELECT row_version FROM a4_layout_profiles WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = id, TenantId = scope.TenantId }, tx, cancellationToken: ct));
            if (currentRowVersion is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "A4 düzen profili bulunamadı.", code = "A4_LAYOUT_NOT_FOUND" }));
            }

            // A request without RowVersion skips this check and overwrites the row. A request
            // carrying version 3 against a stored 4 gets 409 before anything is written.
            if (request.RowVersion is not null && request.RowVersion != currentRowVersion)
            {
                return Rollback(tx, Results.Conflict(new { error = "Profil başka bir kullanıcı tarafından değiştirildi.", code = "ROW_VERSION_CONFLICT" }));
            }

            if (request.IsDefault)
            {
                // Passing this profile's id as excludeId leaves its own flag out of the clearing;
                // the UPDATE below then sets is_default from the request.
                await ClearExistingDefaultAsync(connection, tx, scope.TenantId, id, now, ct);
            }

            // Matching on tenant_id again keeps the write inside the tenant checked above. A sent
            // RowVersion is matched again, so a change committed after the read above gets a 409.
            var affected = await connection.ExecuteAsync(new CommandDefinition("""
                UPDATE a4_layout_profiles SET
                  name=@Name, page_width_mm=@PageWidthMm, page_height_mm=@PageHeightMm,
                  margin_top_mm=@MarginTopMm, margin_bottom_mm=@MarginBottomMm,
                  margin_left_mm=@MarginLeftMm, margin_right_mm=@MarginRightMm,
                  rows=@Rows, columns=@Columns, h_gap_mm=@HGapMm, v_gap_mm=@VGapMm,
                  is_default=@IsDefault, is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId AND (@RowVersion IS NULL OR row_version=@RowVersion)
                """,
                new
                {
                    Id = id,
                    TenantId = scope.TenantId,
                    request.Name,
                    request.PageWidthMm,
                    request.PageHeightMm,
                    request.MarginTopMm,
                    request.MarginBottomMm,
                    request.MarginLeftMm,
                    request.MarginRightMm,
                    request.Rows,
                    request.Columns,
                    request.HGapMm,
                    request.VGapMm,
                    request.IsDefault,
                    request.IsActive,
                    Now = now,
                    request.RowVersion
                }, tx, cancellationToken: ct));
            // Zero rows means the version test in the WHERE failed after the read above. It is
            // reported as the same conflict, and rolling back also undoes the default clearing.
            if (affected == 0)
            {
                return Rollback(tx, Results.Conflict(new { error = "Profil başka bir kullanıcı tarafından değiştirildi.", code = "ROW_VERSION_CONFLICT" }));
            }
            tx.Commit();

            // Read-back after the commit, returned as 200 with the new row_version.
            var row = await connection.QuerySingleAsync<A4LayoutProfileRow>(new CommandDefinition(
                SelectSql(dialect) + " WHERE id=@Id", new { Id = id }, cancellationToken: ct));
            return Results.Ok(ToResponse(row));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft delete in a single statement, so no transaction is opened. It sets deleted_at,
    /// deactivates the row and bumps row_version, with no version check. Because the WHERE matches
    /// only live rows, deleting the same id a second time returns 404.
    /// </summary>
    private static async Task<IResult> DeleteAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var connection = factory.Create();
        connection.Open();
        var affected = await connection.ExecuteAsync(new CommandDefinition("""
            UPDATE a4_layout_profiles SET deleted_at=@Now, is_active=0, row_version=row_version + 1
             WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
            """,
            new { Id = id, TenantId = scope.TenantId, Now = clock.GetUtcNow() }, cancellationToken: ct));
        return affected > 0
            ? Results.Ok(new { ok = true })
            : Results.NotFound(new { error = "A4 düzen profili bulunamadı.", code = "A4_LAYOUT_NOT_FOUND" });
    }

    /// <summary>
    /// Unsets is_default on every live profile of the tenant except excludeId. With a null
    /// excludeId the OR makes the id filter true for every row. It updates updated_at but leaves
    /// row_version as it is, so clients holding those rows' versions get no conflict from this
    /// change.
    /// </summary>
    private static Task ClearExistingDefaultAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string? excludeId, DateTimeOffset now, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition("""
            UPDATE a4_layout_profiles SET is_default=0, updated_at=@Now
             WHERE tenant_id=@TenantId AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)
            """,
            new { TenantId = tenantId, ExcludeId = excludeId, Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the first failing rule as a 400 result, or null when the request passes. The rules
    /// are checked in order: name, page size, grid, margins and gaps, then fit.
    /// </summary>
    private static IResult? Validate(UpsertA4LayoutProfileRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 120)
            return Results.BadRequest(new { error = "Ad zorunludur ve 120 karakteri geçemez.", code = "INVALID_NAME" });
        if (request.PageWidthMm <= 0 || request.PageHeightMm <= 0 || request.PageWidthMm > 1000 || request.PageHeightMm > 1000)
            return Results.BadRequest(new { error = "Sayfa ölçüleri 0-1000mm aralığında olmalıdır.", code = "INVALID_PAGE_SIZE" });
        if (request.Rows <= 0 || request.Columns <= 0 || request.Rows > 50 || request.Columns > 50)
            return Results.BadRequest(new { error = "Satır/sütun sayısı 1-50 aralığında olmalıdır.", code = "INVALID_GRID" });
        if (request.MarginTopMm < 0 || request.MarginBottomMm < 0 || request.MarginLeftMm < 0 || request.MarginRightMm < 0 || request.HGapMm < 0 || request.VGapMm < 0)
            return Results.BadRequest(new { error = "Kenar boşluğu/aralık negatif olamaz.", code = "INVALID_MARGIN" });

        // Usable space is the page minus both margins and the gaps between cells, which number one
        // fewer than the columns. Example: 210 - 10 - 10 - (3 - 1) * 5 = 180, which passes. Any
        // positive remainder is accepted.
        var usableWidth = request.PageWidthMm - request.MarginLeftMm - request.MarginRightMm - ((request.Columns - 1) * request.HGapMm);
        var usableHeight = request.PageHeightMm - request.MarginTopMm - request.MarginBottomMm - ((request.Rows - 1) * request.VGapMm);
        if (usableWidth <= 0 || usableHeight <= 0)
            return Results.BadRequest(new { error = "Kenar boşlukları ve aralıklar sayfa alanını sığdırılamaz hale getiriyor.", code = "GRID_DOES_NOT_FIT" });
        return null;
    }

    /// <summary>
    /// Rolls back and passes the given result through, so an early return inside the try undoes
    /// earlier writes in one expression.
    /// </summary>
    private static T Rollback<T>(IDbTransaction tx, T value)
    {
        tx.Rollback();
        return value;
    }

    /// <summary>
    /// Fixes the JSON field set that list, create and update return for a profile.
    /// </summary>
    private static object ToResponse(A4LayoutProfileRow row) => new
    {
        row.Id, row.Name, row.PageWidthMm, row.PageHeightMm, row.MarginTopMm, row.MarginBottomMm,
        row.MarginLeftMm, row.MarginRightMm, row.Rows, row.Columns, row.HGapMm, row.VGapMm,
        row.IsDefault, row.IsActive, row.CreatedAt, row.UpdatedAt, row.RowVersion
    };
}
