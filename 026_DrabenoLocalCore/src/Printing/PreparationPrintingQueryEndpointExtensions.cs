/*
 * Serves read-only backoffice views of how products are routed to preparation printers. A shared
 * SQL projection works out two things for each product: its own printer assignment and the one it
 * inherits from its category. It grades each of them with status fragments built by the helper
 * methods. The single-product and list endpoints append their own WHERE clause to that projection.
 * The grouped endpoint instead summarises categories with product counts, plus a separate total
 * for uncategorised products. Every query is scoped to the caller's tenant, and the status
 * fragments compare profiles against the caller's branch through @BranchId.
 */
namespace Drabeno.LocalCore.Printing;

using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

public static class PreparationPrintingQueryEndpointExtensions
{
    private static readonly string ProductRoutingSql = $"""
SELECT p.id, p.name,
       (SELECT pb.barcode FROM product_barcodes pb
          WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
          ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "primaryBarcode",
       p.category_id AS "categoryId", c.name AS "categoryName",
       p.preparation_printer_mode AS "mode",
       COALESCE(CAST(p.preparation_printer_profile_id AS TEXT), p.preparation_label_printer_profile_id) AS "printerProfileId",
       CASE WHEN p.preparation_label_printer_profile_id IS NOT NULL THEN 'LABEL'
            WHEN p.preparation_printer_profile_id IS NOT NULL THEN 'RECEIPT' END AS "printerKind",
       -- Kayıtlı yazıcının adı (geçerli olmasa da): ürüne özelde ürünün, mirasta kategorinin yazıcısı — ekran uyarısında ad.
       CASE WHEN p.preparation_printer_mode='inherit' THEN COALESCE(cp.name, clp.name)
            ELSE COALESCE(pp.name, plp.name) END AS "printerName",
       CASE WHEN p.preparation_label_printer_profile_id IS NOT NULL THEN {LabelStatusSql("plp")}
            WHEN p.preparation_printer_profile_id IS NOT NULL THEN {ReceiptStatusSql("pp")} END AS "printerStatus",
       CASE WHEN p.preparation_printer_mode='printer' THEN COALESCE({ValidReceiptNameSql("pp")}, {ValidLabelNameSql("plp")})
            WHEN p.preparation_printer_mode='inherit' THEN COALESCE({ValidReceiptNameSql("cp")}, {ValidLabelNameSql("clp")}) END AS "effectivePrinterName",
       CASE WHEN p.preparation_printer_mode='printer' THEN
                CASE WHEN p.preparation_label_printer_profile_id IS NOT NULL THEN {LabelStatusSql("plp")}
                     WHEN p.preparation_printer_profile_id IS NOT NULL THEN {ReceiptStatusSql("pp")} END
            WHEN p.preparation_printer_mode='inherit' THEN
                CASE WHEN c.preparation_label_printer_profile_id IS NOT NULL THEN {LabelStatusSql("clp")}
                     WHEN c.preparation_printer_profile_id IS NOT NULL THEN {ReceiptStatusSql("cp")} END
            END AS "effectivePrinterStatus",
       CASE WHEN p.preparation_printer_mode='printer' THEN
                CASE WHEN p.preparation_label_printer_profile_id IS NOT NULL THEN 'LABEL' WHEN p.preparation_printer_profile_id IS NOT NULL THEN 'RECEIPT' END
            WHEN p.preparation_printer_mode='inherit' THEN
                CASE WHEN c.preparation_label_printer_profile_id IS NOT NULL THEN 'LABEL' WHEN c.preparation_printer_profile_id IS NOT NULL THEN 'RECEIPT' END
            END AS "effectivePrinterKind",
       CASE WHEN p.preparation_printer_mode='printer' THEN 'product'
            WHEN p.preparation_printer_mode='disabled' THEN 'disabled'
            WHEN cp.id IS NOT NULL OR clp.id IS NOT NULL THEN 'category' ELSE 'none' END AS "routeSource"
  FROM products p
  LEFT JOIN categories c ON c.id=p.category_id
  LEFT JOIN printer_profiles pp ON pp.id=p.preparation_printer_profile_id
  LEFT JOIN label_printer_profiles plp ON plp.id=p.preparation_label_printer_profile_id
  LEFT JOIN printer_profiles cp ON cp.id=c.preparation_printer_profile_id
  LEFT JOIN label_printer_profiles clp ON clp.id=c.preparation_label_printer_profile_id
""";

    /// <summary>
    /// Grades a receipt profile alias, and the first matching branch wins: a deleted profile in
    /// another branch reports 'missing', and 'inactive' is reached only after the branch and
    /// preparation-eligibility checks pass.
    /// </summary>
    private static string ReceiptStatusSql(string a) => $"""
CASE WHEN {a}.id IS NULL OR {a}.deleted_at IS NOT NULL THEN 'missing'
 WHEN {a}.branch_id<>@BranchId THEN 'otherBranch'
 WHEN NOT {PreparationPrintingEndpointExtensions.PreparationEligibleSql(a)} THEN 'notPreparation'
 WHEN {a}.is_active=0 THEN 'inactive' ELSE 'ok' END
""";
    /// <summary>
    /// Works like the receipt grading, except that a label profile with a NULL branch_id counts as
    /// usable in any branch and there is no preparation-eligibility step.
    /// </summary>
    private static string LabelStatusSql(string a) => $"""
CASE WHEN {a}.id IS NULL OR {a}.deleted_at IS NOT NULL THEN 'missing'
 WHEN {a}.branch_id IS NOT NULL AND {a}.branch_id<>@BranchId THEN 'otherBranch'
 WHEN {a}.is_active=0 THEN 'inactive' ELSE 'ok' END
""";
    /// <summary>
    /// Yields the name only for a usable receipt profile and NULL otherwise, so COALESCE can fall
    /// through to the label name; is_active is not checked, so an inactive printer still gets a
    /// name here.
    /// </summary>
    private static string ValidReceiptNameSql(string a) => $"""
CASE WHEN {a}.deleted_at IS NULL AND {a}.branch_id=@BranchId AND {PreparationPrintingEndpointExtensions.PreparationEligibleSql(a)} THEN {a}.name END
""";
    private static string ValidLabelNameSql(string a) => $"""
CASE WHEN {a}.deleted_at IS NULL AND ({a}.branch_id IS NULL OR {a}.branch_id=@BranchId) THEN {a}.name END
""";

    public static IEndpointRouteBuilder MapPreparationPrintingQueryEndpoints(this IEndpointRouteBuilder app)
    {
        // All three routes are GETs behind the product.view policy, and the {id} segment binds to
        // the string id of GetProductAsync.
        app.MapGet("/backoffice/products/{id}/preparation-printer", GetProductAsync).RequireAuthorization("product.view");
        app.MapGet("/backoffice/preparation-routing", GetRoutingAsync).RequireAuthorization("product.view");
        app.MapGet("/backoffice/preparation-routing/grouped", GetGroupedAsync).RequireAuthorization("product.view");
        return app;
    }

    private static async Task<IResult> GetGroupedAsync(HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create(); conn.Open();
        // Categories are LEFT JOINed to products so that an empty category still returns, with
        // productCount 0 and both SUMs 0. The GROUP BY repeats the profile columns next to the
        // names so the status CASE expressions can be selected alongside the aggregates.
        var categories = await conn.QueryAsync(new CommandDefinition(
            @$"SELECT c.id, c.name,
       COALESCE(CAST(c.preparation_printer_profile_id AS TEXT), c.preparation_label_printer_profile_id) AS ""printerProfileId"",
       CASE WHEN c.preparation_label_printer_profile_id IS NOT NULL THEN 'LABEL'
            WHEN c.preparation_printer_profile_id IS NOT NULL THEN 'RECEIPT' END AS ""printerKind"",
       COALESCE(pp.name, lp.name) AS ""printerName"",
       CASE WHEN c.preparation_label_printer_profile_id IS NOT NULL THEN {LabelStatusSql("lp")}
            WHEN c.preparation_printer_profile_id IS NOT NULL THEN {ReceiptStatusSql("pp")} END AS ""printerStatus"",
       COUNT(p.id) AS ""productCount"",
       SUM(CASE WHEN p.preparation_printer_mode='printer' THEN 1 ELSE 0 END) AS ""overrideCount"",
       SUM(CASE WHEN p.preparation_printer_mode='disabled' THEN 1 ELSE 0 END) AS ""disabledCount""
  FROM categories c
  LEFT JOIN products p ON p.category_id=c.id AND p.tenant_id=c.tenant_id AND p.deleted_at IS NULL
  LEFT JOIN printer_profiles pp ON pp.id=c.preparation_printer_profile_id
  LEFT JOIN label_printer_profiles lp ON lp.id=c.preparation_label_printer_profile_id
 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
 GROUP BY c.id, c.name, c.preparation_printer_profile_id, c.preparation_label_printer_profile_id, pp.name, lp.name,
          pp.id, pp.deleted_at, pp.branch_id, pp.role, pp.is_active, lp.id, lp.deleted_at, lp.branch_id, lp.is_active
 ORDER BY c.name",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Uncategorised products are counted separately because the category join cannot reach
        // them; when there are none, COUNT gives 0 while the SUMs over zero rows give NULL.
        var uncategorized = await conn.QuerySingleAsync(new CommandDefinition(
            """
SELECT COUNT(p.id) AS "productCount",
       SUM(CASE WHEN p.preparation_printer_mode='printer' THEN 1 ELSE 0 END) AS "overrideCount",
       SUM(CASE WHEN p.preparation_printer_mode='disabled' THEN 1 ELSE 0 END) AS "disabledCount"
  FROM products p
 WHERE p.tenant_id=@TenantId AND p.category_id IS NULL AND p.deleted_at IS NULL
""",
            new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(new { categories, uncategorized });
    }

    private static async Task<IResult> GetProductAsync(string id, HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create(); conn.Open();
        // Filters by tenant and deleted_at as well as id, so a deleted product or one from another
        // tenant answers 404; QuerySingleOrDefaultAsync throws if more than one row matches.
        dynamic? row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(ProductRoutingSql + " WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return row is null ? Results.NotFound() : Results.Ok(row);
    }

    private static async Task<IResult> GetRoutingAsync(HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create(); conn.Open();
        // Returns at most 5000 products in name order, wrapped in a rows property rather than as a
        // bare array.
        var rows = await conn.QueryAsync(new CommandDefinition(
            ProductRoutingSql + " WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL ORDER BY p.name LIMIT 5000",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { rows });
    }
}
