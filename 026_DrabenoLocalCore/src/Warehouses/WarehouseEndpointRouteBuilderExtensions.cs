/*
 * Maps HTTP endpoints that list and change warehouses and the links between terminals and
 * warehouses, limited to the tenant and branch taken from the authenticated principal. Each
 * mutating handler follows the same path: validate and normalize input, open a connection and a
 * transaction, load and check the target row, run the INSERT or UPDATE, write an audit_logs row
 * through WriteAuditAsync, emit sync payloads for warehouse changes, then commit. Early refusals
 * go through Rollback, which undoes the transaction before the 400, 404 or 409 result is returned.
 * Any exception rolls the transaction back and is rethrown. Every lookup and update filters on
 * tenant_id and branch_id, so an id from another scope behaves like a missing row.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Admin API for the warehouse catalog:
/// list, create, edit, make-default, deactivate/reactivate and terminal binding.
/// Tenant/branch scope comes from the token, `product.view` reads, `warehouse.manage`
/// mutates, and every mutation runs behind the license guard and writes an audit_logs row.
/// </summary>
public static class WarehouseEndpointRouteBuilderExtensions
{
    /// <summary>
    /// These limits are checked after Normalize has trimmed the input, so surrounding whitespace
    /// never counts. A 33-character code is rejected with INVALID_WAREHOUSE_CODE.
    /// </summary>
    private const int MaxCodeLength = 32;
    private const int MaxNameLength = 120;
    /// <summary>
    /// Address is optional, so its length is only checked when a non-blank value is sent.
    /// </summary>
    private const int MaxAddressLength = 400;

    /// <summary>
    /// Registers seven routes. The list route needs only the product.view policy. The six mutating
    /// routes need warehouse.manage, and each one gets its own LicenseGuardFilter for
    /// ModifyProducts.
    /// </summary>
    public static IEndpointRouteBuilder MapWarehouseEndpoints(this IEndpointRouteBuilder app)
    {
        // The read route uses a different path (warehouse-management) from the mutating routes
        // (warehouses) and has no license filter attached.
        app.MapGet("/backoffice/warehouse-management", GetWarehousesAsync)
            .RequireAuthorization("product.view");

        app.MapPost("/backoffice/warehouses", CreateWarehouseAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPut("/backoffice/warehouses/{id}", UpdateWarehouseAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/warehouses/{id}/make-default", MakeDefaultAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/warehouses/{id}/deactivate", DeactivateWarehouseAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/warehouses/{id}/reactivate", ReactivateWarehouseAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        // The route keys the binding by terminal id. The warehouse id comes from the body and may
        // be blank to clear the binding.
        app.MapPost("/backoffice/terminals/{terminalId}/warehouse", BindTerminalWarehouseAsync)
            .RequireAuthorization("warehouse.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        return app;
    }

    // ---------------------------------------------------------------- list
    private static async Task<IResult> GetWarehousesAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // Both queries take tenant and branch only from the principal. The handler accepts no
        // scope input from the request.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // dialect.BoolAsInt wraps the boolean columns so they are read as integers, and the
        // projection below turns them into booleans. The default warehouse sorts first, then rows
        // follow by sort_order and name. Soft-deleted rows are excluded, but inactive rows are
        // listed.
        var rows = await conn.QueryListSafeAsync<WarehouseAdminRow>(new CommandDefinition(
            $"""
            SELECT w.id AS "Id",
                   w.code AS "Code",
                   w.name AS "Name",
                   w.warehouse_type AS "WarehouseType",
                   w.address AS "Address",
                   w.sort_order AS "SortOrder",
                   {dialect.BoolAsInt("w.is_default")} AS "IsDefault",
                   {dialect.BoolAsInt("w.is_active")} AS "IsActive",
                   w.row_version AS "RowVersion"
              FROM warehouses w
             WHERE w.tenant_id=@TenantId AND w.branch_id=@BranchId AND w.deleted_at IS NULL
             ORDER BY w.is_default DESC, w.sort_order, w.name
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));

        // Terminals are loaded separately together with their current warehouse_id. A terminal
        // cleared by the binding route has a null warehouse_id, and the client pairs terminals
        // with warehouses by id.
        var bindings = await conn.QueryListSafeAsync<TerminalBindingRow>(new CommandDefinition(
            """
            SELECT t.id AS "TerminalId", t.name AS "TerminalName", t.warehouse_id AS "WarehouseId"
              FROM terminals t
             WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.deleted_at IS NULL
             ORDER BY t.name
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));

        // Only the integer 1 maps to true for IsDefault and IsActive. Any other value maps to
        // false.
        return Results.Ok(new
        {
            Warehouses = rows.Select(r => new
            {
                r.Id,
                r.Code,
                r.Name,
                r.WarehouseType,
                r.Address,
                r.SortOrder,
                IsDefault = r.IsDefault == 1L,
                IsActive = r.IsActive == 1L,
                r.RowVersion
            }),
            Terminals = bindings.Select(t => new { t.TerminalId, t.TerminalName, t.WarehouseId }),
            // Selectable warehouse types for the type picker.
            WarehouseTypes = WarehouseTypes.UserSelectable
        });
    }

    // ---------------------------------------------------------------- create
    private static async Task<IResult> CreateWarehouseAsync(
        CreateWarehouseRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Codes are trimmed and uppercased before they are validated and stored, so ' wh-01 '
        // becomes 'WH-01'. The uniqueness check therefore compares uppercase values.
        var code = Normalize(request.Code)?.ToUpperInvariant();
        var name = Normalize(request.Name);
        // An omitted or blank type falls back to STORE. A supplied type is uppercased, so 'store'
        // and 'STORE' are treated the same.
        var type = Normalize(request.WarehouseType)?.ToUpperInvariant() ?? "STORE";
        var address = Normalize(request.Address);

        if (code is null || code.Length > MaxCodeLength)
        {
            return Invalid("Depo kodu zorunludur.", "INVALID_WAREHOUSE_CODE");
        }
        if (name is null || name.Length > MaxNameLength)
        {
            return Invalid("Depo adı zorunludur.", "INVALID_WAREHOUSE_NAME");
        }
        if (address is not null && address.Length > MaxAddressLength)
        {
            return Invalid("Adres çok uzun.", "INVALID_WAREHOUSE_ADDRESS");
        }
        // The type is checked after the STORE default is applied. A VIRTUAL type, or any type
        // outside WarehouseTypes.UserSelectable, returns 400 INVALID_WAREHOUSE_TYPE.
        if (!WarehouseTypes.IsUserSelectable(type))
        {
            return Invalid(
                "Depo tipi geçersiz. VIRTUAL tip sistem tarafından yönetilir.",
                "INVALID_WAREHOUSE_TYPE");
        }

        // The timestamp is taken once and reused for created_at, updated_at, the ULID, the audit
        // row and the sync payload, so all of them carry the same instant.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // One transaction covers the code check, the insert, the audit row and the sync payload,
        // so either all of them persist or none do.
        using var tx = conn.BeginTransaction();

        try
        {
            // Passing null as excludeId makes every non-deleted warehouse in the branch count. A
            // code that is already in use therefore returns 409 WAREHOUSE_CODE_TAKEN.
            if (await CodeExistsAsync(conn, tx, scope.TenantId, scope.BranchId, code, null, ct))
            {
                // Rollback undoes the open transaction before the conflict result leaves the
                // handler.
                return Rollback(tx, Conflict("Bu kod ile bir depo zaten var.", "WAREHOUSE_CODE_TAKEN"));
            }

            // New warehouses are never default; make-default is explicit.
            var id = Ulid.NewUlid(now);
            // A new row starts with row_version 1, is_active 1 and is_default 0. SortOrder becomes
            // 0 when the request omits it.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO warehouses
                 (id, tenant_id, branch_id, code, name, is_default, created_at, updated_at, row_version,
                  warehouse_type, is_active, address, sort_order)
                VALUES
                 (@Id, @TenantId, @BranchId, @Code, @Name, 0, @Now, @Now, 1,
                  @WarehouseType, 1, @Address, @SortOrder)
                """,
                new
                {
                    Id = id,
                    scope.TenantId,
                    scope.BranchId,
                    Code = code,
                    Name = name,
                    Now = now,
                    WarehouseType = type,
                    Address = address,
                    SortOrder = request.SortOrder ?? 0
                },
                tx,
                cancellationToken: ct));

            // A create has no old value. The new value records code, name and type, but not
            // address or sort order.
            await WriteAuditAsync(conn, tx, dialect, scope, "WAREHOUSE_CREATED", id,
                null, new { Code = code, Name = name, WarehouseType = type }, now, ct);
            // The connection and transaction are passed on, so the payload write joins this
            // transaction and disappears if it rolls back.
            await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, id, now, ct);

            tx.Commit();
            // The response is built from the local values instead of re-reading the row. IsDefault
            // and IsActive mirror the literals used in the INSERT.
            return Results.Ok(new { Id = id, Code = code, Name = name, WarehouseType = type, IsDefault = false, IsActive = true });
        }
        catch
        {
            // Any exception from the statements rolls the transaction back and is rethrown
            // unchanged to the caller.
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- update
    private static async Task<IResult> UpdateWarehouseAsync(
        string id,
        UpdateWarehouseRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Before any database work, the route id must match the 26-character ASCII alphanumeric
        // shape checked by IsPersistedId, or the request gets 400.
        if (!IsPersistedId(id))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        var code = Normalize(request.Code)?.ToUpperInvariant();
        var name = Normalize(request.Name);
        // Unlike create, a blank type here means keep the stored type. It is resolved into
        // targetType once the row has been loaded.
        var type = Normalize(request.WarehouseType)?.ToUpperInvariant();
        var address = Normalize(request.Address);

        // Code and name are required on every update, so the client must resend them even when
        // they are unchanged. Address is overwritten, so omitting it stores null.
        if (code is null || code.Length > MaxCodeLength)
        {
            return Invalid("Depo kodu zorunludur.", "INVALID_WAREHOUSE_CODE");
        }
        if (name is null || name.Length > MaxNameLength)
        {
            return Invalid("Depo adı zorunludur.", "INVALID_WAREHOUSE_NAME");
        }
        if (address is not null && address.Length > MaxAddressLength)
        {
            return Invalid("Adres çok uzun.", "INVALID_WAREHOUSE_ADDRESS");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            // FindAsync runs inside the transaction and only sees non-deleted rows in the caller's
            // branch. A foreign or deleted id therefore yields 404.
            var existing = await FindAsync(conn, tx, dialect, scope, id, ct);
            if (existing is null)
            {
                return Rollback(tx, NotFound());
            }
            // VIRTUAL warehouses are refused before the type and version checks. Even a request
            // that only changes sort order fails with WAREHOUSE_SYSTEM_MANAGED.
            if (string.Equals(existing.WarehouseType, "VIRTUAL", StringComparison.Ordinal))
            {
                return Rollback(tx, Invalid("Sistem deposu düzenlenemez.", "WAREHOUSE_SYSTEM_MANAGED"));
            }

            // targetType keeps the stored type when none is sent, but it is still validated. A row
            // whose stored type is not user-selectable cannot be saved unless a new type is
            // chosen.
            var targetType = type ?? existing.WarehouseType;
            if (!WarehouseTypes.IsUserSelectable(targetType))
            {
                return Rollback(tx, Invalid(
                    "Depo tipi geçersiz. VIRTUAL tip sistem tarafından yönetilir.",
                    "INVALID_WAREHOUSE_TYPE"));
            }

            // The concurrency check runs only when the client sends ExpectedRowVersion. Example:
            // the client read version 3 and another edit raised it to 4, so sending 3 returns 409
            // WAREHOUSE_CONCURRENCY_CONFLICT.
            if (request.ExpectedRowVersion is { } expected && expected != existing.RowVersion)
            {
                return Rollback(tx, Conflict("Depo başka bir kullanıcı tarafından güncellendi.", "WAREHOUSE_CONCURRENCY_CONFLICT"));
            }

            // The warehouse's own id is excluded, so saving with its current code is not a clash.
            // Only another non-deleted warehouse in the branch with the same code blocks the
            // update.
            if (await CodeExistsAsync(conn, tx, scope.TenantId, scope.BranchId, code, id, ct))
            {
                return Rollback(tx, Conflict("Bu kod ile bir depo zaten var.", "WAREHOUSE_CODE_TAKEN"));
            }

            // row_version is incremented in SQL, so N becomes N+1 whatever the client sent.
            // SortOrder keeps the stored value when the request omits it.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE warehouses
                   SET code=@Code, name=@Name, warehouse_type=@WarehouseType, address=@Address,
                       sort_order=@SortOrder, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new
                {
                    Id = id, scope.TenantId, scope.BranchId,
                    Code = code, Name = name, WarehouseType = targetType, Address = address,
                    SortOrder = request.SortOrder ?? existing.SortOrder,
                    Now = now
                },
                tx,
                cancellationToken: ct));

            // Old and new audit values hold only code, name and type. An edit that changes only
            // address or sort order is logged with identical old and new values.
            await WriteAuditAsync(conn, tx, dialect, scope, "WAREHOUSE_UPDATED", id,
                new { existing.Code, existing.Name, existing.WarehouseType },
                new { Code = code, Name = name, WarehouseType = targetType }, now, ct);
            await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, id, now, ct);

            tx.Commit();
            return Results.Ok(new { Ok = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- make default
    private static async Task<IResult> MakeDefaultAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            var existing = await FindAsync(conn, tx, dialect, scope, id, ct);
            if (existing is null)
            {
                return Rollback(tx, NotFound());
            }
            // Only an active warehouse can become default. An inactive one returns 400
            // WAREHOUSE_INACTIVE before the VIRTUAL check runs.
            if (existing.IsActive != 1L)
            {
                return Rollback(tx, Invalid("Pasif depo varsayılan yapılamaz.", "WAREHOUSE_INACTIVE"));
            }
            if (string.Equals(existing.WarehouseType, "VIRTUAL", StringComparison.Ordinal))
            {
                return Rollback(tx, Invalid("Sistem deposu varsayılan yapılamaz.", "WAREHOUSE_SYSTEM_MANAGED"));
            }

            // Clear the previous default, then set the new one, both inside this transaction.
            // The previous default ids are loaded first so every demoted row also gets
            // a sync outbox entry.
            var demotedIds = (await conn.QueryAsync<string>(new CommandDefinition(
                """
                SELECT id FROM warehouses WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id<>@Id AND is_default=1 AND deleted_at IS NULL
                """,
                new { scope.TenantId, scope.BranchId, Id = id },
                tx,
                cancellationToken: ct))).ToList();
            // Every other default in the branch is cleared and its version bumped. The id<>@Id
            // filter leaves the target alone, so making the current default default again touches
            // only its own row.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE warehouses SET is_default=0, updated_at=@Now, row_version=row_version+1
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id<>@Id AND is_default=1
                """,
                new { scope.TenantId, scope.BranchId, Id = id, Now = now },
                tx,
                cancellationToken: ct));
            // The flag is set on the target last. At commit, the target is the only non-deleted
            // default in the branch.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE warehouses SET is_default=1, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = id, scope.TenantId, scope.BranchId, Now = now },
                tx,
                cancellationToken: ct));

            // The audit row records only the new default's code. Demoted warehouses get no audit
            // rows of their own, only the sync payloads below.
            await WriteAuditAsync(conn, tx, dialect, scope, "WAREHOUSE_DEFAULT_CHANGED", id,
                null, new { existing.Code }, now, ct);
            // Each demoted warehouse gets a payload first, then the new default. Moving the
            // default from A to B therefore emits two payloads, A then B.
            foreach (var demotedId in demotedIds)
            {
                await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, demotedId, now, ct);
            }
            await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, id, now, ct);

            tx.Commit();
            return Results.Ok(new { Ok = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- deactivate
    private static async Task<IResult> DeactivateWarehouseAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            var existing = await FindAsync(conn, tx, dialect, scope, id, ct);
            if (existing is null)
            {
                return Rollback(tx, NotFound());
            }
            // The default warehouse must first be replaced through make-default. This route cannot
            // leave a branch without its default being active.
            if (existing.IsDefault == 1L)
            {
                return Rollback(tx, Invalid(
                    "Varsayılan depo pasife alınamaz. Önce başka bir depoyu varsayılan yapın.",
                    "WAREHOUSE_IS_DEFAULT"));
            }

            // Counts stock snapshot rows for this warehouse with a nonzero quantity. Negative
            // balances count too, so a warehouse at -2 units also gets 409 WAREHOUSE_HAS_STOCK.
            var stockRows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(1) FROM stock_snapshots
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@Id AND quantity<>0
                """,
                new { scope.TenantId, scope.BranchId, Id = id },
                tx,
                cancellationToken: ct));
            if (stockRows > 0)
            {
                return Rollback(tx, Conflict(
                    "Depoda stok bakiyesi var. Pasife almadan önce transfer veya sayım ile boşaltın.",
                    "WAREHOUSE_HAS_STOCK"));
            }

            // Unbind attached terminals in the same transaction, then deactivate.
            var unbound = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE terminals SET warehouse_id=NULL, updated_at=@Now, row_version=row_version+1
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@Id
                """,
                new { scope.TenantId, scope.BranchId, Id = id, Now = now },
                tx,
                cancellationToken: ct));
            // Only is_active is cleared. The row keeps is_default 0 and is not deleted, so it
            // still appears in the list and can be reactivated.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE warehouses SET is_active=0, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = id, scope.TenantId, scope.BranchId, Now = now },
                tx,
                cancellationToken: ct));

            // unbound is the affected-row count from the terminal update. It is both recorded in
            // the audit row and returned to the client.
            await WriteAuditAsync(conn, tx, dialect, scope, "WAREHOUSE_DEACTIVATED", id,
                null, new { existing.Code, UnboundTerminals = unbound }, now, ct);
            await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, id, now, ct);

            tx.Commit();
            return Results.Ok(new { Ok = true, UnboundTerminals = unbound });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- reactivate
    private static async Task<IResult> ReactivateWarehouseAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            // Reactivation only requires the row to exist in scope. An already active warehouse is
            // updated anyway, so its row_version still rises and an audit row is still written.
            var existing = await FindAsync(conn, tx, dialect, scope, id, ct);
            if (existing is null)
            {
                return Rollback(tx, NotFound());
            }

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE warehouses SET is_active=1, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = id, scope.TenantId, scope.BranchId, Now = now },
                tx,
                cancellationToken: ct));

            await WriteAuditAsync(conn, tx, dialect, scope, "WAREHOUSE_REACTIVATED", id,
                null, new { existing.Code }, now, ct);
            await EmitWarehouseUpsertedAsync(conn, tx, dialect, scope, id, now, ct);

            tx.Commit();
            return Results.Ok(new { Ok = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- terminal binding
    private static async Task<IResult> BindTerminalWarehouseAsync(
        string terminalId,
        BindTerminalWarehouseRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The terminal id is validated first. The body's warehouse id is optional, and a blank or
        // missing value becomes null.
        if (!IsPersistedId(terminalId))
        {
            return Invalid("Kasa kimliği geçersiz.", "INVALID_TERMINAL_ID");
        }
        var warehouseId = Normalize(request.WarehouseId);
        if (warehouseId is not null && !IsPersistedId(warehouseId))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            // The terminal must exist, undeleted, in the caller's branch. A miss returns 404 with
            // TERMINAL_NOT_FOUND rather than the warehouse message.
            var terminalExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(1) FROM terminals
                 WHERE id=@TerminalId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                """,
                new { TerminalId = terminalId, scope.TenantId, scope.BranchId },
                tx,
                cancellationToken: ct));
            if (terminalExists == 0)
            {
                return Rollback(tx, Results.NotFound(new { Message = "Kasa bulunamadı.", Code = "TERMINAL_NOT_FOUND" }));
            }

            // The warehouse checks run only when a warehouse is being bound, and clearing skips
            // them. A bound warehouse must exist in scope, be active and not be VIRTUAL.
            if (warehouseId is not null)
            {
                var warehouse = await FindAsync(conn, tx, dialect, scope, warehouseId, ct);
                if (warehouse is null)
                {
                    return Rollback(tx, NotFound());
                }
                if (warehouse.IsActive != 1L)
                {
                    return Rollback(tx, Invalid("Pasif depo kasaya bağlanamaz.", "WAREHOUSE_INACTIVE"));
                }
                if (string.Equals(warehouse.WarehouseType, "VIRTUAL", StringComparison.Ordinal))
                {
                    return Rollback(tx, Invalid("Sistem deposu kasaya bağlanamaz.", "WAREHOUSE_SYSTEM_MANAGED"));
                }
            }

            // A null WarehouseId writes NULL, so this one statement both binds and unbinds.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE terminals SET warehouse_id=@WarehouseId, updated_at=@Now, row_version=row_version+1
                 WHERE id=@TerminalId AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { TerminalId = terminalId, WarehouseId = warehouseId, scope.TenantId, scope.BranchId, Now = now },
                tx,
                cancellationToken: ct));

            // Here the audit entity id is the terminal id. The new value holds the bound warehouse
            // id, or null when the binding was cleared.
            await WriteAuditAsync(conn, tx, dialect, scope, "TERMINAL_WAREHOUSE_BOUND", terminalId,
                null, new { WarehouseId = warehouseId }, now, ct);

            tx.Commit();
            return Results.Ok(new { Ok = true, WarehouseId = warehouseId });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------------------- plumbing

    private static Task EmitWarehouseUpsertedAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string warehouseId,
        DateTimeOffset now,
        CancellationToken ct)
        => DepoPayloads.EmitWarehouseUpsertedAsync(
            conn, tx, dialect,
            scope.TenantId, scope.BranchId, scope.TerminalId,
            warehouseId, now, ct);

    /// <summary>
    /// Loads one warehouse by id within the caller's tenant and branch and skips soft-deleted rows.
    /// Inactive rows are returned, so callers check IsActive themselves. The result is null when
    /// nothing matches.
    /// </summary>
    private static async Task<WarehouseAdminRow?> FindAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string id,
        CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<WarehouseAdminRow>(new CommandDefinition(
            $"""
            SELECT id AS "Id", code AS "Code", name AS "Name", warehouse_type AS "WarehouseType",
                   address AS "Address", sort_order AS "SortOrder",
                   {dialect.BoolAsInt("is_default")} AS "IsDefault",
                   {dialect.BoolAsInt("is_active")} AS "IsActive",
                   row_version AS "RowVersion"
              FROM warehouses
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
            """,
            new { Id = id, scope.TenantId, scope.BranchId },
            tx,
            cancellationToken: ct));

    /// <summary>
    /// Counts non-deleted warehouses in the branch with exactly this code, leaving out excludeId
    /// when it is set. Codes are compared as stored text, so both callers uppercase the code before
    /// calling.
    /// </summary>
    private static async Task<bool> CodeExistsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        string tenantId,
        string branchId,
        string code,
        string? excludeId,
        CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(1) FROM warehouses
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND code=@Code
               AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)
            """,
            new { TenantId = tenantId, BranchId = branchId, Code = code, ExcludeId = excludeId },
            tx,
            cancellationToken: ct));
        return count > 0;
    }

    private static Task WriteAuditAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Old and new values are serialized to JSON text with System.Text.Json. A null value stays
        // null, so the column stores SQL NULL.
        var oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb inside the statement, while other dialects
        // take the string as is. The dialect is matched by reference against the
        // SqlDialect.Postgres instance.
        var oldCast = ReferenceEquals(dialect, SqlDialect.Postgres) ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newCast = ReferenceEquals(dialect, SqlDialect.Postgres) ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The audit id is a ULID built from the same now. entity_type is the literal 'warehouse'
        // for every action written through this helper.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'warehouse', @EntityId,
              {oldCast}, {newCast}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = action,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now
            },
            tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Trims the value and turns empty or whitespace-only input into null. Both '  ' and null mean
    /// not provided, and ' A ' becomes 'A'.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Returns true only for strings of exactly 26 ASCII letters or digits, the length of a ULID
    /// string. Anything else, including null, returns false, and letter case is not checked.
    /// </summary>
    private static bool IsPersistedId(string? value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Invalid returns 400, Conflict returns 409 and NotFound returns 404. All three use the same
    /// body shape, with Message for display and Code for the client to branch on.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { Message = message, Code = code });

    private static IResult Conflict(string message, string code) => Results.Conflict(new { Message = message, Code = code });

    private static IResult NotFound() => Results.NotFound(new { Message = "Depo bulunamadı.", Code = "WAREHOUSE_NOT_FOUND" });

    /// <summary>
    /// Rolls the transaction back and passes the result through, so early exits inside try can undo
    /// the work and return in one expression.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }
}
