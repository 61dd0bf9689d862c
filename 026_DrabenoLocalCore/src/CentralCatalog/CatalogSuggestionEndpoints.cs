/*
 * Serves back-office HTTP endpoints for catalog suggestions and catalog enrichment: listing a
 * tenant's suggestions, applying or dismissing one, and triggering enrichment for one product or
 * for the whole tenant. Each handler that touches suggestions takes the tenant from the caller's
 * claims and scopes its queries and updates to it. Listing and applying share one SELECT built by
 * SelectSql and mapped into SuggestionRow. Applying validates the suggested value for its field,
 * then updates the product, marks the suggestion APPLIED, writes an audit row and emits a product
 * event, all in one transaction that is rolled back on any rejection or exception. Enrichment work
 * is delegated to CatalogEnrichmentService, and these handlers only shape its outcome into JSON.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Yerel katalog önerileri: liste, apply, dismiss.
/// Yalnız shape uyumlu alanlar uygulanır.
/// Uygulama = ürün alanını değiştirip ürün olayı üretme + öneriyi APPLIED yapma, tek
/// transaction'da; OCC row_version sayacı yine birebir toplanır.
/// </summary>
public static class CatalogSuggestionEndpoints
{
    /// <summary>
    /// Column aliases match SuggestionRow property names so Dapper can map rows by name. The JOIN
    /// to products supplies ProductName and lets callers filter out deleted products.
    /// </summary>
    private static string SelectSql(SqlDialect dialect) => $$"""
        SELECT s.id AS Id, s.product_id AS ProductId, p.name AS ProductName, s.central_product_id AS CentralProductId,
               s.field AS Field, s.current_value AS CurrentValue, s.suggested_value AS SuggestedValue,
               s.catalog_version AS CatalogVersion, s.status AS Status, {{dialect.TimestampAsText("s.created_at")}} AS CreatedAt
          FROM catalog_suggestions s
          JOIN products p ON p.id = s.product_id
        """;

    /// <summary>
    /// Reading the list needs the product.view policy, and every state-changing route needs
    /// product.manage.
    /// </summary>
    public static IEndpointRouteBuilder MapCatalogSuggestionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/catalog-suggestions", ListAsync).RequireAuthorization("product.view");
        app.MapPost("/backoffice/catalog-suggestions/{id}/apply", ApplyAsync).RequireAuthorization("product.manage");
        app.MapPost("/backoffice/catalog-suggestions/{id}/dismiss", DismissAsync).RequireAuthorization("product.manage");
        app.MapPost("/backoffice/products/{productId}/enrich-from-catalog", EnrichProductAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/backoffice/catalog-enrichment/run", RunEnrichmentAsync).RequireAuthorization("product.manage");
        return app;
    }

    private static async Task<IResult> ListAsync(
        string? productId, string? status, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A blank or missing status defaults to PENDING. Otherwise it is trimmed and upper-cased,
        // so "applied " becomes APPLIED, and the value ALL turns off the status filter in the SQL
        // below.
        string resolvedStatus = string.IsNullOrWhiteSpace(status) ? "PENDING" : status.Trim().ToUpperInvariant();

        using var conn = factory.Create();
        conn.Open();
        // catalog_version is wrapped with the dialect's AsLong so it reads into the long
        // CatalogVersion property. The result is capped at the 500 most recently updated
        // suggestions.
        string sql = SelectSql(dialect).Replace("s.catalog_version AS CatalogVersion", $"{dialect.AsLong("s.catalog_version")} AS CatalogVersion")
            .Replace("s.created_at AS CreatedAt", $"{dialect.TimestampAsText("s.created_at")} AS CreatedAt")
            + """
             WHERE s.tenant_id = @TenantId AND p.deleted_at IS NULL
               AND (@Status = 'ALL' OR s.status = @Status)
               AND (@ProductId IS NULL OR s.product_id = @ProductId)
             ORDER BY s.updated_at DESC
             LIMIT 500
            """;
        // A blank productId is sent as null, which turns off the product filter.
        var rows = (await conn.QueryAsync<SuggestionRow>(new CommandDefinition(sql,
            new { scope.TenantId, Status = resolvedStatus, ProductId = string.IsNullOrWhiteSpace(productId) ? null : productId.Trim() }, cancellationToken: ct))).ToList();
        return Results.Ok(new { items = rows.Select(r => r.ToDto()).ToList() });
    }

    private static async Task<IResult> ApplyAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Every step from the read to the commit runs in this transaction, so a rejected or failed
        // apply leaves both the product and the suggestion unchanged.
        using var tx = conn.BeginTransaction();
        try
        {
            string where = SelectSql(dialect).Replace("s.catalog_version AS CatalogVersion", $"{dialect.AsLong("s.catalog_version")} AS CatalogVersion")
                .Replace("s.created_at AS CreatedAt", $"{dialect.TimestampAsText("s.created_at")} AS CreatedAt")
                + " WHERE s.id = @Id AND s.tenant_id = @TenantId";
            var s = await conn.QuerySingleOrDefaultAsync<SuggestionRow>(new CommandDefinition(where, new { Id = id, scope.TenantId }, transaction: tx, cancellationToken: ct));
            if (s is null) return Rollback(tx, Results.NotFound(new { message = "Öneri bulunamadı.", code = "SUGGESTION_NOT_FOUND" }));
            // Only PENDING suggestions can be applied. An APPLIED or DISMISSED one returns 409,
            // not 404.
            if (s.Status != "PENDING") return Rollback(tx, Results.Conflict(new { message = "Öneri zaten karara bağlanmış.", code = "SUGGESTION_DECIDED" }));

            // Yalnız shape uyumlu alanlar uygulanır: name, vat_rate_bp, unit.
            string col; object value;
            // Each branch validates the suggested text and picks the column. col only ever takes
            // one of these three fixed literals before it is interpolated into the UPDATE below.
            // Any other field value is rejected with 400.
            switch (s.Field)
            {
                case "name":
                    if (string.IsNullOrWhiteSpace(s.SuggestedValue) || s.SuggestedValue.Length > 250)
                        return Rollback(tx, Results.BadRequest(new { message = "Önerilen ad geçersiz.", code = "INVALID_SUGGESTION" }));
                    col = "name"; value = s.SuggestedValue.Trim();
                    break;
                case "vat_rate_bp":
                    // The value is parsed as a plain integer with invariant culture. For example,
                    // "1800" is stored as the number 1800, while "-1", "10001" and "18.0" are
                    // rejected.
                    if (!long.TryParse(s.SuggestedValue, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out long bp) || bp is < 0 or > 10000)
                        return Rollback(tx, Results.BadRequest(new { message = "Önerilen KDV geçersiz.", code = "INVALID_SUGGESTION" }));
                    col = "vat_rate_bp"; value = bp;
                    break;
                case "unit":
                    // Only the listed unit codes are accepted, and the comparison is
                    // case-sensitive, so "kg" is rejected.
                    if (s.SuggestedValue is not ("ADET" or "KG" or "LT" or "MT" or "KOLI"))
                        return Rollback(tx, Results.BadRequest(new { message = "Önerilen birim geçersiz.", code = "INVALID_SUGGESTION" }));
                    col = "unit"; value = s.SuggestedValue;
                    break;
                default:
                    return Rollback(tx, Results.BadRequest(new { message = "Bilinmeyen öneri alanı.", code = "INVALID_SUGGESTION" }));
            }

            // row_version goes up by exactly one per apply. The tenant and deleted_at conditions
            // mean that a deleted product, or one belonging to another tenant, updates zero rows.
            int applied = await conn.ExecuteAsync(new CommandDefinition(
                $"UPDATE products SET {col} = @Value, row_version = row_version + 1, updated_at = @Now WHERE id = @ProductId AND tenant_id = @TenantId AND deleted_at IS NULL",
                new { Value = value, Now = now, ProductId = s.ProductId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            // Zero rows means the product cannot be updated. The transaction is rolled back, so
            // the suggestion stays PENDING.
            if (applied == 0) return Rollback(tx, Results.NotFound(new { message = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));

            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE catalog_suggestions SET status = 'APPLIED', decided_at = @Now, decided_by_user_id = @UserId, updated_at = @Now WHERE id = @Id",
                new { Now = now, UserId = scope.UserId, Id = id }, transaction: tx, cancellationToken: ct));

            // The audit old value is the current value recorded on the suggestion row, not a fresh
            // read of the product. The new value also records the central product id and the
            // catalog version.
            await InsertAuditAsync(conn, tx, dialect, scope, "product.catalog_suggestion.apply", "Product", s.ProductId,
                new { field = s.Field, value = s.CurrentValue }, new { field = s.Field, value = s.SuggestedValue, central = s.CentralProductId, s.CatalogVersion }, now, ct);
            // The product event is written on the same connection and transaction as the product
            // update.
            await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(conn, tx, dialect, scope, s.ProductId, "ProductUpdated", now, ct);
            tx.Commit();
            return Results.Ok(new { applied = true, field = s.Field, value = s.SuggestedValue });
        }
        catch
        {
            // Any exception rolls back the transaction before it is rethrown, so the caller still
            // sees the original error.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> DismissAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The PENDING condition sits inside the single UPDATE. A missing id, another tenant's
        // suggestion and an already decided one therefore all update zero rows and return the same
        // 404.
        int n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE catalog_suggestions SET status = 'DISMISSED', decided_at = @Now, decided_by_user_id = @UserId, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId AND status = 'PENDING'",
            new { Now = clock.GetUtcNow(), UserId = scope.UserId, Id = id, scope.TenantId }, cancellationToken: ct));
        return n == 0 ? Results.NotFound(new { message = "Bekleyen öneri bulunamadı.", code = "SUGGESTION_NOT_FOUND" }) : Results.Ok(new { dismissed = true });
    }

    /// <summary>
    /// Tek ürünü katalogdan zenginleştirir. Sonuç JSON'u:
    /// { status: "matched"|"not_found"|"unavailable", linked, filled, suggested }.
    /// </summary>
    private static async Task<IResult> EnrichProductAsync(
        string productId, ClaimsPrincipal user, CatalogEnrichmentService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var outcome = await service.EnrichProductAsync(scope.TenantId, productId, ct);
        // Unavailable takes precedence. Otherwise a Matched count above zero reports matched, and
        // zero reports not_found.
        string status = outcome.Unavailable ? "unavailable" : outcome.Matched > 0 ? "matched" : "not_found";
        return Results.Ok(new { status, outcome.Linked, outcome.Filled, outcome.Suggested });
    }

    /// <summary>
    /// Tüm tenant için zenginleştirmeyi elle tetikler: önce bağlanmamış ürünleri işler, sonra
    /// zamanlanmış turu bir kez çalıştırır. Sonuç: { status, changes, matched, linked,
    /// filled, suggested, hasMore }; katalog geçici yoksa status = "unavailable".
    /// </summary>
    private static async Task<IResult> RunEnrichmentAsync(CatalogEnrichmentService service, CancellationToken ct)
    {
        // Bağlanabilir yeni ürünleri çek (tur başı 5000).
        var unlinked = await service.EnrichUnlinkedAsync(ct, ignoreWatermark: true, maxProducts: 5000);
        // If the catalog is unavailable during the unlinked pass, the scheduled pass is skipped
        // and all counts are reported as zero.
        if (unlinked.Unavailable)
            return Results.Ok(new { status = "unavailable", changes = 0, matched = 0, linked = 0, filled = 0, suggested = 0 });
        // Counts from both passes are summed, while changes and hasMore come only from the
        // unlinked pass.
        var outcome = await service.RunOnceAsync(ct, 20);
        return Results.Ok(new
        {
            status = "ok",
            changes = unlinked.Changes,
            matched = unlinked.Matched + outcome.Matched,
            linked = unlinked.Linked + outcome.Linked,
            filled = unlinked.Filled + outcome.Filled,
            suggested = unlinked.Suggested + outcome.Suggested,
            unlinked.HasMore,
        });
    }

    /// <summary>
    /// Dapper fills these properties from the aliases in SelectSql, and the string properties start
    /// as empty strings. ToDto copies every field unchanged into the public record.
    /// </summary>
    private sealed class SuggestionRow
    {
        public string Id { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string CentralProductId { get; set; } = "";
        public string Field { get; set; } = "";
        public string CurrentValue { get; set; } = "";
        public string SuggestedValue { get; set; } = "";
        public long CatalogVersion { get; set; }
        public string Status { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public SuggestionDto ToDto() => new(Id, ProductId, ProductName, CentralProductId, Field, CurrentValue, SuggestedValue, CatalogVersion, Status, CreatedAt);
    }

    /// <summary>
    /// This is the item shape returned by the list endpoint. CreatedAt is kept as the text produced
    /// by the dialect's timestamp conversion.
    /// </summary>
    public sealed record SuggestionDto(
        string Id, string ProductId, string ProductName, string CentralProductId, string Field,
        string CurrentValue, string SuggestedValue, long CatalogVersion, string Status, string CreatedAt);

    /// <summary>Tx üzerindeki red: rollback edip sonucu döner.</summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // This lets a validation rejection inside ApplyAsync end the transaction and return its
        // HTTP result directly, without going through the catch block that rethrows.
        tx.Rollback();
        return result;
    }

    private static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string action, string entityType, string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // A null old or new value is stored as SQL null rather than as serialized JSON.
        string? oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        string? newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb in SQL, and other dialects receive it as
        // plain text.
        string oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        string newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The audit id is a ULID generated from the same timestamp that is stored as the row's
        // created_at.
        return conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId, {oldParam}, {newParam}, @Now)
            """,
            new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityType = entityType, EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now },
            transaction: tx, cancellationToken: ct));
    }
}
