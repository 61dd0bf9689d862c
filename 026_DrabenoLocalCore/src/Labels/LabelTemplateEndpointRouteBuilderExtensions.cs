/*
 * Serves the back-office HTTP API for label templates, reading and writing rows of label_templates
 * through Dapper: listing, reading, creating, updating, copying, marking a default and
 * soft-deleting. Each handler first checks its route id and body, answering 400 with a message and
 * code before any database work, then takes tenant, branch and user from the caller's claims
 * through AuthenticatedScope. Handlers that write open one transaction and read the current row
 * through FindAsync. They clear competing defaults where needed, write the row and an audit_logs
 * entry, commit, and re-read the row to build the response through ToResponse. The design JSON
 * passes through a chain of validators that return an IResult for the first problem found, or null
 * when the input passes.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Holds only static members; handlers receive route values, request bodies, the user and services
/// as parameters, which minimal API binding fills for each request.
/// </summary>
public static class LabelTemplateEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers the seven routes under /backoffice/label-templates, each requiring an authorized
    /// caller, and returns the same builder so startup code can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapLabelTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/label-templates", ListTemplatesAsync).RequireAuthorization();
        app.MapGet("/backoffice/label-templates/{id}", GetTemplateAsync).RequireAuthorization();
        app.MapPost("/backoffice/label-templates", CreateTemplateAsync).RequireAuthorization();
        app.MapPut("/backoffice/label-templates/{id}", UpdateTemplateAsync).RequireAuthorization();
        app.MapPost("/backoffice/label-templates/{id}/copy", CopyTemplateAsync).RequireAuthorization();
        app.MapPost("/backoffice/label-templates/{id}/set-default", SetDefaultAsync).RequireAuthorization();
        app.MapDelete("/backoffice/label-templates/{id}", DeleteTemplateAsync).RequireAuthorization();
        return app;
    }

    // ── Handlers ──────────────────────────────────────────────────────────

    static async Task<IResult> ListTemplatesAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, string? templateType, bool includeInactive = false, CancellationToken ct = default)
    {
        // templateType and includeInactive come from the query string. An unknown type is rejected
        // before a connection is opened, while a null type lists every type.
        if (templateType is not null && !TemplateTypes.Contains(templateType))
            return Invalid("Geçersiz şablon türü.", "INVALID_TEMPLATE_TYPE");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Rows are visible when they belong to the tenant, are either tenant-wide (null branch) or
        // of the caller's branch, and are not soft-deleted; inactive rows appear only with
        // includeInactive, passed as 1 or 0. When a type is given, ToDb splits it into the stored
        // type and purpose. The COALESCE comparison lets a null purpose match only rows whose
        // purpose is null, so a purpose-bound type and a plain type sharing one stored
        // template_type are listed apart. Results are ordered by type, system templates first,
        // then name.
        var rows = (await conn.QueryAsync<LabelTemplateRow>(new CommandDefinition($"""
            SELECT id AS "Id", branch_id AS "BranchId", name AS "Name", template_type AS "TemplateType",
                   schema_version AS "SchemaVersion", width_mm AS "WidthMm", height_mm AS "HeightMm",
                   orientation AS "Orientation", dpi AS "Dpi", design_json AS "DesignJson",
                   is_system AS "IsSystem", is_default AS "IsDefault", is_active AS "IsActive",
                   purpose AS "Purpose", purpose_default AS "PurposeDefault",
                   created_by AS "CreatedBy", {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
              FROM label_templates
             WHERE tenant_id=@TenantId
               AND (branch_id IS NULL OR branch_id=@BranchId)
               AND (@TemplateType IS NULL OR (template_type=@TemplateType AND COALESCE(purpose,'')=COALESCE(@Purpose,'')))
               AND (@IncludeInactive = 1 OR is_active = 1)
               AND deleted_at IS NULL
             ORDER BY template_type, is_system DESC, name
            """, new { scope.TenantId, scope.BranchId, TemplateType = templateType is null ? null : LabelTemplatePurpose.ToDb(templateType).TemplateType, Purpose = templateType is null ? null : LabelTemplatePurpose.ToDb(templateType).Purpose, IncludeInactive = includeInactive ? 1 : 0 }, cancellationToken: ct))).AsList();

        // The rows are wrapped under "items"; each goes through ToResponse, which parses the
        // stored design JSON into an object.
        return Results.Ok(new { items = rows.Select(row => ToResponse(row, scope.TenantId)) });
    }

    static async Task<IResult> GetTemplateAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // Trimmed first, so " 01H... " with surrounding spaces still matches; a null id gives a
        // null length and fails IsPersistedId.
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId)) return Invalid("Şablon kimliği geçersiz.", "INVALID_TEMPLATE_ID");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Read without a transaction. FindAsync applies the caller's branch, so a template of
        // another branch answers 404, the same as a missing one.
        var row = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, templateId!, ct);
        return row is null
            ? Results.NotFound(new { error = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" })
            : Results.Ok(ToResponse(row, scope.TenantId));
    }

    static async Task<IResult> CreateTemplateAsync(CreateLabelTemplateRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // A null name becomes empty so ValidateName rejects it; a blank branch id becomes null,
        // meaning a tenant-wide template.
        var name = request.Name?.Trim() ?? string.Empty;
        var branchId = NormalizeOptional(request.BranchId);
        // Validators run in this order and the first problem found is returned, so a bad name
        // hides any later dimension or config error.
        if (ValidateName(name) is { } nameProblem) return nameProblem;
        if (ValidateTemplateType(request.TemplateType) is { } typeProblem) return typeProblem;
        if (ValidateDimensions(request.WidthMm, request.HeightMm, request.Dpi, request.Orientation) is { } dimProblem) return dimProblem;
        // The purpose-specific size rule uses the purpose that ToDb derives from the requested
        // type, and runs only after ValidateTemplateType has accepted that type.
        if (ValidatePurposeDimensions(LabelTemplatePurpose.ToDb(request.TemplateType).Purpose, request.WidthMm, request.HeightMm) is { } purDim) return purDim;
        if (ValidateConfig(request.Config) is { } configProblem) return configProblem;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The id is a ULID built from the same clock value that becomes created_at and updated_at.
        var templateId = Ulid.NewUlid(now);
        var (dbType, purpose) = LabelTemplatePurpose.ToDb(request.TemplateType);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The branch check runs inside the transaction, is limited to the caller's tenant and
            // skips deleted branches. A missing branch rolls back and returns 404 before anything
            // is written.
            if (branchId is not null)
            {
                var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL", new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct));
                if (exists == 0) return Rollback(tx, Results.NotFound(new { error = "Şube bulunamadı.", code = "BRANCH_NOT_FOUND" }));
            }

            // Clearing the old default comes before the insert in the same transaction, so after
            // commit the new row is the only default for its tenant, branch and type or purpose.
            // excludeId is null because the new row does not exist yet.
            if (request.IsDefault) await ClearExistingDefaultAsync(conn, tx, scope.TenantId, branchId, dbType, purpose, null, ct);

            // New rows start at schema_version 1 and row_version 1 and are never system rows. The
            // default flag goes to is_default for templates without a purpose and to
            // purpose_default for purpose-bound ones, with the other column left false. Config is
            // stored as its raw JSON text.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO label_templates
                 (id, tenant_id, branch_id, name, template_type, schema_version, width_mm, height_mm,
                  orientation, dpi, design_json, is_system, is_default, is_active, created_by, created_at, updated_at, row_version,
                  purpose, purpose_default)
                VALUES
                 (@Id, @TenantId, @BranchId, @Name, @TemplateType, 1, @WidthMm, @HeightMm,
                  @Orientation, @Dpi, @DesignJson, 0, @IsDefault, @IsActive, @CreatedBy, @Now, @Now, 1,
                  @Purpose, @PurposeDefault)
                """, new
            {
                Id = templateId,
                scope.TenantId,
                BranchId = branchId,
                Name = name,
                TemplateType = dbType,
                request.WidthMm, request.HeightMm,
                request.Orientation, request.Dpi,
                DesignJson = request.Config.GetRawText(),
                IsActive = request.IsActive,
                IsDefault = purpose is null && request.IsDefault,
                Purpose = purpose,
                PurposeDefault = purpose is not null && request.IsDefault,
                CreatedBy = scope.UserId,
                Now = now
            }, tx, cancellationToken: ct));

            // The audit row is written on the same transaction, so it commits or rolls back
            // together with the insert; the old value is null for a creation.
            await InsertAuditAsync(conn, tx, dialect, scope, "label.template.create", "LabelTemplate", templateId, null,
                new { name, templateType = request.TemplateType, branchId, isActive = request.IsActive, isDefault = request.IsDefault }, now, ct);

            tx.Commit();
            // The row is re-read after commit, outside the transaction and with the template's own
            // branch scope. The response therefore reflects the stored row, with timestamps in the
            // dialect's text form.
            var created = await FindAsync(conn, dialect, null, scope.TenantId, branchId, templateId, ct);
            // Answers 201 with a Location header pointing at the new template's GET route.
            return Results.Created($"/backoffice/label-templates/{templateId}", ToResponse(created!, scope.TenantId));
        }
        catch
        {
            // Any exception before commit undoes the branch check, default clearing and insert
            // alike, then rethrows to the host.
            tx.Rollback();
            throw;
        }
    }

    static async Task<IResult> UpdateTemplateAsync(string id, UpdateLabelTemplateRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId)) return Invalid("Şablon kimliği geçersiz.", "INVALID_TEMPLATE_ID");
        // Stored rows start at row_version 1, so a version below 1 can never match and is rejected
        // without a query.
        if (request.RowVersion < 1L) return Invalid("Şablon sürümü geçersiz.", "INVALID_ROW_VERSION");
        var name = request.Name?.Trim() ?? string.Empty;
        if (ValidateName(name) is { } nameProblem) return nameProblem;
        // Type, purpose and branch cannot be changed by an update, so no type validation is done
        // here; the purpose size rule is checked later against the stored row.
        if (ValidateDimensions(request.WidthMm, request.HeightMm, request.Dpi, request.Orientation) is { } dimProblem) return dimProblem;
        if (ValidateConfig(request.Config) is { } configProblem) return configProblem;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Read inside the transaction with the caller's branch scope, so another branch's
            // template answers 404.
            var current = await FindAsync(conn, dialect, tx, scope.TenantId, scope.BranchId, templateId!, ct);
            if (current is null)
                return Rollback(tx, Results.NotFound(new { error = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" }));
            // Early stale check. Example: the client read version 3 and someone else saved since,
            // so the stored row is at 4; this returns 409 and nothing is written.
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict("Şablon başka bir yerden güncellendi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));
            // Uses the stored purpose, so a purpose-bound template stays bound to its fixed size
            // on every update.
            if (ValidatePurposeDimensions(current.Purpose, request.WidthMm, request.HeightMm) is { } purDim)
                return Rollback(tx, purDim);

            if (request.IsDefault)
                await ClearExistingDefaultAsync(conn, tx, scope.TenantId, current.BranchId, current.TemplateType, current.Purpose, templateId, ct);

            // The WHERE repeats the row_version and deleted_at checks. A change committed between
            // the read above and this statement then matches no row instead of being overwritten,
            // and row_version is incremented on success.
            var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE label_templates
                   SET name=@Name, width_mm=@WidthMm, height_mm=@HeightMm, orientation=@Orientation, dpi=@Dpi,
                       design_json=@DesignJson, is_active=@IsActive, is_default=@IsDefault, purpose_default=@PurposeDefault,
                       updated_at=@Now, row_version=row_version + 1
                 WHERE id=@TemplateId AND tenant_id=@TenantId AND row_version=@RowVersion AND deleted_at IS NULL
                """, new
            {
                TemplateId = templateId,
                scope.TenantId,
                Name = name,
                request.WidthMm, request.HeightMm,
                request.Orientation, request.Dpi,
                DesignJson = request.Config.GetRawText(),
                IsActive = request.IsActive,
                IsDefault = current.Purpose is null && request.IsDefault,
                PurposeDefault = current.Purpose is not null && request.IsDefault,
                Now = now,
                request.RowVersion
            }, tx, cancellationToken: ct));
            // Any count other than one is treated as a concurrent change; the rollback also
            // restores the defaults cleared above.
            if (affected != 1) return Rollback(tx, Conflict("Şablon başka bir yerden güncellendi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // Old values come from the row read in this transaction. The new rowVersion is the
            // request's plus one, matching the increment in the UPDATE: 3 becomes 4.
            await InsertAuditAsync(conn, tx, dialect, scope, "label.template.update", "LabelTemplate", templateId,
                new { current.Name, current.IsActive, current.IsDefault, current.RowVersion },
                new { name, isActive = request.IsActive, isDefault = request.IsDefault, rowVersion = request.RowVersion + 1L }, now, ct);

            tx.Commit();
            // Re-read after commit with the caller's branch scope to return the stored row and its
            // new version.
            var updated = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, templateId, ct);
            return Results.Ok(ToResponse(updated!, scope.TenantId));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    static async Task<IResult> CopyTemplateAsync(string id, CopyLabelTemplateRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var sourceId = id?.Trim();
        if (!IsPersistedId(sourceId)) return Invalid("Şablon kimliği geçersiz.", "INVALID_TEMPLATE_ID");
        var name = request.Name?.Trim() ?? string.Empty;
        if (ValidateName(name) is { } nameProblem) return nameProblem;
        // The copy's branch comes from the request, and a blank value makes the copy tenant-wide;
        // it need not match the source's branch.
        var branchId = NormalizeOptional(request.BranchId);

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var newId = Ulid.NewUlid(now);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The source must be visible to the caller under the same tenant and branch rules as
            // GET.
            var source = await FindAsync(conn, dialect, tx, scope.TenantId, scope.BranchId, sourceId!, ct);
            if (source is null)
                return Rollback(tx, Results.NotFound(new { error = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" }));

            // Type, purpose, schema version, size, orientation, dpi and design JSON are taken from
            // the source. The copy is always non-system, non-default in both flag columns and
            // active, with row_version 1 and the name from the request.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO label_templates
                 (id, tenant_id, branch_id, name, template_type, schema_version, width_mm, height_mm,
                  orientation, dpi, design_json, is_system, is_default, is_active, created_by, created_at, updated_at, row_version,
                  purpose, purpose_default)
                VALUES
                 (@Id, @TenantId, @BranchId, @Name, @TemplateType, @SchemaVersion, @WidthMm, @HeightMm,
                  @Orientation, @Dpi, @DesignJson, 0, 0, 1, @CreatedBy, @Now, @Now, 1, @Purpose, 0)
                """, new
            {
                Id = newId,
                scope.TenantId,
                BranchId = branchId,
                Name = name,
                TemplateType = source.TemplateType,
                Purpose = source.Purpose,
                source.SchemaVersion,
                source.WidthMm, source.HeightMm,
                source.Orientation, source.Dpi,
                source.DesignJson,
                CreatedBy = scope.UserId,
                Now = now
            }, tx, cancellationToken: ct));

            // The audit entry is keyed by the new id and records the source id, so a copy can be
            // traced back.
            await InsertAuditAsync(conn, tx, dialect, scope, "label.template.copy", "LabelTemplate", newId, null,
                new { sourceId, name, source.TemplateType }, now, ct);

            tx.Commit();
            // Re-read with the copy's own branch id as scope, as in create, so a copy placed in a
            // named branch is found.
            var created = await FindAsync(conn, dialect, null, scope.TenantId, branchId, newId, ct);
            return Results.Created($"/backoffice/label-templates/{newId}", ToResponse(created!, scope.TenantId));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    static async Task<IResult> SetDefaultAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId)) return Invalid("Şablon kimliği geçersiz.", "INVALID_TEMPLATE_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await FindAsync(conn, dialect, tx, scope.TenantId, scope.BranchId, templateId!, ct);
            if (current is null)
                return Rollback(tx, Results.NotFound(new { error = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" }));

            // Clears every other default in the target's branch and type or purpose scope, then
            // sets the flag on the target. No client row version is required, so this always
            // applies to the current row.
            await ClearExistingDefaultAsync(conn, tx, scope.TenantId, current.BranchId, current.TemplateType, current.Purpose, templateId, ct);
            // The column set depends on the stored purpose, matching how ToResponse picks
            // isDefault. Bumping row_version makes an update from a client holding the old version
            // fail with 409.
            await conn.ExecuteAsync(new CommandDefinition(
                current.Purpose is null
                    ? "UPDATE label_templates SET is_default=1, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id"
                    : "UPDATE label_templates SET purpose_default=1, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id",
                new { Id = templateId, Now = now }, tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope, "label.template.set_default", "LabelTemplate", templateId, null,
                new { current.TemplateType, current.BranchId }, now, ct);

            tx.Commit();
            var updated = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, templateId!, ct);
            return Results.Ok(ToResponse(updated!, scope.TenantId));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    static async Task<IResult> DeleteTemplateAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId)) return Invalid("Şablon kimliği geçersiz.", "INVALID_TEMPLATE_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await FindAsync(conn, dialect, tx, scope.TenantId, scope.BranchId, templateId!, ct);
            if (current is null)
                return Rollback(tx, Results.NotFound(new { error = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" }));
            // System templates cannot be removed; this answers 409 with its own code instead of
            // ROW_VERSION_CONFLICT.
            if (current.IsSystem)
                return Rollback(tx, Results.Json(new { error = "Sistem şablonları silinemez.", code = "SYSTEM_TEMPLATE_IMMUTABLE" }, statusCode: StatusCodes.Status409Conflict));

            // Soft delete: the row stays, gets deleted_at, becomes inactive and has its
            // row_version bumped. FindAsync, the list query and ClearExistingDefaultAsync all skip
            // rows with deleted_at set.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE label_templates SET deleted_at=@Now, is_active=0, row_version=row_version + 1 WHERE id=@Id", new { Id = templateId, Now = now }, tx, cancellationToken: ct));

            // Only the old name and type are audited; the new value is null for a deletion.
            await InsertAuditAsync(conn, tx, dialect, scope, "label.template.delete", "LabelTemplate", templateId, new { current.Name, current.TemplateType }, null, now, ct);

            tx.Commit();
            // Answers 204 with no body, since the row can no longer be read back.
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    static async Task<LabelTemplateRow?> FindAsync(IDbConnection conn, SqlDialect dialect, IDbTransaction? tx, string tenantId, string? requesterBranchId, string templateId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<LabelTemplateRow>(new CommandDefinition($"""
            SELECT id AS "Id", branch_id AS "BranchId", name AS "Name", template_type AS "TemplateType",
                   schema_version AS "SchemaVersion", width_mm AS "WidthMm", height_mm AS "HeightMm",
                   orientation AS "Orientation", dpi AS "Dpi", design_json AS "DesignJson",
                   is_system AS "IsSystem", is_default AS "IsDefault", is_active AS "IsActive",
                   purpose AS "Purpose", purpose_default AS "PurposeDefault",
                   created_by AS "CreatedBy", {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
              FROM label_templates
             WHERE id=@TemplateId AND tenant_id=@TenantId
               AND (branch_id IS NULL OR branch_id=@RequesterBranchId)
               AND deleted_at IS NULL
            """, new { TemplateId = templateId, TenantId = tenantId, RequesterBranchId = requesterBranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Has two forms. Without a purpose it clears is_default among purpose-less rows of the same
    /// tenant, branch and template type. With a purpose it clears purpose_default among rows
    /// sharing that purpose, whatever their type. COALESCE on branch makes a null branch match only
    /// tenant-wide rows rather than every branch. Deleted rows and excludeId are skipped, and
    /// row_version of the cleared rows is left unchanged.
    /// </summary>
    static async Task ClearExistingDefaultAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, string templateType, string? purpose, string? excludeId, CancellationToken ct)
        => await conn.ExecuteAsync(new CommandDefinition(
            purpose is null
                ? """
                UPDATE label_templates SET is_default=0
                 WHERE tenant_id=@TenantId AND COALESCE(branch_id,'')=COALESCE(@BranchId,'') AND template_type=@TemplateType
                   AND purpose IS NULL AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)
                """
                : """
                UPDATE label_templates SET purpose_default=0
                 WHERE tenant_id=@TenantId AND COALESCE(branch_id,'')=COALESCE(@BranchId,'') AND purpose=@Purpose
                   AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)
                """,
            new { TenantId = tenantId, BranchId = branchId, TemplateType = templateType, Purpose = purpose, ExcludeId = excludeId }, tx, cancellationToken: ct));

    /// <summary>
    /// tenantId comes from the caller rather than the row. ToApi maps the stored type and purpose
    /// back to the API type name, so the value returned matches what clients send.
    /// </summary>
    static object ToResponse(LabelTemplateRow row, string tenantId) => new
    {
        id = row.Id,
        tenantId,
        branchId = row.BranchId,
        name = row.Name,
        templateType = LabelTemplatePurpose.ToApi(row.TemplateType, row.Purpose),
        schemaVersion = row.SchemaVersion,
        widthMm = row.WidthMm,
        heightMm = row.HeightMm,
        orientation = row.Orientation,
        dpi = row.Dpi,
        // Config is stored as raw JSON text; return it as a real object for the API consumer.
        config = JsonSerializer.Deserialize<JsonElement>(row.DesignJson),
        isSystem = row.IsSystem,
        // Amaca özel şablonlarda "varsayılan" işareti o amaca karşılık gelen alandır.
        isDefault = row.Purpose is null ? row.IsDefault : row.PurposeDefault,
        isActive = row.IsActive,
        createdBy = row.CreatedBy,
        createdAt = row.CreatedAt,
        updatedAt = row.UpdatedAt,
        rowVersion = row.RowVersion
    };

    /// <summary>
    /// Null, empty or whitespace-only input becomes null; anything else is returned trimmed, so "
    /// b1 " becomes "b1".
    /// </summary>
    static string? NormalizeOptional(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Accepts exactly 26 ASCII letters or digits, the length of a ULID's text form. Null, blank or
    /// punctuated ids are rejected before any query runs; the ULID alphabet itself is not checked.
    /// </summary>
    static bool IsPersistedId(string? value) => value?.Length == 26 && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Both helpers send a JSON body with "error" for the message and "code" for the
    /// machine-readable reason.
    /// </summary>
    static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });
    static IResult Conflict(string message, string code) => Results.Conflict(new { error = message, code });

    /// <summary>
    /// Rolls back first and then hands back the result, so a handler can leave its try block in a
    /// single return expression.
    /// </summary>
    static IResult Rollback(IDbTransaction tx, IResult result) { tx.Rollback(); return result; }

    /// <summary>
    /// Gets a trimmed name from callers: "   " arrives as "" and is rejected; 160 characters pass
    /// and 161 fail.
    /// </summary>
    static IResult? ValidateName(string name) => name.Length is 0 or > 160
        ? Invalid("Şablon adı zorunludur ve 160 karakteri geçemez.", "INVALID_TEMPLATE_NAME") : null;

    /// <summary>
    /// Only the PARKED_SALE purpose has a size rule, requiring exactly 58 by 40 mm. Decimal
    /// comparison lets 58.0 pass, while 40 by 58 is rejected.
    /// </summary>
    static IResult? ValidatePurposeDimensions(string? purpose, decimal widthMm, decimal heightMm)
        => purpose == "PARKED_SALE" && (widthMm != 58m || heightMm != 40m)
            ? Invalid("Bekletme etiketi ölçüsü 58 x 40 mm (yatay) olmalıdır.", "INVALID_PARKED_LABEL_SIZE") : null;

    /// <summary>
    /// Contains returns false for null, so a missing type is rejected the same as an unknown one.
    /// </summary>
    static IResult? ValidateTemplateType(string? templateType)
        => !TemplateTypes.Contains(templateType)
            ? Invalid("Geçersiz şablon türü.", "INVALID_TEMPLATE_TYPE") : null;

    /// <summary>
    /// Width and height must be above 0 and at most 1000, so 0 fails and 1000 passes. DPI 72 and
    /// 1200 are both accepted. The orientation match is case-sensitive, so "landscape" fails.
    /// </summary>
    static IResult? ValidateDimensions(decimal widthMm, decimal heightMm, int dpi, string orientation)
    {
        if (widthMm <= 0 || widthMm > 1000) return Invalid("Etiket genişliği 0-1000 mm aralığında olmalıdır.", "INVALID_DIMENSIONS");
        if (heightMm <= 0 || heightMm > 1000) return Invalid("Etiket yüksekliği 0-1000 mm aralığında olmalıdır.", "INVALID_DIMENSIONS");
        if (dpi is < 72 or > 1200) return Invalid("DPI 72-1200 aralığında olmalıdır.", "INVALID_DPI");
        if (!Orientations.Contains(orientation)) return Invalid("Geçersiz yön.", "INVALID_ORIENTATION");
        return null;
    }

    /// <summary>
    /// The config must be an object whose schemaVersion is the number 1 and whose elements is an
    /// array of at most 200 items; an empty array passes.
    /// </summary>
    static IResult? ValidateConfig(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object) return Invalid("Etiket şablonu yapılandırması zorunludur.", "INVALID_CONFIG");
        if (!config.TryGetProperty("schemaVersion", out var schemaVersion) || schemaVersion.ValueKind != JsonValueKind.Number || schemaVersion.GetInt32() != 1)
            return Invalid("Şablon şema sürümü geçersiz.", "INVALID_CONFIG");
        if (!config.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array)
            return Invalid("Şablon elemanları zorunludur.", "INVALID_CONFIG");

        var list = elements.EnumerateArray().ToList();
        if (list.Count > 200) return Invalid("Bir şablonda en fazla 200 eleman olabilir.", "INVALID_CONFIG");

        // One ordinal set is shared by all elements, so a duplicate id is caught across the whole
        // template, while "A" and "a" count as different ids.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in list)
        {
            if (ValidateElement(element, seenIds) is { } problem) return problem;
        }

        return null;
    }

    /// <summary>
    /// Runs the checks common to every element in a fixed order, then the type-specific ones,
    /// returning the first failure.
    /// </summary>
    static IResult? ValidateElement(JsonElement element, HashSet<string> seenIds)
    {
        if (element.ValueKind != JsonValueKind.Object) return Invalid("Geçersiz şablon elemanı.", "INVALID_CONFIG");

        // The id must be a string of 1 to 64 characters; Add returns false for an id already seen,
        // which rejects duplicates in the same test.
        if (!element.TryGetProperty("id", out var idProp) || idProp.ValueKind != JsonValueKind.String
            || idProp.GetString() is not { Length: > 0 and <= 64 } id || !seenIds.Add(id))
            return Invalid("Her eleman benzersiz ve geçerli bir id taşımalıdır.", "INVALID_CONFIG");

        if (!element.TryGetProperty("type", out var typeProp) || typeProp.ValueKind != JsonValueKind.String
            || typeProp.GetString() is not { } type || !ElementTypes.Contains(type))
            return Invalid("Geçersiz eleman türü.", "INVALID_CONFIG");

        // x and y are required and may be any finite number, including negatives. Width and height
        // are required as well, with zero allowed and negatives rejected.
        if (!TryGetFiniteNumber(element, "x", out _) || !TryGetFiniteNumber(element, "y", out _))
            return Invalid("Eleman konumu (x/y) geçersiz.", "INVALID_CONFIG");
        if (!TryGetFiniteNumber(element, "width", out var width) || width < 0
            || !TryGetFiniteNumber(element, "height", out var height) || height < 0)
            return Invalid("Eleman ölçüsü (genişlik/yükseklik) geçersiz.", "INVALID_CONFIG");
        // rotationDeg is optional and checked only when present as a number; -360 and 360 are both
        // accepted.
        if (TryGetFiniteNumber(element, "rotationDeg", out var rotation) && rotation is < -360 or > 360)
            return Invalid("Eleman döndürme açısı -360..360 aralığında olmalıdır.", "INVALID_CONFIG");

        // Opacity is checked only when style is an object and opacity is a number; 0 and 1 are
        // both accepted.
        if (element.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.Object
            && TryGetFiniteNumber(style, "opacity", out var opacity) && opacity is < 0 or > 1)
            return Invalid("Opaklık 0-1 aralığında olmalıdır.", "INVALID_CONFIG");

        // A missing or JSON-null condition means the element has no condition; anything else is
        // validated starting at depth 0.
        if (element.TryGetProperty("condition", out var condition) && condition.ValueKind != JsonValueKind.Null
            && ValidateCondition(condition, 0) is { } conditionProblem)
            return conditionProblem;

        // The type is already known to be in ElementTypes, so each element reaches its own
        // validator.
        return type switch
        {
            "text" => ValidateTextElement(element),
            "price" => ValidatePriceElement(element),
            "barcode" => ValidateBarcodeElement(element),
            "qr" => ValidateQrElement(element),
            "image" => ValidateImageElement(element),
            "shape" => ValidateEnumField(element, "shapeType", ShapeTypes, "Geçersiz şekil türü."),
            "badge" => ValidateEnumField(element, "shapeType", BadgeShapeTypes, "Geçersiz rozet şekli."),
            "date" => ValidateEnumField(element, "bindingKey", DateBindings, "Geçersiz tarih alanı."),
            "sequenceNumber" => ValidateSequenceNumberElement(element),
            _ => null
        };
    }

    /// <summary>
    /// The root condition has depth 0 and each group adds one for its children; anything deeper
    /// than 5 is rejected, allowing six levels. With at most 20 children per group, the work stays
    /// bounded.
    /// </summary>
    static IResult? ValidateCondition(JsonElement condition, int depth)
    {
        if (depth > 5) return Invalid("Koşul iç içe geçme derinliği çok fazla.", "INVALID_CONFIG");
        if (condition.ValueKind != JsonValueKind.Object || !condition.TryGetProperty("kind", out var kindProp)
            || kindProp.ValueKind != JsonValueKind.String)
            return Invalid("Geçersiz koşul.", "INVALID_CONFIG");

        // Only "group" and "single" kinds are accepted, and the match is case-sensitive.
        switch (kindProp.GetString())
        {
            case "group":
            {
                if (!condition.TryGetProperty("logic", out var logicProp) || logicProp.ValueKind != JsonValueKind.String
                    || logicProp.GetString() is not ("AND" or "OR"))
                    return Invalid("Geçersiz koşul mantığı (AND/OR).", "INVALID_CONFIG");
                if (!condition.TryGetProperty("conditions", out var childrenProp) || childrenProp.ValueKind != JsonValueKind.Array)
                    return Invalid("Koşul grubu en az bir koşul içermelidir.", "INVALID_CONFIG");
                var children = childrenProp.EnumerateArray().ToList();
                // A group needs 1 to 20 children, each validated recursively, and the first
                // failing child's problem is returned.
                if (children.Count is 0 or > 20)
                    return Invalid("Koşul grubu 1-20 koşul içermelidir.", "INVALID_CONFIG");
                foreach (var child in children)
                {
                    if (ValidateCondition(child, depth + 1) is { } problem) return problem;
                }

                return null;
            }
            case "single":
            {
                // A single condition needs a field of 1 to 80 characters and a known operator; its
                // other properties are not checked here.
                if (!condition.TryGetProperty("field", out var fieldProp) || fieldProp.ValueKind != JsonValueKind.String
                    || fieldProp.GetString() is not { Length: > 0 and <= 80 })
                    return Invalid("Koşul alanı geçersiz.", "INVALID_CONFIG");
                if (!condition.TryGetProperty("operator", out var opProp) || opProp.ValueKind != JsonValueKind.String
                    || opProp.GetString() is not { } op || !ConditionOperators.Contains(op))
                    return Invalid("Geçersiz koşul operatörü.", "INVALID_CONFIG");
                return null;
            }
            default:
                return Invalid("Geçersiz koşul türü.", "INVALID_CONFIG");
        }
    }

    /// <summary>
    /// Numeric fields are optional and range-checked only when present as numbers: fontSizePt 4 to
    /// 120, maxLines 1 to 10. The enum checks are chained with ??, so the first non-null problem
    /// wins.
    /// </summary>
    static IResult? ValidateTextElement(JsonElement element)
    {
        if (TryGetFiniteNumber(element, "fontSizePt", out var fontSize) && fontSize is < 4 or > 120)
            return Invalid("Yazı boyutu 4-120pt aralığında olmalıdır.", "INVALID_CONFIG");
        if (TryGetFiniteNumber(element, "maxLines", out var maxLines) && maxLines is < 1 or > 10)
            return Invalid("Maksimum satır sayısı 1-10 aralığında olmalıdır.", "INVALID_CONFIG");
        return ValidateEnumField(element, "align", TextAligns, "Geçersiz metin hizası.")
            ?? ValidateEnumField(element, "verticalAlign", TextVerticalAligns, "Geçersiz dikey hiza.")
            ?? ValidateEnumField(element, "overflow", TextOverflowModes, "Geçersiz taşma davranışı.")
            ?? ValidateEnumField(element, "textTransform", TextTransforms, "Geçersiz metin dönüşümü.");
    }

    /// <summary>
    /// A currencySymbol longer than 8 characters is rejected, while a non-string symbol is ignored
    /// here.
    /// </summary>
    static IResult? ValidatePriceElement(JsonElement element)
    {
        if (element.TryGetProperty("currencySymbol", out var symbol) && symbol.ValueKind == JsonValueKind.String
            && symbol.GetString() is { } symbolText && symbolText.Length > 8)
            return Invalid("Para birimi simgesi çok uzun.", "INVALID_CONFIG");
        return ValidateEnumField(element, "symbolPosition", PriceSymbolPositions, "Geçersiz simge konumu.")
            ?? ValidateEnumField(element, "minorDisplay", PriceMinorDisplays, "Geçersiz kuruş gösterimi.")
            ?? ValidateEnumField(element, "emptyPriceBehavior", PriceEmptyBehaviors, "Geçersiz boş fiyat davranışı.")
            ?? ValidateEnumField(element, "align", TextAligns, "Geçersiz fiyat hizası.");
    }

    /// <summary>
    /// Both fields are optional, but when present they must be one of the listed values.
    /// </summary>
    static IResult? ValidateBarcodeElement(JsonElement element)
        => ValidateEnumField(element, "symbology", BarcodeSymbologies, "Geçersiz barkod türü.")
           ?? ValidateEnumField(element, "humanReadablePosition", BarcodeTextPositions, "Geçersiz barkod numara konumu.");

    static IResult? ValidateQrElement(JsonElement element)
        => ValidateEnumField(element, "errorCorrection", QrErrorCorrections, "Geçersiz QR hata düzeltme seviyesi.");

    static IResult? ValidateImageElement(JsonElement element)
        => ValidateEnumField(element, "source", ImageSources, "Geçersiz görsel kaynağı.")
           ?? ValidateEnumField(element, "fit", ImageFitModes, "Geçersiz görsel sığdırma modu.");

    /// <summary>
    /// startAt may be any non-negative number; padding must fall between 0 and 10 inclusive.
    /// </summary>
    static IResult? ValidateSequenceNumberElement(JsonElement element)
    {
        if (TryGetFiniteNumber(element, "startAt", out var startAt) && startAt < 0)
            return Invalid("Başlangıç sıra numarası negatif olamaz.", "INVALID_CONFIG");
        if (TryGetFiniteNumber(element, "padding", out var padding) && padding is < 0 or > 10)
            return Invalid("Sıra numarası dolgu uzunluğu 0-10 aralığında olmalıdır.", "INVALID_CONFIG");
        return null;
    }

    /// <summary>
    /// An absent or JSON-null property passes. Any other value must be a string found in the
    /// allowed set, and a number or wrong-case string fails.
    /// </summary>
    static IResult? ValidateEnumField(JsonElement element, string propertyName, HashSet<string> allowed, string message)
    {
        if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
            return null;
        if (prop.ValueKind != JsonValueKind.String || prop.GetString() is not { } text || !allowed.Contains(text))
            return Invalid(message, "INVALID_CONFIG");
        return null;
    }

    /// <summary>
    /// value is 0 whenever the result is false. It returns false for a missing property or a
    /// non-number, and true only for a finite value. Callers treat false as absent for optional
    /// fields and as an error for required ones.
    /// </summary>
    static bool TryGetFiniteNumber(JsonElement element, string propertyName, out double value)
    {
        value = 0;
        if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Number)
            return false;
        value = prop.GetDouble();
        return double.IsFinite(value);
    }

    /// <summary>
    /// Serializes the old and new values as JSON text, or null. On Postgres the text is cast to
    /// jsonb inside the SQL; other dialects bind it as plain text. The entry records the caller's
    /// tenant, branch, terminal and user, not the template's branch, and runs on the handler's
    /// transaction.
    /// </summary>
    static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string action, string entityType, string entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId, {oldParam}, {newParam}, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now),
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            scope.UserId,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            OldValue = oldJson,
            NewValue = newJson,
            Now = now
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Every allowed-value set uses ordinal comparison, so all matches are case-sensitive.
    /// TemplateTypes holds the API names that ToDb and ToApi translate.
    /// </summary>
    static readonly HashSet<string> TemplateTypes = new(["SHELF_LABEL", "PRODUCT_LABEL", "GARMENT_LABEL", "PARKED_SALE_LABEL"], StringComparer.Ordinal);
    static readonly HashSet<string> Orientations = new(["PORTRAIT", "LANDSCAPE"], StringComparer.Ordinal);
    /// <summary>
    /// Each element type here has its own arm in ValidateElement's switch.
    /// </summary>
    static readonly HashSet<string> ElementTypes = new(["text", "price", "barcode", "qr", "image", "shape", "badge", "date", "sequenceNumber"], StringComparer.Ordinal);
    static readonly HashSet<string> BarcodeSymbologies = new(["EAN13", "EAN8", "UPCA", "CODE128", "CODE39", "ITF14"], StringComparer.Ordinal);
    static readonly HashSet<string> QrErrorCorrections = new(["L", "M", "Q", "H"], StringComparer.Ordinal);
    static readonly HashSet<string> ImageSources = new(["productImage", "companyLogo", "domesticProductLogo", "custom"], StringComparer.Ordinal);
    static readonly HashSet<string> ImageFitModes = new(["contain", "cover", "stretch"], StringComparer.Ordinal);
    static readonly HashSet<string> ShapeTypes = new(["line", "dashedLine", "rect", "roundedRect", "circle"], StringComparer.Ordinal);
    static readonly HashSet<string> BadgeShapeTypes = new(["rect", "roundedRect", "circle"], StringComparer.Ordinal);
    static readonly HashSet<string> TextAligns = new(["left", "center", "right"], StringComparer.Ordinal);
    static readonly HashSet<string> TextVerticalAligns = new(["top", "middle", "bottom"], StringComparer.Ordinal);
    static readonly HashSet<string> TextOverflowModes = new(["clip", "ellipsis", "shrink"], StringComparer.Ordinal);
    static readonly HashSet<string> TextTransforms = new(["none", "uppercase", "lowercase"], StringComparer.Ordinal);
    static readonly HashSet<string> PriceSymbolPositions = new(["before", "after"], StringComparer.Ordinal);
    static readonly HashSet<string> PriceMinorDisplays = new(["normal", "small", "superscript", "hidden"], StringComparer.Ordinal);
    static readonly HashSet<string> PriceEmptyBehaviors = new(["hide", "askPrice", "zero"], StringComparer.Ordinal);
    static readonly HashSet<string> BarcodeTextPositions = new(["top", "bottom", "hidden"], StringComparer.Ordinal);
    /// <summary>
    /// These are the only bindingKey values accepted for date elements.
    /// </summary>
    static readonly HashSet<string> DateBindings = new(["system.printDate", "campaign.startDate", "campaign.endDate", "product.expiryDate", "batch.productionDate", "batch.packagingDate", "product.lastUpdatedAt"], StringComparer.Ordinal);
    /// <summary>
    /// Operators for single conditions; any other value fails ValidateCondition.
    /// </summary>
    static readonly HashSet<string> ConditionOperators = new(["HAS_VALUE", "EMPTY", "EQUALS", "NOT_EQUALS", "GREATER_THAN", "LESS_THAN"], StringComparer.Ordinal);
}
