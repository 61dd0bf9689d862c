/*
 * Maps the backoffice branch routes to handlers that read and change the branches table for the
 * caller's tenant, which comes from the authenticated principal. Reads open a connection and run
 * one query with no transaction. Each change opens one transaction and runs its checks in it. It
 * then writes the branch, adds an audit_logs row through InsertAuditAsync and emits a
 * BranchUpserted event through EmitBranchUpsertedAsync, committing only after all of these. Input
 * errors return 400 before any connection is opened. Conflicts found inside the transaction are
 * rolled back through Rollback before the result is returned.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Branches;

/// <summary>
/// Şube yönetim endpoint'leri.
/// Liste/detay görüntüleme branch.view, oluşturma/güncelleme/pasife alma branch.manage yetkisi ister.
/// GET'ler idempotent, tüm mutasyonlar aynı transaction içinde audit_logs + outbox_events yazar.
/// </summary>
public static class BranchEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Read routes require the branch.view policy and every write route requires branch.manage;
    /// deactivate and reactivate share one handler that differs only in the target flag.
    /// </summary>
    public static IEndpointRouteBuilder MapBranchEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/branches", GetBranchListAsync).RequireAuthorization("branch.view");
        app.MapGet("/backoffice/branches/{id}", GetBranchByIdAsync).RequireAuthorization("branch.view");
        app.MapPost("/backoffice/branches", CreateBranchAsync).RequireAuthorization("branch.manage");
        app.MapPut("/backoffice/branches/{id}", UpdateBranchAsync).RequireAuthorization("branch.manage");
        app.MapPost("/backoffice/branches/{id}/deactivate", DeactivateBranchAsync).RequireAuthorization("branch.manage");
        app.MapPost("/backoffice/branches/{id}/reactivate", ReactivateBranchAsync).RequireAuthorization("branch.manage");
        return app;
    }

    /// <summary>
    /// A missing includeInactive query value is treated as false, so by default only active
    /// branches are listed. For example, ?includeInactive=true also returns deactivated ones.
    /// Soft-deleted rows (deleted_at set) are never listed.
    /// </summary>
    private static async Task<IResult> GetBranchListAsync(
        bool? includeInactive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        // The quoted aliases match BranchRow property names so Dapper maps columns by name. The
        // (@IncludeInactive OR is_active) predicate lets one statement serve both modes.
        const string sql = """
            SELECT id AS "Id", code AS "Code", name AS "Name", address AS "Address", phone AS "Phone",
                   timezone AS "Timezone", negative_stock_mode AS "NegativeStockMode",
                   is_active AS "IsActive", row_version AS "RowVersion"
              FROM branches
             WHERE tenant_id=@TenantId AND deleted_at IS NULL AND (@IncludeInactive OR is_active)
             ORDER BY name
            """;

        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<BranchRow>(new CommandDefinition(sql,
            new { scope.TenantId, IncludeInactive = includeInactive ?? false }, cancellationToken: ct));
        return Results.Ok(rows.Select(ToResponse));
    }

    /// <summary>
    /// The id is trimmed and must pass IsPersistedId before any database work. Because the query
    /// also filters by the caller's tenant, a branch of another tenant gets the same 404 as a
    /// missing one.
    /// </summary>
    private static async Task<IResult> GetBranchByIdAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var branchId = id.Trim();
        if (!IsPersistedId(branchId)) return Invalid("Şube kimliği geçersiz.", "INVALID_BRANCH_ID");

        var scope = AuthenticatedScope.From(user);

        const string sql = """
            SELECT id AS "Id", code AS "Code", name AS "Name", address AS "Address", phone AS "Phone",
                   timezone AS "Timezone", negative_stock_mode AS "NegativeStockMode",
                   is_active AS "IsActive", row_version AS "RowVersion"
              FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL
            """;

        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<BranchRow>(new CommandDefinition(sql,
            new { BranchId = branchId, scope.TenantId }, cancellationToken: ct));
        return row == null
            ? Results.NotFound(new { error = "Şube bulunamadı.", code = "BRANCH_NOT_FOUND" })
            : Results.Ok(ToResponse(row));
    }

    /// <summary>
    /// Creates a branch together with its default warehouse. The Idempotency-Key header value
    /// becomes the branch id, so a retried request finds its own row instead of inserting twice.
    /// </summary>
    private static async Task<IResult> CreateBranchAsync(
        CreateBranchRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Idempotency-Key şube kimliği olarak kullanılır; aynı anahtarla tekrar mevcut kaydı döndürür.
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(key)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");

        // The code is trimmed and upper-cased before the length check. For example, " ist01 " is
        // stored as "IST01" (5 characters), and a blank code becomes null and is rejected.
        var code = NormalizeOptional(request.Code)?.ToUpperInvariant();
        if (code == null || code.Length > 20) return Invalid("Şube kodu zorunludur ve 20 karakteri geçemez.", "INVALID_BRANCH_CODE");
        var name = NormalizeOptional(request.Name);
        if (name == null || name.Length > 200) return Invalid("Şube adı zorunludur ve 200 karakteri geçemez.", "INVALID_BRANCH_NAME");
        var address = NormalizeOptional(request.Address);
        var phone = NormalizeOptional(request.Phone);

        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        var branchId = key;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // This check ignores deleted_at and does not compare the request body, so a repeat
            // with the same key returns 200 with existing=true whatever the body holds. Commit is
            // harmless here because nothing has been written yet.
            const string existsSql = "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId";
            var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(existsSql,
                new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct));
            if (existing > 0)
            {
                tx.Commit();
                return Results.Ok(new { id = branchId, existing = true });
            }

            // Codes are compared case-insensitively with LOWER on both sides. Soft-deleted
            // branches are excluded, so their codes can be taken again.
            const string codeSql = "SELECT COUNT(*) FROM branches WHERE tenant_id=@TenantId AND LOWER(code)=LOWER(@Code) AND deleted_at IS NULL";
            var taken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(codeSql,
                new { scope.TenantId, Code = code }, tx, cancellationToken: ct));
            if (taken > 0) return Rollback(tx, Conflict("Bu şube kodu zaten kullanılıyor.", "BRANCH_CODE_ALREADY_EXISTS"));

            // New branches always start active, with timezone Europe/Istanbul and negative stock
            // mode BLOCK; only the update endpoint can change the mode afterwards.
            const string insertSql = """
                INSERT INTO branches
                 (id, tenant_id, code, name, address, phone, timezone, negative_stock_mode,
                  is_active, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @Code, @Name, @Address, @Phone, 'Europe/Istanbul', 'BLOCK', 1, @Now, @Now)
                """;
            await conn.ExecuteAsync(new CommandDefinition(insertSql,
                new { Id = branchId, scope.TenantId, Code = code, Name = name, Address = address, Phone = phone, Now = now }, tx, cancellationToken: ct));
            // Kurulumdaki gibi şube varsayılan "ANA" deposuyla açılır; kasa girişi şubenin varsayılan deposunu ister.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO warehouses (id, tenant_id, branch_id, code, name, is_default, created_at, updated_at) VALUES (@Id, @TenantId, @BranchId, 'ANA', 'Ana Depo', 1, @Now, @Now)",
                new { Id = Ulid.NewUlid(), scope.TenantId, BranchId = branchId, Now = now }, tx, cancellationToken: ct));

            // The old value is null because the entity did not exist before; the new value records
            // the normalized fields as stored.
            await InsertAuditAsync(conn, tx, dialect, scope, "branch.create", "Branch", branchId, null, new { Id = branchId, Code = code, Name = name, Address = address, Phone = phone }, now, ct);
            // The event is emitted after both inserts and inside the same transaction, so the
            // payload lookup sees the new row and nothing is published if the commit does not
            // happen.
            await EmitBranchUpsertedAsync(conn, tx, dialect, scope, branchId, now, ct);

            tx.Commit();
            return Results.Created($"/backoffice/branches/{branchId}", new { id = branchId, existing = false });
        }
        catch
        {
            // Any exception from the statements undoes every insert of this request before it
            // propagates, so the branch, warehouse, audit and event rows persist together or not
            // at all.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Code and timezone are not editable here; name, address, phone and negative stock mode are
    /// replaced. The client's RowVersion must match the stored one.
    /// </summary>
    private static async Task<IResult> UpdateBranchAsync(
        string id,
        UpdateBranchRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var branchId = id.Trim();
        if (!IsPersistedId(branchId)) return Invalid("Şube kimliği geçersiz.", "INVALID_BRANCH_ID");

        var name = NormalizeOptional(request.Name);
        if (name == null || name.Length > 200) return Invalid("Şube adı zorunludur ve 200 karakteri geçemez.", "INVALID_BRANCH_NAME");
        var address = NormalizeOptional(request.Address);
        var phone = NormalizeOptional(request.Phone);
        var negativeStockMode = NormalizeOptional(request.NegativeStockMode)?.ToUpperInvariant();
        // A missing or blank value becomes null and fails this pattern, so the mode is required.
        // Input is upper-cased first, so "warn" is accepted as "WARN".
        if (negativeStockMode is not ("BLOCK" or "MANAGER_PIN" or "WARN" or "ALLOW"))
            return Invalid("Eksi stok davranışı BLOCK, MANAGER_PIN, WARN veya ALLOW olmalıdır.", "INVALID_NEGATIVE_STOCK_MODE");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string currentSql = """
                SELECT id AS "Id", code AS "Code", name AS "Name", address AS "Address", phone AS "Phone",
                       timezone AS "Timezone", negative_stock_mode AS "NegativeStockMode",
                       is_active AS "IsActive", row_version AS "RowVersion"
                  FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL
                """;
            var current = await conn.QuerySingleOrDefaultAsync<BranchRow>(new CommandDefinition(currentSql,
                new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct));
            if (current == null) return Rollback(tx, Results.NotFound(new { error = "Şube bulunamadı.", code = "BRANCH_NOT_FOUND" }));
            // This early comparison gives a clear conflict when the client's copy is stale. For
            // example, the client sends 3 while the row holds 4.
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict("Şube başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // The row_version condition in WHERE repeats the check at write time, so a change
            // committed between the read and this UPDATE leaves zero rows affected.
            const string updateSql = """
                UPDATE branches
                   SET name=@Name, address=@Address, phone=@Phone, negative_stock_mode=@NegativeStockMode,
                       updated_at=@Now, row_version=row_version + 1
                 WHERE id=@BranchId AND tenant_id=@TenantId AND row_version=@RowVersion
                """;
            var affected = await conn.ExecuteAsync(new CommandDefinition(updateSql,
                new { Name = name, Address = address, Phone = phone, NegativeStockMode = negativeStockMode, Now = now, BranchId = branchId, scope.TenantId, request.RowVersion }, tx, cancellationToken: ct));
            if (affected != 1)
                return Rollback(tx, Conflict("Şube başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // The audit's new RowVersion is request.RowVersion + 1, matching the increment in the
            // UPDATE; for example, 3 is recorded as becoming 4.
            await InsertAuditAsync(conn, tx, dialect, scope, "branch.update", "Branch", branchId,
                new { current.Name, current.Address, current.Phone, current.NegativeStockMode, current.RowVersion },
                new { Name = name, Address = address, Phone = phone, NegativeStockMode = negativeStockMode, RowVersion = request.RowVersion + 1 },
                now, ct);
            await EmitBranchUpsertedAsync(conn, tx, dialect, scope, branchId, now, ct);

            tx.Commit();
            // The new version is returned so the client can send it with its next update without
            // reloading.
            return Results.Ok(new { id = branchId, RowVersion = request.RowVersion + 1 });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static Task<IResult> DeactivateBranchAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetBranchActiveAsync(id, isActive: false, user, factory, dialect, clock, ct);

    private static Task<IResult> ReactivateBranchAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetBranchActiveAsync(id, isActive: true, user, factory, dialect, clock, ct);

    /// <summary>
    /// Sets is_active for a non-deleted branch of the tenant. Reactivation skips every guard, while
    /// deactivation must pass four checks in order; the first that fails returns its 409 code. The
    /// row_version increment makes update forms loaded earlier fail with ROW_VERSION_CONFLICT.
    /// </summary>
    private static async Task<IResult> SetBranchActiveAsync(
        string id,
        bool isActive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var branchId = id.Trim();
        if (!IsPersistedId(branchId)) return Invalid("Şube kimliği geçersiz.", "INVALID_BRANCH_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string existsSql = "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL";
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(existsSql,
                new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct));
            if (exists == 0) return Rollback(tx, Results.NotFound(new { error = "Şube bulunamadı.", code = "BRANCH_NOT_FOUND" }));

            // The count excludes the target branch itself. For example, with active branches A and
            // B, deactivating A finds 1 other and proceeds. Deactivating B afterwards finds 0 and
            // returns BRANCH_LAST_ACTIVE.
            if (!isActive)
            {
                // Son aktif şube pasife alınamaz: tenant'ta en az bir aktif şube kalmalı.
                const string lastSql = """
                    SELECT COUNT(*) FROM branches
                     WHERE tenant_id=@TenantId AND deleted_at IS NULL AND is_active AND id<>@BranchId
                    """;
                var otherActive = await conn.ExecuteScalarAsync<long>(new CommandDefinition(lastSql,
                    new { scope.TenantId, BranchId = branchId }, tx, cancellationToken: ct));
                if (otherActive == 0) return Rollback(tx, Conflict("Son aktif şube pasife alınamaz.", "BRANCH_LAST_ACTIVE"));

                // Açık vardiya, askıda satış veya aktif terminal varken şubeyi pasife almak operasyonel durumu bozar.
                const string branchParam = "SELECT COUNT(*) FROM shifts WHERE branch_id=@BranchId AND status='Open'";
                // Shift, sale and terminal checks filter by branch id only; each nonzero count
                // blocks deactivation with its own conflict code.
                var openShifts = await conn.ExecuteScalarAsync<long>(new CommandDefinition(branchParam, new { BranchId = branchId }, tx, cancellationToken: ct));
                if (openShifts != 0) return Rollback(tx, Conflict("Şubede açık vardiya var, önce vardiya kapatılmalı.", "BRANCH_HAS_OPEN_SHIFT"));

                const string parkedSql = "SELECT COUNT(*) FROM sales WHERE branch_id=@BranchId AND status IN ('Draft','Parked')";
                var parked = await conn.ExecuteScalarAsync<long>(new CommandDefinition(parkedSql, new { BranchId = branchId }, tx, cancellationToken: ct));
                if (parked != 0) return Rollback(tx, Conflict("Şubede askıda/taslak satış var, önce tamamlanmalı veya iptal edilmeli.", "BRANCH_HAS_OPEN_SALE"));

                const string terminalsSql = "SELECT COUNT(*) FROM terminals WHERE branch_id=@BranchId AND is_active AND deleted_at IS NULL";
                var activeTerminals = await conn.ExecuteScalarAsync<long>(new CommandDefinition(terminalsSql, new { BranchId = branchId }, tx, cancellationToken: ct));
                if (activeTerminals != 0) return Rollback(tx, Conflict("Şubede aktif terminal var, önce terminaller pasife alınmalı.", "BRANCH_HAS_ACTIVE_TERMINAL"));
            }

            const string updateSql = "UPDATE branches SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1 WHERE id=@BranchId AND tenant_id=@TenantId";
            // The existence check above already limits the id to a non-deleted branch of this
            // tenant. The same request runs even when the flag already has the target value, and
            // it still writes an audit row and an event.
            await conn.ExecuteAsync(new CommandDefinition(updateSql,
                new { IsActive = isActive, Now = now, BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope, isActive ? "branch.reactivate" : "branch.deactivate",
                "Branch", branchId, null, new { Id = branchId, IsActive = isActive }, now, ct);
            await EmitBranchUpsertedAsync(conn, tx, dialect, scope, branchId, now, ct);

            tx.Commit();
            return Results.Ok(new { Id = branchId, IsActive = isActive });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Loads the branch's current payload and version inside the caller's transaction. If no
    /// payload is returned, no event is written. The event carries the caller's scope branch and
    /// terminal, while the branch id is the entity id.
    /// </summary>
    private static async Task EmitBranchUpsertedAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string branchId, DateTimeOffset now, CancellationToken ct)
    {
        var upsert = await MasterDataPayloads.BranchAsync(conn, tx, dialect, scope.TenantId, branchId, ct);
        if (upsert == null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, "Branch",
            branchId, "BranchUpserted", upsert.Value.Version, upsert.Value.Payload, now, ct);
    }

    /// <summary>
    /// Copies every BranchRow field into BranchResponse in the same order, including RowVersion,
    /// which clients need for updates.
    /// </summary>
    private static BranchResponse ToResponse(BranchRow row) => new(row.Id, row.Code, row.Name, row.Address,
        row.Phone, row.Timezone, row.NegativeStockMode, row.IsActive, row.RowVersion);

    /// <summary>
    /// Whitespace-only input becomes null, so a blank address or phone is stored as NULL and a
    /// blank required field is reported as missing.
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Accepts exactly 26 ASCII letters or digits; null fails because null?.Length == 26 evaluates
    /// to false. The ULID alphabet itself is not checked.
    /// </summary>
    private static bool IsPersistedId(string? value) => value?.Length == 26 && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Both helpers return the same body shape, { error, code }, so clients can switch on code
    /// regardless of the status.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });
    private static IResult Conflict(string message, string code) => Results.Conflict(new { error = message, code });

    /// <summary>
    /// Rolls back first and then hands back the result, so a handler can leave its transaction with
    /// a single return expression; the using statement still disposes the transaction afterwards.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Serializes the old and new values with System.Text.Json; a null value stays null rather than
    /// becoming the JSON text "null". The Task is returned without awaiting, and callers await it
    /// before committing.
    /// </summary>
    private static Task InsertAuditAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityType,
        string? entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        string? oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        string? newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        // For Postgres the text parameter is cast to jsonb in SQL; other dialects bind the JSON
        // string as is.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        const string sqlTemplate = """
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              __OLD__, __NEW__, @Now)
            """;
        // The placeholders are only ever replaced with the two fixed fragments chosen above, never
        // with request data; values still travel as parameters.
        var sql = sqlTemplate.Replace("__OLD__", oldParam).Replace("__NEW__", newParam);

        return conn.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityType = entityType, EntityId = entityId,
                OldValue = oldJson, NewValue = newJson, Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Mutable holder that Dapper fills through the aliased columns. Non-nullable strings default
    /// to empty so a row never leaves them null, while Address and Phone may be null.
    /// </summary>
    private sealed class BranchRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string Timezone { get; set; } = string.Empty;
        public string NegativeStockMode { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        /// <summary>
        /// Compared with the client's RowVersion in UpdateBranchAsync and incremented by every
        /// update and activation change.
        /// </summary>
        public long RowVersion { get; set; }
    }
}
