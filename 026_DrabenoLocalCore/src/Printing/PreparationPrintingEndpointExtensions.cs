/*
 * Exposes backoffice endpoints that choose which printer prepares a product or a category, and
 * lists the printers that can be chosen. A printer is either a receipt printer whose primary role
 * or an extra assigned role is SALE, ORDER or KITCHEN, or a label printer. Each write handler
 * reads tenant and branch from the user's claims, validates mode and kind, opens a transaction,
 * checks the printer with IsAssignableAsync, then updates rows and commits. ReceiptTarget and
 * LabelTarget pick which of the two printer columns receives the id, and the other column is set
 * to null.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Printing;

public static class PreparationPrintingEndpointExtensions
{
    /// <summary>
    /// Writes need the product.manage policy and the printer list needs product.view.
    /// </summary>
    public static IEndpointRouteBuilder MapPreparationPrintingEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPut("/backoffice/products/{id}/preparation-printer", SetProductAsync).RequireAuthorization("product.manage");
        app.MapPost("/backoffice/products/preparation-printer/bulk", BulkProductsAsync).RequireAuthorization("product.manage");
        app.MapPut("/backoffice/categories/{id}/preparation-printer", SetCategoryAsync).RequireAuthorization("product.manage");
        app.MapGet("/backoffice/preparation-printers", ListPrintersAsync).RequireAuthorization("product.view");
        return app;
    }

    /// <summary>Selectable preparation printers: receipt printers (SALE/ORDER/KITCHEN) + label printers.</summary>
    private static async Task<IResult> ListPrintersAsync(HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();
        // Receipt printers are limited to the caller's branch and to eligible roles, but inactive
        // ones are still listed with their isActive flag, although IsAssignableAsync rejects them.
        var receiptPrinters = await conn.QueryAsync(new CommandDefinition(
            "SELECT pp.id, pp.name, pp.connection_type AS \"connectionType\", pp.is_active AS \"isActive\", 'RECEIPT' AS \"kind\"\r\n  FROM printer_profiles pp\r\n WHERE pp.tenant_id=@TenantId AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL\r\n   AND " +
            PreparationEligibleSql("pp") + "\r\n ORDER BY pp.name", new { scope.TenantId, scope.BranchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A label printer with a null branch_id belongs to the whole tenant, so it appears in
        // every branch's list.
        var labelPrinters = await conn.QueryAsync(new CommandDefinition(
            "SELECT id, name, connection_type AS \"connectionType\", is_active AS \"isActive\", 'LABEL' AS \"kind\"\r\n  FROM label_printer_profiles\r\n WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL\r\n ORDER BY name",
            new { scope.TenantId, scope.BranchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Receipt printers come first, then label printers, each group sorted by name on its own;
        // the constant kind column lets the client tell them apart.
        return Results.Ok(receiptPrinters.Cast<object>().Concat(labelPrinters.Cast<object>()).ToList());
    }

    private static async Task<IResult> SetProductAsync(string id, SetPreparationPrinterRequest request, HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var invalid = Validate(request.Mode, request.PrinterProfileId, request.PrinterKind);
        if (invalid is not null) return invalid;
        // A null kind has already passed validation and is treated as RECEIPT.
        var kind = KindOf(request.PrinterKind);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Returning here disposes the transaction without a commit, but nothing has been written
        // yet.
        if (!await IsAssignableAsync(conn, tx, scope, request.PrinterProfileId, kind, ct)) return InvalidPrinter();
        // Example: mode printer, kind RECEIPT, id p1 sets the receipt column to p1 and the label
        // column to null, while inherit or disabled clears both. The WHERE clause filters by
        // tenant only, not by branch.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE products SET preparation_printer_mode=@Mode,\r\n       preparation_printer_profile_id=@PrinterId, preparation_label_printer_profile_id=@LabelPrinterId,\r\n       updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId, Mode = request.Mode, PrinterId = ReceiptTarget(request.Mode, request.PrinterProfileId, kind), LabelPrinterId = LabelTarget(request.Mode, request.PrinterProfileId, kind), Now = DateTimeOffset.UtcNow }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        tx.Commit();
        // Zero rows means no live product with this id exists in the tenant.
        return affected == 0 ? Results.NotFound() : Results.Ok(new { updated = affected });
    }

    private static async Task<IResult> BulkProductsAsync(BulkPreparationPrinterRequest request, HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var invalid = Validate(request.Mode, request.PrinterProfileId, request.PrinterKind);
        // A Validate error takes precedence; otherwise the selection must hold between 1 and 5000
        // ids.
        if (invalid is not null || request.Ids.Count is > 5000 or 0) return invalid ?? Results.BadRequest(new { error = "Geçersiz ürün seçimi." });
        var kind = KindOf(request.PrinterKind);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        if (!await IsAssignableAsync(conn, tx, scope, request.PrinterProfileId, kind, ct)) return InvalidPrinter();
        // Dapper expands IN @Ids into one parameter per id. Unknown or deleted ids are skipped
        // silently, so the count can be lower than the number of ids sent and no 404 is returned.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE products SET preparation_printer_mode=@Mode,\r\n       preparation_printer_profile_id=@PrinterId, preparation_label_printer_profile_id=@LabelPrinterId,\r\n       updated_at=@Now, row_version=row_version+1\r\n WHERE id IN @Ids AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { request.Ids, scope.TenantId, request.Mode, PrinterId = ReceiptTarget(request.Mode, request.PrinterProfileId, kind), LabelPrinterId = LabelTarget(request.Mode, request.PrinterProfileId, kind), Now = DateTimeOffset.UtcNow }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        tx.Commit();
        return Results.Ok(new { updated = affected });
    }

    private static async Task<IResult> SetCategoryAsync(string id, SetPreparationPrinterRequest request, HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // Categories accept only printer or inherit, with no disabled option.
        if (request.Mode is not ("printer" or "inherit")) return Results.BadRequest(new { error = "Kategori ayarı geçersiz." });
        if (!IsKindValid(request.PrinterKind)) return InvalidKind();
        var kind = KindOf(request.PrinterKind);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Unlike Validate, the id is not paired with the mode here. The id is written only when
        // mode is printer, so inherit clears both columns whatever id is sent, after that id has
        // still been checked.
        if (!await IsAssignableAsync(conn, tx, scope, request.PrinterProfileId, kind, ct)) return InvalidPrinter();
        // Categories have no mode column, so the setting is expressed only by which printer column
        // is non-null.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE categories SET preparation_printer_profile_id=@PrinterId, preparation_label_printer_profile_id=@LabelPrinterId,\r\n       updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId, PrinterId = ReceiptTarget(request.Mode, request.PrinterProfileId, kind), LabelPrinterId = LabelTarget(request.Mode, request.PrinterProfileId, kind), Now = DateTimeOffset.UtcNow }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Counts live products in this category whose mode is inherit, read inside the same
        // transaction.
        var remaining = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM products WHERE category_id=@Id AND tenant_id=@TenantId AND preparation_printer_mode='inherit' AND deleted_at IS NULL",
            new { Id = id, scope.TenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        tx.Commit();
        // A zero row count here only says the category was missing; the remaining count is not
        // consulted.
        return affected == 0 ? Results.NotFound() : Results.Ok(new { updated = affected, productsStillInheriting = remaining });
    }

    /// <summary>
    /// Kind is checked before mode. Inherit and disabled require a null id, and printer requires a
    /// non-blank id. Example: disabled with id x, or printer with an empty or blank id, returns
    /// 400, as does any other mode string.
    /// </summary>
    private static IResult? Validate(string mode, string? id, string kind) => !IsKindValid(kind) ? InvalidKind() : mode switch
    {
        "inherit" or "disabled" when id is null => null,
        "printer" when !string.IsNullOrWhiteSpace(id) => null,
        _ => Results.BadRequest(new { error = "Hazırlama yazıcısı ayarı geçersiz." })
    };

    /// <summary>Eligible primary variants: SALE / ORDER / KITCHEN.</summary>
    internal static readonly IReadOnlyList<string> PreparationRoleCodes = ["SALE", "ORDER", "KITCHEN"];
    /// <summary>
    /// Produces ('SALE','ORDER','KITCHEN') for inlining into SQL. Only these fixed codes are
    /// concatenated, never request data.
    /// </summary>
    internal static readonly string PreparationRoles = "(" + string.Join(",", PreparationRoleCodes.Select(r => $"'{r}'")) + ")";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so kitchen is not a preparation role.
    /// </summary>
    internal static bool IsPreparationRole(string? role) =>
        role is not null && PreparationRoleCodes.Contains(role, StringComparer.Ordinal);

    /// <summary>SQL fragment: receipt printer eligible as preparation printer — matches either the primary variant (role) or an extra assigned role.</summary>
    internal static string PreparationEligibleSql(string alias) =>
        $"({alias}.role IN {PreparationRoles} OR EXISTS (SELECT 1 FROM printer_profile_roles ppr_e " +
        $"WHERE ppr_e.printer_profile_id={alias}.id AND ppr_e.role IN {PreparationRoles}))";

    /// <summary>Pure eligibility: primary variant OR at least one assigned extra role (backoffice pickers + ownership validation).</summary>
    internal static bool IsPreparationEligible(string? primaryRole, string? printerId, IReadOnlySet<string> idsWithPreparationExtraRole) =>
        primaryRole is not null && (IsPreparationRole(primaryRole) || (printerId is not null && idsWithPreparationExtraRole.Contains(printerId)));

    /// <summary>
    /// Returns the printer ids among those given that have an extra role in the preparation set.
    /// This is the input that IsPreparationEligible expects.
    /// </summary>
    internal static async Task<IReadOnlySet<string>> LoadPreparationExtraRolePrinterIdsAsync(IDbConnection conn, IDbTransaction tx, IEnumerable<string> printerIds, CancellationToken ct)
    {
        // Duplicates are removed ordinally before the ids are sent as IN parameters.
        var ids = printerIds.Distinct(StringComparer.Ordinal).ToList();
        // With no ids, the method returns early instead of issuing a query with an empty IN list.
        if (ids.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
        var found = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT printer_profile_id FROM printer_profile_roles WHERE printer_profile_id IN @Ids AND role IN " + PreparationRoles,
            new { Ids = ids }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return found.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Null is accepted and later means RECEIPT through KindOf; any other string, including
    /// lowercase forms, is rejected.
    /// </summary>
    private static bool IsKindValid(string? kind) => kind is null or "RECEIPT" or "LABEL";
    private static string KindOf(string? kind) => kind == "LABEL" ? "LABEL" : "RECEIPT";
    /// <summary>
    /// ReceiptTarget and LabelTarget never both return the id, because kind is one value. Example:
    /// printer with LABEL gives null here and the id from LabelTarget.
    /// </summary>
    private static string? ReceiptTarget(string mode, string? id, string kind) => mode == "printer" && kind == "RECEIPT" ? id : null;
    private static string? LabelTarget(string mode, string? id, string kind) => mode == "printer" && kind == "LABEL" ? id : null;
    private static IResult InvalidKind() => Results.BadRequest(new { error = "Hazırlama yazıcı türü RECEIPT veya LABEL olmalıdır.", code = "INVALID_PREPARATION_PRINTER_KIND" });

    /// <summary>
    /// A null id means the columns are being cleared, so there is no printer to check.
    /// </summary>
    private static async Task<bool> IsAssignableAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string? id, string kind, CancellationToken ct)
    {
        if (id is null) return true;
        // A receipt printer must belong to the exact branch, be active and not deleted, and have
        // an eligible primary or extra role.
        var receiptPrinterQuery =
            "SELECT COUNT(*) FROM printer_profiles pp WHERE pp.id=@Id AND pp.tenant_id=@TenantId AND pp.branch_id=@BranchId AND pp.is_active AND pp.deleted_at IS NULL AND " +
            PreparationEligibleSql("pp");
        var sql = kind == "LABEL"
            ? "SELECT COUNT(*) FROM label_printer_profiles WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND is_active=1 AND deleted_at IS NULL"
            : receiptPrinterQuery;
        // Only a count of exactly one passes, so a missing, inactive, foreign-tenant or ineligible
        // printer yields false.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new { Id = id, scope.TenantId, scope.BranchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)) == 1;
    }

    private static IResult InvalidPrinter() => Results.BadRequest(new { error = "Yalnızca aktif hazırlama yazıcıları atanabilir.", code = "INVALID_PREPARATION_PRINTER" });
}
