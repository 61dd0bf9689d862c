/*
 * Maps the back-office and setup HTTP endpoints for sector templates (starter packs): list,
 * preview, import, import history, an anonymous setup list, demo status and removal. Authenticated
 * handlers take the tenant from AuthenticatedScope.From(user). Each handler then either calls a
 * dedicated service or queries starter_pack_applications and starter_pack_items directly through
 * Dapper. The catalog supplies the template definitions and manifest, while the database holds
 * each tenant's application state. The two views are joined by template id (pack_key).
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Scale.PriceLabel;

namespace Drabeno.LocalCore.SectorTemplates;

public static class SectorTemplateEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers every route on the given builder. Each route has its own authorization policy,
    /// except /setup/starter-packs, which allows anonymous access.
    /// </summary>
    public static void MapSectorTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(
                "/backoffice/sector-templates",
                async (ClaimsPrincipal user, SectorTemplateCatalog catalog, IDbConnectionFactory factory, CancellationToken ct) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    IReadOnlyList<SectorTemplateResolved> resolved = await catalog.ListAsync(ct);
                    using var conn = factory.Create();
                    conn.Open();

                    var items = new List<SectorTemplateListItem>();
                    // Runs one status query per catalog entry. The query takes the tenant's most
                    // recent application row by created_at, and a null result means the pack was
                    // never applied.
                    foreach (var (entry, template, _) in resolved)
                    {
                        // Bu tenant daha önce bu paketi uyguladıysa "Teslim Alındı" işaretlenir.
                        var delivered = await conn.ExecuteScalarAsync<string?>(
                            new CommandDefinition(
                                "SELECT status FROM starter_pack_applications\r\n WHERE tenant_id=@TenantId AND pack_key=@PackKey\r\n ORDER BY created_at DESC LIMIT 1",
                                new { TenantId = scope.TenantId, PackKey = entry.TemplateId },
                                cancellationToken: ct));
                        // Kullanımdan kalkan paketler, daha önce uygulanmadıysa listede gizlenir.
                        if (entry.Deprecated && delivered == null)
                        {
                            // A deprecated pack stays visible only for tenants that already have
                            // an application row for it, whatever that row's status.
                            continue;
                        }
                        // The shortcut count is the number of products with CreateShortcut set, so
                        // 12 products with 3 flagged gives 3. A null image list counts as 0.
                        // Delivered is true whenever any latest status exists, and the raw status
                        // string is passed alongside it.
                        items.Add(new SectorTemplateListItem(
                            entry.TemplateId,
                            entry.DisplayName,
                            entry.Sector,
                            entry.TemplateVersion,
                            template.Products.Count,
                            template.Categories.Count,
                            template.Products.Count(p => p.CreateShortcut),
                            template.Images?.Count ?? 0,
                            delivered != null,
                            delivered,
                            entry.ResolvedKind
                        ));
                    }
                    return Results.Ok(items);
                })
            .RequireAuthorization("product.view");

        app.MapGet(
                "/backoffice/sector-templates/{templateId}/preview",
                async (string templateId, ClaimsPrincipal user, SectorTemplatePreviewService previewService, CancellationToken ct) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    var response = await previewService.PreviewAsync(templateId, scope, ct);
                    // The preview service returns null for an unknown template id, and that case
                    // becomes a 404 with a machine-readable code.
                    if (response is null)
                    {
                        return Results.NotFound(new { error = "Şablon bulunamadı.", code = "TEMPLATE_NOT_FOUND" });
                    }
                    return Results.Ok(response);
                })
            .RequireAuthorization("product.view");

        app.MapPost(
                "/backoffice/sector-templates/{templateId}/import",
                async (
                    string templateId,
                    SectorTemplateImportRequest? request,
                    ClaimsPrincipal user,
                    SectorTemplateImportService importService,
                    CancellationToken ct
                ) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    var outcome = await importService.ImportAsync(templateId, request, scope, ct);
                    // The import service decides the HTTP result itself, including its errors. The
                    // request body is nullable, so a POST with no body still reaches the service.
                    return outcome.Result;
                })
            .RequireAuthorization("product.manage");

        app.MapGet(
                "/backoffice/sector-template-imports",
                async (ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    using var conn = factory.Create();
                    conn.Open();
                    // Column aliases match the SectorTemplateImportHistoryItem property names so
                    // Dapper can map the rows. Timestamps are rendered to text through the
                    // dialect, and the newest application comes first.
                    var sql = $@"SELECT
    id AS ApplicationId, pack_key AS TemplateId, pack_version AS TemplateVersion, status AS Status,
    {dialect.TimestampAsText("started_at")} AS StartedAt, {dialect.TimestampAsText("completed_at")} AS CompletedAt,
    categories_created AS CategoriesCreated, categories_skipped AS CategoriesSkipped,
    products_created AS ProductsCreated, products_skipped AS ProductsSkipped,
    shortcuts_created AS ShortcutsCreated, shortcuts_skipped AS ShortcutsSkipped,
    images_copied AS ImagesCopied, warnings_count AS WarningsCount, errors_count AS ErrorsCount,
    error_message AS ErrorMessage
 FROM starter_pack_applications
 WHERE tenant_id=@TenantId
 ORDER BY created_at DESC";
                    var rows = await conn.QueryAsync<SectorTemplateImportHistoryItem>(
                        new CommandDefinition(sql, new { TenantId = scope.TenantId }, cancellationToken: ct));
                    return Results.Ok(rows);
                })
            .RequireAuthorization("product.view");

        // Kurulum sihirbazı ilk girişten önce de "hazır paket seç" adımı göstermek
        // için var olduğundan bu uç auth gerektirmiyor; yalnızca gerçekten gösterilmeye
        // değer olanları (Deprecated != true) döndürür.
        app.MapGet(
                "/setup/starter-packs",
                async (string? sector, SectorTemplateCatalog catalog, CancellationToken ct) =>
                {
                    IReadOnlyList<SectorTemplateResolved> resolved = await catalog.ListAsync(ct);
                    // A null or whitespace sector means no filter. Otherwise the trimmed value
                    // must match exactly and case-sensitively, so " bakery " matches "bakery" but
                    // "Bakery" does not.
                    var filter = string.IsNullOrWhiteSpace(sector) ? null : sector.Trim();
                    var items = resolved
                        .Where(r => !r.Entry.Deprecated)
                        .Where(r => filter is null || string.Equals(r.Entry.Sector, filter, StringComparison.Ordinal))
                        .Select(r => new StarterPackSummary(
                            r.Entry.TemplateId, r.Entry.DisplayName, r.Entry.ResolvedKind, r.Entry.Sector,
                            r.Entry.TemplateVersion, r.Template.Products.Count, r.Template.Categories.Count))
                        .ToList();
                    return Results.Ok(items);
                })
            .AllowAnonymous();

        app.MapGet(
                "/backoffice/sector-templates/demo-status",
                async (ClaimsPrincipal user, SectorTemplateCatalog catalog, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    using var conn = factory.Create();
                    conn.Open();
                    // Only demo-kind applications that completed and have not been marked removed
                    // count toward demo status.
                    var apps = (await conn.QueryAsync<DemoApplicationRow>(
                        new CommandDefinition(
                            "SELECT pack_key AS PackKey, " + dialect.TimestampAsText("completed_at") + @" AS CompletedAt
  FROM starter_pack_applications
 WHERE tenant_id=@TenantId AND pack_kind=@Demo AND status='COMPLETED' AND removed_at IS NULL",
                            new { TenantId = scope.TenantId, Demo = "demo" },
                            cancellationToken: ct))).ToList();

                    // When no demo is applied, the handler returns before reading the manifest or
                    // running any count queries.
                    if (apps.Count == 0)
                    {
                        return Results.Ok(new DemoDataStatusResponse(false, Array.Empty<DemoTemplateStatusItem>()));
                    }

                    var manifest = await catalog.ReadManifestAsync(ct);
                    var result = new List<DemoTemplateStatusItem>();
                    // Grouping by pack key collapses repeated applications of the same pack into
                    // one item. Ordinal ordering keeps the response order stable.
                    foreach (var group in apps.GroupBy(a => a.PackKey, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        // Counts the PRODUCT-type starter_pack_items rows recorded for this tenant
                        // and template. The count is narrowed to int for the response item.
                        var categoryCount = await conn.ExecuteScalarAsync<long>(
                            new CommandDefinition(
                                @"SELECT COUNT(*) FROM starter_pack_items WHERE tenant_id=@TenantId AND template_id=@TemplateId AND item_type='PRODUCT'",
                                new { TenantId = scope.TenantId, TemplateId = group.Key },
                                cancellationToken: ct));

                        // The display name falls back to the raw pack key when the manifest is
                        // missing or does not list the template.
                        var displayName = manifest?.Templates.FirstOrDefault(t => string.Equals(t.TemplateId, group.Key, StringComparison.Ordinal))?.DisplayName
                            ?? group.Key;
                        // Every timestamp is first normalized to one fixed UTC text format, so the
                        // ordinal minimum is the earliest completion. Null values are dropped, and
                        // if none remain, Min yields null.
                        var appliedAt = group.Select(a => NormalizeUtc(a.CompletedAt)).Where(v => v is not null).Min(StringComparer.Ordinal);
                        result.Add(new DemoTemplateStatusItem(group.Key, displayName, (int)categoryCount, appliedAt));
                    }
                    return Results.Ok(new DemoDataStatusResponse(true, result));
                })
            .RequireAuthorization("product.view");

        app.MapPost(
                "/backoffice/sector-templates/{templateId}/remove",
                async (
                    string templateId,
                    ClaimsPrincipal user,
                    SectorTemplateRemoveService removeService,
                    ScaleSyncQueueSignal scaleSignal,
                    CancellationToken ct
                ) =>
                {
                    // Checked before resolving the scope, on top of the tenant.manage policy. A
                    // user who passes the policy but lacks a daily-admin super-admin session gets
                    // a 403.
                    if (!IsDailySuperAdmin(user))
                    {
                        return DailySuperAdminRequired();
                    }

                    var scope = AuthenticatedScope.From(user);
                    var outcome = await removeService.RemoveAsync(templateId, scope, scaleSignal, ct);
                    // A failure result from the remove service takes precedence; otherwise its
                    // response is returned with 200.
                    return outcome.Failure ?? Results.Ok(outcome.Response);
                })
            .RequireAuthorization("tenant.manage");
    }

    /// <summary>
    /// Dapper target for the demo-status query. CompletedAt stays text because the dialect renders
    /// it as a string.
    /// </summary>
    private sealed class DemoApplicationRow
    {
        public string PackKey { get; set; } = string.Empty;
        public string? CompletedAt { get; set; }
    }

    /// <summary>
    /// Turns a stored timestamp into a UTC string with a Z suffix. A value without an offset is
    /// assumed to be UTC, and 10:00 at +03:00 becomes 07:00Z. Blank input gives null, and text that
    /// cannot be parsed is returned unchanged.
    /// </summary>
    private static string? NormalizeUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return value;
        }
        return parsed.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first amr claim is compared with daily_admin, while any one of several role claims
    /// may carry SUPER_ADMIN. Both conditions must hold.
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user)
    {
        return user.FindFirstValue("amr") == "daily_admin"
            && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");
    }

    /// <summary>
    /// Returns 403 with a JSON body holding a user-facing message and a stable code that clients
    /// can match on.
    /// </summary>
    private static IResult DailySuperAdminRequired()
    {
        return Results.Json(
            new
            {
                error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                code = "DAILY_SUPER_ADMIN_REQUIRED"
            },
            statusCode: StatusCodes.Status403Forbidden);
    }
}
