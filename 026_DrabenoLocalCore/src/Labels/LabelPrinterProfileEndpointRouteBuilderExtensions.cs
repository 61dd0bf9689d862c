/*
 * Exposes authenticated HTTP endpoints under /backoffice/label-printers that list, read, create,
 * update and soft-delete label printer profile rows through Dapper over an injected connection
 * factory. Each handler takes tenant and branch from AuthenticatedScope, and create and update
 * check the request with Validate before any connection is opened. Every returned profile is read
 * through SelectSql and shaped by ToResponse, so all responses share one projection. Create and
 * update run in one transaction in a fixed order (template check, clearing the old default, the
 * write, the audit row), using Rollback for early exits and the catch block for exceptions. Delete
 * runs without a transaction and then detaches products and categories that pointed at the removed
 * profile.
 */
using System.Data;
using System.Data.Common;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Backoffice CRUD for per-branch <c>label_printer_profiles</c> — the thermal label printers
/// used for labelling. Reads and deletes use a branch-NULL fallback guard
/// (<c>branch_id IS NULL OR branch_id=@RequesterBranchId</c>): a tenant-wide profile
/// (branch_id IS NULL) stays visible to every branch, a branch-scoped one only to its own branch.
///
/// Every create/update writes an audit_logs row; updates use an optimistic-concurrency rowVersion;
/// ids are ULIDs; tenant/branch scope comes from the authenticated user's claims.
///
/// At most one default profile per (tenant, branch-or-tenant-wide) group — enforced server-side by
/// clearing any previously flagged default in the same transaction before applying a new one
/// (scoped NULL-safe via <c>COALESCE(branch_id,'') = COALESCE(@BranchId,'')</c>).
/// </summary>
public static class LabelPrinterProfileEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Allowed connection_type values, compared ordinally, so case matters: "network_tcp" fails
    /// Validate even though "NETWORK_TCP" passes.
    /// </summary>
    private static readonly HashSet<string> ConnectionTypes = new(new[]
        { "WINDOWS_SPOOLER", "NETWORK_TCP", "USB_DIRECT" }, StringComparer.Ordinal);
    /// <summary>
    /// Allowed command_language values; like the other sets, membership is exact and
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> CommandLanguages = new(new[]
        { "WINDOWS_DRIVER", "TSPL", "ZPL", "EPL", "PPLA", "PPLB", "AUTO", "CUSTOM" }, StringComparer.Ordinal);
    /// <summary>
    /// Allowed sensor_type values checked by Validate; anything else, including null, is rejected
    /// before the database is touched.
    /// </summary>
    private static readonly HashSet<string> SensorTypes = new(new[]
        { "GAP", "BLACK_MARK", "CONTINUOUS" }, StringComparer.Ordinal);

    /// <summary>
    /// Registers all five routes with RequireAuthorization, so AuthenticatedScope.From in each
    /// handler always sees a signed-in principal; it returns the builder so further Map calls can
    /// be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapLabelPrinterProfileEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/label-printers", ListPrintersAsync).RequireAuthorization();
        app.MapGet("/backoffice/label-printers/{id}", GetPrinterAsync).RequireAuthorization();
        app.MapPost("/backoffice/label-printers", CreatePrinterAsync).RequireAuthorization();
        app.MapPut("/backoffice/label-printers/{id}", UpdatePrinterAsync).RequireAuthorization();
        app.MapDelete("/backoffice/label-printers/{id}", DeletePrinterAsync).RequireAuthorization();
        return app;
    }

    private const string InsertSql = """
INSERT INTO label_printer_profiles
 (id, tenant_id, branch_id, name, connection_type, windows_printer_name, driver_name,
  network_host, network_port, usb_vendor_id, usb_product_id, command_language, dpi,
  default_width_mm, default_height_mm, sensor_type, gap_mm, gap_offset_mm, offset_x_mm, offset_y_mm, scale_x, scale_y,
  print_density, print_speed, feed_after_print_mm, mirror, rotate_180, copies_default, default_template_id,
  is_default, is_active, created_at, updated_at, row_version)
VALUES
 (@Id, @TenantId, @BranchId, @Name, @ConnectionType, @WindowsPrinterName, @DriverName,
  @NetworkHost, @NetworkPort, @UsbVendorId, @UsbProductId, @CommandLanguage, @Dpi,
  @DefaultWidthMm, @DefaultHeightMm, @SensorType, @GapMm, @GapOffsetMm, @OffsetXMm, @OffsetYMm, @ScaleX, @ScaleY,
  @PrintDensity, @PrintSpeed, @FeedAfterPrintMm, @Mirror, @Rotate180, @CopiesDefault, @DefaultTemplateId,
  @IsDefault, @IsActive, @CreatedAt, @UpdatedAt, @RowVersion)
""";

    private const string UpdateSql = """
UPDATE label_printer_profiles SET
  branch_id=@BranchId, name=@Name, connection_type=@ConnectionType,
  windows_printer_name=@WindowsPrinterName, driver_name=@DriverName,
  network_host=@NetworkHost, network_port=@NetworkPort,
  usb_vendor_id=@UsbVendorId, usb_product_id=@UsbProductId, command_language=@CommandLanguage, dpi=@Dpi,
  default_width_mm=@DefaultWidthMm, default_height_mm=@DefaultHeightMm, sensor_type=@SensorType,
  gap_mm=@GapMm, gap_offset_mm=@GapOffsetMm,
  offset_x_mm=@OffsetXMm, offset_y_mm=@OffsetYMm, scale_x=@ScaleX, scale_y=@ScaleY,
  print_density=@PrintDensity, print_speed=@PrintSpeed, feed_after_print_mm=@FeedAfterPrintMm,
  mirror=@Mirror, rotate_180=@Rotate180, copies_default=@CopiesDefault, default_template_id=@DefaultTemplateId,
  is_default=@IsDefault, is_active=@IsActive, updated_at=@UpdatedAt, row_version=@RowVersion
 WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion - 1
""";

    /// <summary>
    /// Returns every non-deleted profile the requester may see, sorted by name and wrapped in a
    /// data property. A requester whose BranchId is null matches only tenant-wide rows, because
    /// branch_id=NULL is never true in SQL.
    /// </summary>
    private static async Task<IResult> ListPrintersAsync(ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // branch_id NULL = applies to every branch; otherwise only the requester's own branch.
        var rows = (await conn.QueryAsync<LabelPrinterProfileRow>(new CommandDefinition(
            SelectSql(dialect) + " WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) "
                               + "AND deleted_at IS NULL ORDER BY name",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct))).AsList();
        // Each row goes through ToResponse, so list items have the same shape as the single-item
        // responses.
        return Results.Ok(new { data = rows.Select(ToResponse) });
    }

    private static async Task<IResult> GetPrinterAsync(string id, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // The id is trimmed before the 26-character check, so " 01ABC… " with surrounding spaces
        // is accepted, while a null route value makes printerId null and fails IsPersistedId.
        var printerId = id?.Trim();
        if (!IsPersistedId(printerId)) return Invalid("Yazıcı profili kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // No transaction is needed for a single read; FindAsync applies the same tenant,
        // branch-fallback and not-deleted filter as the list.
        var row = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, printerId!, ct);
        return row is null ? NotFound() : Results.Ok(ToResponse(row));
    }

    private static async Task<IResult> CreatePrinterAsync(UpsertLabelPrinterProfileRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var validationError = Validate(request);
        if (validationError is not null) return Invalid(validationError);

        var scope = AuthenticatedScope.From(user);
        // A blank or whitespace BranchId becomes null, which creates a tenant-wide profile. A
        // non-null value must equal the caller's own branch, so a user can create for their branch
        // or tenant-wide but never for another branch.
        var branchId = NormalizeOptional(request.BranchId);
        if (branchId is not null && !string.Equals(branchId, scope.BranchId, StringComparison.Ordinal))
            return Invalid("Şube kapsamı geçersiz.");
        var now = clock.GetUtcNow();
        // The new id and created_at/updated_at all come from the same clock reading, so the row's
        // timestamps match the time embedded in its ULID.
        var printerId = Ulid.NewUlid(now);

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The template check runs inside the transaction and against the printer's target
            // branch, not the requester's, so a branch-scoped template is refused for a
            // tenant-wide printer.
            var templateError = await ValidateDefaultTemplateAsync(conn, tx, scope, branchId, request.DefaultTemplateId, ct);
            if (templateError is not null) return Rollback(tx, templateError);

            // The old default is cleared before the insert in the same transaction. If the insert
            // or audit fails, the rollback restores the previous default as well.
            if (request.IsDefault)
                await ClearExistingDefaultAsync(conn, tx, scope.TenantId, branchId, null, ct);

            // New rows always start at row_version 1, which a client must then send back on its
            // first update.
            await conn.ExecuteAsync(new CommandDefinition(InsertSql,
                BuildParameters(printerId, scope.TenantId, branchId, request, now, now, rowVersion: 1), tx, cancellationToken: ct));
            // The audit row records only name, connection type and command language, not the full
            // settings, and has no old value on create.
            await InsertAuditAsync(conn, tx, dialect, scope, "label.printer.create", "LabelPrinterProfile", printerId,
                null, new { request.Name, request.ConnectionType, request.CommandLanguage }, now, ct);
            tx.Commit();

            // The read-back happens after Commit with no transaction. The new row's branch is
            // either null or the caller's branch, so the branch-fallback filter finds it and the
            // null-forgiving row! is relied upon.
            var row = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, printerId, ct);
            return Results.Created($"/backoffice/label-printers/{printerId}", ToResponse(row!));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdatePrinterAsync(string id, UpsertLabelPrinterProfileRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var printerId = id?.Trim();
        if (!IsPersistedId(printerId)) return Invalid("Yazıcı profili kimliği geçersiz.");
        var validationError = Validate(request);
        if (validationError is not null) return Invalid(validationError);
        // rowVersion is mandatory here although Validate ignores it; without it the optimistic
        // check below could not run.
        if (request.RowVersion is null) return Invalid("rowVersion zorunludur.");

        var scope = AuthenticatedScope.From(user);
        // The request may move the profile between tenant-wide and the caller's branch, but never
        // to another branch.
        var branchId = NormalizeOptional(request.BranchId);
        if (branchId is not null && !string.Equals(branchId, scope.BranchId, StringComparison.Ordinal))
            return Invalid("Şube kapsamı geçersiz.");
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // This read is scoped by the branch fallback, so a profile belonging to another branch
            // reports 404 rather than a conflict, and the later UPDATE, which filters only by id
            // and tenant, cannot reach it.
            var existingVersion = await conn.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
                "SELECT row_version FROM label_printer_profiles WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@RequesterBranchId) AND deleted_at IS NULL",
                new { Id = printerId, TenantId = scope.TenantId, RequesterBranchId = scope.BranchId }, tx, cancellationToken: ct));
            if (existingVersion is null) return Rollback(tx, NotFound());
            // A version mismatch returns 409 before any write, so a stale client changes nothing,
            // not even the default flag of other rows.
            if (existingVersion != request.RowVersion)
                return Rollback(tx, Results.Conflict(new { error = "Yazıcı profili başka bir yerden güncellendi. Sayfayı yenileyin." }));

            var templateError = await ValidateDefaultTemplateAsync(conn, tx, scope, branchId, request.DefaultTemplateId, ct);
            if (templateError is not null) return Rollback(tx, templateError);

            if (request.IsDefault)
                await ClearExistingDefaultAsync(conn, tx, scope.TenantId, branchId, printerId, ct);

            // Passing existingVersion + 1 makes UpdateSql compare against existingVersion again at
            // write time, catching a change that landed between the SELECT and this UPDATE.
            var updated = await conn.ExecuteAsync(new CommandDefinition(UpdateSql,
                BuildParameters(printerId!, scope.TenantId, branchId, request, default, now, existingVersion.Value + 1), tx, cancellationToken: ct));
            // Zero rows means the version moved after the earlier read; the rollback also undoes
            // the default clearing done just above.
            if (updated == 0)
                return Rollback(tx, Results.Conflict(new { error = "Yazıcı profili başka bir yerden güncellendi. Sayfayı yenileyin." }));
            await InsertAuditAsync(conn, tx, dialect, scope, "label.printer.update", "LabelPrinterProfile", printerId!,
                null, new { request.Name, request.ConnectionType, request.CommandLanguage }, now, ct);
            tx.Commit();

            var row = await FindAsync(conn, dialect, null, scope.TenantId, scope.BranchId, printerId!, ct);
            return Results.Ok(ToResponse(row!));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Delete is a soft delete: it stamps deleted_at, sets is_active to 0 and bumps row_version,
    /// without checking a client rowVersion. A second delete of the same id finds no live row and
    /// returns 404.
    /// </summary>
    private static async Task<IResult> DeletePrinterAsync(string id, ClaimsPrincipal user,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var printerId = id?.Trim();
        if (!IsPersistedId(printerId)) return Invalid("Yazıcı profili kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_printer_profiles SET deleted_at=@Now, is_active=0, updated_at=@Now, row_version=row_version + 1\r\n"
            + " WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL",
            new { Id = printerId, TenantId = scope.TenantId, BranchId = scope.BranchId, Now = clock.GetUtcNow() },
            cancellationToken: ct));
        // Product and category references are cleared only when a row was actually soft-deleted.
        // They match by tenant alone, so references from every branch are detached, and each
        // touched row gets a new updated_at and row_version.
        if (affected > 0)
        {
            // Clear dangling references from product/category configs, as separate statements
            // after the delete itself has been applied.
            var args = new { Id = printerId, TenantId = scope.TenantId, Now = clock.GetUtcNow() };
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE products SET preparation_label_printer_profile_id=NULL, updated_at=@Now, row_version=row_version+1 WHERE tenant_id=@TenantId AND preparation_label_printer_profile_id=@Id",
                args, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE categories SET preparation_label_printer_profile_id=NULL, updated_at=@Now, row_version=row_version+1 WHERE tenant_id=@TenantId AND preparation_label_printer_profile_id=@Id",
                args, cancellationToken: ct));
        }
        return affected == 0 ? NotFound() : Results.Ok(new { deleted = true });
    }

    /// <summary>
    /// Aliases are quoted so the result columns keep the exact casing of the LabelPrinterProfileRow
    /// properties Dapper maps to. The three timestamps are passed through dialect.TimestampAsText
    /// so the same query text works for each SqlDialect. Callers append their own WHERE clause to
    /// this text.
    /// </summary>
    private static string SelectSql(SqlDialect dialect) => $"""
SELECT id AS "Id", branch_id AS "BranchId", name AS "Name", connection_type AS "ConnectionType",
       windows_printer_name AS "WindowsPrinterName", driver_name AS "DriverName",
       network_host AS "NetworkHost", network_port AS "NetworkPort",
       usb_vendor_id AS "UsbVendorId", usb_product_id AS "UsbProductId",
       command_language AS "CommandLanguage", dpi AS "Dpi",
       default_width_mm AS "DefaultWidthMm", default_height_mm AS "DefaultHeightMm",
       sensor_type AS "SensorType", gap_mm AS "GapMm", gap_offset_mm AS "GapOffsetMm",
       offset_x_mm AS "OffsetXMm", offset_y_mm AS "OffsetYMm",
       scale_x AS "ScaleX", scale_y AS "ScaleY", print_density AS "PrintDensity", print_speed AS "PrintSpeed",
       feed_after_print_mm AS "FeedAfterPrintMm", mirror AS "Mirror", rotate_180 AS "Rotate180",
       copies_default AS "CopiesDefault", default_template_id AS "DefaultTemplateId", is_default AS "IsDefault", is_active AS "IsActive",
       {dialect.TimestampAsText("last_used_at")} AS "LastUsedAt", {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
  FROM label_printer_profiles
""";

    /// <summary>
    /// The transaction argument is optional. The three handlers here pass null, so after a commit
    /// the read runs on the connection alone. Returns null when the id is absent, deleted, in
    /// another tenant, or scoped to a different branch.
    /// </summary>
    private static async Task<LabelPrinterProfileRow?> FindAsync(IDbConnection conn, SqlDialect dialect, IDbTransaction? tx,
        string tenantId, string? requesterBranchId, string id, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<LabelPrinterProfileRow>(new CommandDefinition(
            SelectSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@RequesterBranchId) AND deleted_at IS NULL",
            new { Id = id, TenantId = tenantId, RequesterBranchId = requesterBranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Clears a previously flagged default at the same (tenant, branch-or-tenant-wide) scope group,
    /// NULL-safe (COALESCE both sides so NULL matches NULL).
    /// <paramref name="excludeId"/> is used by the update path so the profile being updated is never
    /// considered its own competitor.
    /// </summary>
    private static async Task ClearExistingDefaultAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string? branchId, string? excludeId, CancellationToken ct)
    {
        // Example: with BranchId null both sides become '', so only tenant-wide rows are cleared.
        // With BranchId "B" only rows whose branch_id is "B" are cleared, leaving tenant-wide and
        // other-branch defaults untouched.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_printer_profiles SET is_default=0\r\n"
            + " WHERE tenant_id=@TenantId AND COALESCE(branch_id,'')=COALESCE(@BranchId,'')\r\n"
            + "   AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)",
            new { TenantId = tenantId, BranchId = branchId, ExcludeId = excludeId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Validates an optional default template reference: it must exist, belong to the same tenant,
    /// be scoped tenant-wide (NULL branch) or to THIS printer's own branch, be active and have no
    /// purpose set (purpose IS NULL).
    /// </summary>
    private static async Task<IResult?> ValidateDefaultTemplateAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string? printerBranchId, string? templateId, CancellationToken ct)
    {
        // A blank template id means no default template and is accepted as-is. BuildParameters
        // normalizes it the same way, so null is what gets stored.
        var normalized = NormalizeOptional(templateId);
        if (normalized is null) return null;
        if (!IsPersistedId(normalized))
            return Results.BadRequest(new { error = "Varsayılan şablon kimliği geçersiz.", code = "LABEL_TEMPLATE_INVALID" });

        // The @PrinterBranchId IS NOT NULL guard makes a tenant-wide printer accept only
        // tenant-wide templates: with a null printer branch only the branch_id IS NULL branch of
        // the test can match.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM label_templates\r\n"
            + " WHERE id=@TemplateId AND tenant_id=@TenantId\r\n"
            + "   AND (branch_id IS NULL OR (@PrinterBranchId IS NOT NULL AND branch_id=@PrinterBranchId))\r\n"
            + "   AND deleted_at IS NULL AND is_active=1 AND purpose IS NULL",
            new { TemplateId = normalized, TenantId = scope.TenantId, PrinterBranchId = printerBranchId }, tx, cancellationToken: ct));
        // Both template failures use the 400 status with a code field, letting clients tell an id
        // that fails the format check from one that fails the lookup.
        return count == 0
            ? Results.BadRequest(new { error = "Varsayılan şablon bulunamadı, pasif ya da bu yazıcının şube kapsamında değil.", code = "LABEL_TEMPLATE_NOT_FOUND" })
            : null;
    }

    /// <summary>
    /// One parameter object serves both InsertSql and UpdateSql. Text fields that only select a
    /// device are nulled when blank, but r.Name and the enum-like codes are passed unchanged,
    /// already checked by Validate.
    /// </summary>
    private static object BuildParameters(string id, string tenantId, string? branchId, UpsertLabelPrinterProfileRequest r, DateTimeOffset createdAt, DateTimeOffset updatedAt, long rowVersion) => new
    {
        Id = id,
        TenantId = tenantId,
        BranchId = branchId,
        r.Name,
        r.ConnectionType,
        WindowsPrinterName = NullIfEmpty(r.WindowsPrinterName),
        DriverName = NullIfEmpty(r.DriverName),
        NetworkHost = NullIfEmpty(r.NetworkHost),
        r.NetworkPort,
        r.UsbVendorId,
        r.UsbProductId,
        r.CommandLanguage,
        r.Dpi,
        r.DefaultWidthMm,
        r.DefaultHeightMm,
        r.SensorType,
        r.GapMm,
        r.GapOffsetMm,
        r.OffsetXMm,
        r.OffsetYMm,
        r.ScaleX,
        r.ScaleY,
        r.PrintDensity,
        r.PrintSpeed,
        r.FeedAfterPrintMm,
        Mirror = BoolValue(r.Mirror),
        Rotate180 = BoolValue(r.Rotate180),
        r.CopiesDefault,
        DefaultTemplateId = NormalizeOptional(r.DefaultTemplateId),
        IsDefault = BoolValue(r.IsDefault),
        IsActive = BoolValue(r.IsActive),
        CreatedAt = createdAt,
        UpdatedAt = updatedAt,
        RowVersion = rowVersion,
    };

    private static bool BoolValue(bool value) => value;

    /// <summary>
    /// The response mirrors the row property by property, so the JSON field names follow the row's
    /// property names; adding a column means updating SelectSql, the row type and this projection
    /// together.
    /// </summary>
    private static object ToResponse(LabelPrinterProfileRow row) => new
    {
        row.Id,
        row.BranchId,
        row.Name,
        row.ConnectionType,
        row.WindowsPrinterName,
        row.DriverName,
        row.NetworkHost,
        row.NetworkPort,
        row.UsbVendorId,
        row.UsbProductId,
        row.CommandLanguage,
        row.Dpi,
        row.DefaultWidthMm,
        row.DefaultHeightMm,
        row.SensorType,
        row.GapMm,
        row.GapOffsetMm,
        row.OffsetXMm,
        row.OffsetYMm,
        row.ScaleX,
        row.ScaleY,
        row.PrintDensity,
        row.PrintSpeed,
        row.FeedAfterPrintMm,
        row.Mirror,
        row.Rotate180,
        row.CopiesDefault,
        row.DefaultTemplateId,
        row.IsDefault,
        row.IsActive,
        row.LastUsedAt,
        row.CreatedAt,
        row.UpdatedAt,
        row.RowVersion,
    };

    /// <summary>
    /// Trims as well as blank-checking, so " B1 " becomes "B1"; this is what makes branch and
    /// template ids compare equal to stored ones.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Unlike NormalizeOptional this keeps surrounding whitespace, so "  PRN1 " is stored with its
    /// spaces and only an all-blank value becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Requires exactly 26 ASCII letters or digits, the text length of a ULID; lowercase and
    /// uppercase both pass, while any punctuation or non-ASCII letter fails.
    /// </summary>
    private static bool IsPersistedId(string? value) =>
        value is not null && value.Length == 26 && value.All(char.IsAsciiLetterOrDigit);

    private static IResult Invalid(string message) => Results.BadRequest(new { error = message });
    private static IResult NotFound() => Results.NotFound(new { error = "Yazıcı profili bulunamadı." });

    /// <summary>
    /// Lets early returns inside the try blocks undo the transaction without going through catch;
    /// the result is passed through unchanged.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Driver-family/field-shape validation. Each connection type requires its own fields:
    /// a Windows printer name for the spooler, a host and port for TCP, vendor and product ids for USB.
    /// </summary>
    private static string? Validate(UpsertLabelPrinterProfileRequest r)
    {
        // Checks run in a fixed order and the first failure wins, so a request with both a bad
        // name and a bad DPI reports only the name.
        if (string.IsNullOrWhiteSpace(r.Name)) return "Yazıcı adı zorunludur.";
        if (r.Name.Length > 100) return "Yazıcı adı çok uzun.";
        if (!ConnectionTypes.Contains(r.ConnectionType)) return $"'{r.ConnectionType}' geçerli bir bağlantı türü değil.";
        if (!CommandLanguages.Contains(r.CommandLanguage)) return $"'{r.CommandLanguage}' geçerli bir komut dili değil.";
        if (!SensorTypes.Contains(r.SensorType)) return $"'{r.SensorType}' geçerli bir sensör türü değil.";
        // The bounds are inclusive at both ends: 72 and 1200 pass, 71 fails. The width, height and
        // scale checks below exclude zero but include their upper limits, e.g. a scale of 3 passes
        // and 0 fails.
        if (r.Dpi is < 72 or > 1200) return "DPI 72-1200 aralığında olmalıdır.";
        if (r.DefaultWidthMm is <= 0 or > 1000) return "Etiket genişliği 0-1000 mm aralığında olmalıdır.";
        if (r.DefaultHeightMm is <= 0 or > 1000) return "Etiket yüksekliği 0-1000 mm aralığında olmalıdır.";
        if (r.ScaleX is <= 0 or > 3) return "Yatay ölçek 0-3 aralığında olmalıdır.";
        if (r.ScaleY is <= 0 or > 3) return "Dikey ölçek 0-3 aralığında olmalıdır.";
        // Offsets are checked by absolute value, so the range is -50..50 inclusive: -50 passes and
        // 50.1 fails.
        if (Math.Abs(r.OffsetXMm) > 50) return "X ofseti -50..50 mm aralığında olmalıdır.";
        if (Math.Abs(r.OffsetYMm) > 50) return "Y ofseti -50..50 mm aralığında olmalıdır.";
        if (r.CopiesDefault is < 1 or > 999) return "Varsayılan kopya sayısı 1-999 aralığında olmalıdır.";
        if (r.FeedAfterPrintMm is < 0 or > 200) return "Baskı sonrası ilerletme 0-200 mm aralığında olmalıdır.";
        if (r.GapMm is < 0 or > 50) return "Etiket arası boşluk (gap) 0-50 mm aralığında olmalıdır.";
        if (Math.Abs(r.GapOffsetMm) > 50) return "Gap/black-mark ofseti -50..50 mm aralığında olmalıdır.";

        // Only the fields of the chosen connection type are required. Fields belonging to other
        // types are not checked and are still stored, apart from blank text, which BuildParameters
        // turns into null.
        switch (r.ConnectionType)
        {
            case "WINDOWS_SPOOLER":
                if (string.IsNullOrWhiteSpace(r.WindowsPrinterName)) return "Windows yazıcı adı seçilmelidir.";
                break;
            case "NETWORK_TCP":
                if (string.IsNullOrWhiteSpace(r.NetworkHost)) return "Ethernet yazıcı için IP adresi veya ana bilgisayar adı zorunludur.";
                if (!IsValidHost(r.NetworkHost)) return "Geçersiz IP adresi veya ana bilgisayar adı.";
                // The negated range pattern rejects anything outside 1..65535, and for a nullable
                // property a missing value as well, since null matches neither bound.
                if (r.NetworkPort is not (>= 1 and <= 65535)) return "Port 1-65535 aralığında olmalıdır.";
                break;
            case "USB_DIRECT":
                // Vendor and product ids must fit in 16 bits and be non-zero: 1 and 65535 pass, 0
                // and 65536 fail.
                if (r.UsbVendorId is not (> 0 and <= 65535)) return "Geçerli bir USB Vendor ID giriniz (1-65535).";
                if (r.UsbProductId is not (> 0 and <= 65535)) return "Geçerli bir USB Product ID giriniz (1-65535).";
                break;
        }

        return null;
    }

    /// <summary>Accepts an IP literal or a conservative hostname.</summary>
    private static bool IsValidHost(string host)
    {
        // 253 characters is the usual upper bound for a full DNS name; longer input is refused
        // before any parsing.
        if (host.Length > 253) return false;
        if (System.Net.IPAddress.TryParse(host, out _)) return true;
        // Hostname: label chars (letters, digits, hyphen), dot-separated, no leading/trailing dot.
        return host.All(c => char.IsLetterOrDigit(c) || c is '-' or '.')
               && !host.StartsWith('.')
               && !host.EndsWith('.');
    }

    private static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string action, string entityType, string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // Values are serialized to JSON text here; a null stays a SQL NULL rather than the JSON
        // literal null.
        var oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        // On Postgres the text parameter is cast to jsonb in the SQL itself; other dialects
        // receive the JSON as a plain string.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The insert uses the caller's transaction, so the audit row commits or rolls back
        // together with the change it describes, and its own ULID is made from the same timestamp.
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
            Now = now,
        }, tx, cancellationToken: ct));
    }
}
