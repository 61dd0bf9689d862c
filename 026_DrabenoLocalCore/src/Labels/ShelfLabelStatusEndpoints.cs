/*
 * Serves two authenticated back-office endpoints over shelf-label status rows: a filtered listing
 * and a bulk print request. The listing builds its WHERE conditions and Dapper parameters side by
 * side from the caller's tenant and branch scope, the optional filter and an optional category,
 * then reshapes each joined row into a JSON item. Bulk print turns the selected product ids into
 * label job items with quantity 1, passes them with the Idempotency-Key header to
 * LabelPrintJobService, and maps its error codes to HTTP results.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Primitives;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Fiyatı değişen ürünlerin raf etiketi takibi. Veri `shelf_label_status` tablosunda.
/// Liste filtreleri: 'unprinted' / 'today' / 'last7days' / 'all'; varsayılan 'unprinted'.
/// Toplu yazdırma LabelPrintJobService.CreateJobAsync'ı kullanır.
/// </summary>
public static class ShelfLabelStatusEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapShelfLabelStatusEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/shelf-label-status", ListAsync).RequireAuthorization();
        app.MapPost("/backoffice/shelf-label-status/bulk-print", BulkPrintAsync).RequireAuthorization();
        return app;
    }

    private static async Task<IResult> ListAsync(
        string? filter, string? categoryId,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Tenant and branch conditions are always present, so every filter below only narrows
        // results within the caller's scope.
        var where = new List<string> { "s.tenant_id=@TenantId", "s.branch_id=@BranchId" };
        var p = new DynamicParameters();
        p.Add("TenantId", scope.TenantId);
        p.Add("BranchId", scope.BranchId);
        // Filters: "today" compares against midnight of the current UTC day (a call at 14:30 UTC
        // gives that day's 00:00:00Z), "last7days" against exactly seven days before now, null or
        // empty falls back to "unprinted", "all" adds nothing, and any other value returns 400
        // INVALID_FILTER.
        switch (filter)
        {
            case "today":
                where.Add("s.price_changed_at >= " + dialect.TimestampFromText("@Since"));
                p.Add("Since", now.Date.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                break;
            case "last7days":
                where.Add("s.price_changed_at >= " + dialect.TimestampFromText("@Since"));
                p.Add("Since", now.AddDays(-7).ToString("yyyy-MM-ddTHH:mm:ssZ"));
                break;
            case "unprinted" or null or "":
                where.Add("s.label_required=@LabelRequired");
                p.Add("LabelRequired", true);
                break;
            case "all":
                break;
            default:
                return Results.BadRequest(new { message = "Geçersiz filtre.", code = "INVALID_FILTER" });
        }
        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            where.Add("p.category_id=@CategoryId");
            p.Add("CategoryId", categoryId);
        }

        using var conn = factory.Create();
        conn.Open();
        // Conditions are joined with AND, and user values enter only through parameters. The
        // barcode subquery prefers a primary barcode and otherwise takes the oldest non-deleted
        // one. Results are newest price change first, capped at 500 rows.
        var rows = await conn.QueryAsync<ShelfLabelStatusRow>(new CommandDefinition(
            "SELECT s.id AS \"Id\", s.product_id AS \"ProductId\", p.name AS \"ProductName\",\r\n" +
            "       (SELECT pb.barcode FROM product_barcodes pb\r\n" +
            "          WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL\r\n" +
            "          ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS \"PrimaryBarcode\",\r\n" +
            "       c.name AS \"CategoryName\", s.previous_price AS \"PreviousPrice\", s.current_price AS \"CurrentPrice\",\r\n" +
            "       s.price_changed_at AS \"PriceChangedAt\", s.changed_by AS \"ChangedBy\", s.label_required AS \"LabelRequired\",\r\n" +
            "       s.last_printed_at AS \"LastPrintedAt\", s.last_print_job_id AS \"LastPrintJobId\"\r\n" +
            "  FROM shelf_label_status s\r\n" +
            "  JOIN products p ON p.id=s.product_id AND p.tenant_id=s.tenant_id\r\n" +
            "  LEFT JOIN categories c ON c.id=p.category_id AND c.tenant_id=p.tenant_id AND c.deleted_at IS NULL\r\n" +
            $" WHERE {string.Join(" AND ", where)}\r\n" +
            " ORDER BY s.price_changed_at DESC\r\n LIMIT 500",
            p, cancellationToken: ct));

        // Anonymous objects give camelCase JSON names; CategoryName and PrimaryBarcode may be null
        // when the left join or subquery finds nothing.
        return Results.Ok(new
        {
            items = rows.Select(r => new
            {
                id = r.Id,
                productId = r.ProductId,
                productName = r.ProductName,
                primaryBarcode = r.PrimaryBarcode,
                categoryName = r.CategoryName,
                previousPrice = r.PreviousPrice,
                currentPrice = r.CurrentPrice,
                priceChangedAt = r.PriceChangedAt,
                changedBy = r.ChangedBy,
                labelRequired = r.LabelRequired,
                lastPrintedAt = r.LastPrintedAt,
                lastPrintJobId = r.LastPrintJobId,
            }),
        });
    }

    private static async Task<IResult> BulkPrintAsync(
        BulkPrintShelfLabelsRequest request, HttpContext http, LabelPrintJobService jobService, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // The header's presence is not checked; with several values, StringValues.ToString joins
        // them with commas.
        http.Request.Headers.TryGetValue("Idempotency-Key", out StringValues keyValue);
        string? key = keyValue.ToString();
        // An empty selection is rejected here, before the job service is called.
        if (request.ProductIds.Count == 0) return Results.BadRequest(new { message = "En az bir ürün seçilmelidir.", code = "NO_ITEMS" });
        // Each product id becomes one item with quantity 1, and the job is tagged
        // SHELF_PRICE_UPDATE.
        var jobRequest = new CreateLabelPrintJobRequest(
            request.TemplateId, request.PrinterProfileId, "SHELF_PRICE_UPDATE",
            request.ProductIds.Select(id => new CreateLabelPrintJobItemRequest(id, 1)).ToList(),
            PrinterKind: request.PrinterKind);
        var (jobId, isNew, error, code) = await jobService.CreateJobAsync(scope, jobRequest, key, ct);
        // Only the three not-found codes map to 404; every other service error becomes 400 with
        // the same message and code.
        if (error is not null)
            return code is "LABEL_TEMPLATE_NOT_FOUND" or "LABEL_PRINTER_NOT_FOUND" or "RECEIPT_PRINTER_NOT_FOUND"
                ? Results.NotFound(new { message = error, code })
                : Results.BadRequest(new { message = error, code });
        // isNew comes from the service and lets callers tell a new job from one returned for a
        // repeated key.
        return Results.Ok(new { jobId, isNew });
    }
}

/// <summary>
/// Dapper fills this by property name from the quoted aliases in ListAsync, so renaming a property
/// requires changing its alias too.
/// </summary>
internal sealed class ShelfLabelStatusRow
{
    public string Id { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? PrimaryBarcode { get; set; }
    public string? CategoryName { get; set; }
    /// <summary>
    /// Prices are mapped as whole integers (long), not decimals.
    /// </summary>
    public long PreviousPrice { get; set; }
    public long CurrentPrice { get; set; }
    public string PriceChangedAt { get; set; } = string.Empty;
    public string ChangedBy { get; set; } = string.Empty;
    public bool LabelRequired { get; set; }
    public string? LastPrintedAt { get; set; }
    public string? LastPrintJobId { get; set; }
}
