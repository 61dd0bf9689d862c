/*
 * Serves the point-of-sale quick-products panel over HTTP: per-scope settings (enabled flag,
 * lookback days, item limit), per-terminal pin and hide states, and a ranked tile list built from
 * recent branch sales. Each handler first turns the caller's claims into an actor and resolves the
 * layout scope with PosShortcutLayoutScope.ResolveAsync, then reads or writes under that scope.
 * The writing handlers do their change and an audit row through
 * PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync inside one transaction, committing
 * only after both. The list handler loads settings, pins and sales, lets PosQuickProductRules.Rank
 * order them, then loads tile details for the ranked ids and attaches resolved images in rank
 * order.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Pos;

public static class PosQuickProductEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapPosQuickProductEndpoints(this IEndpointRouteBuilder app)
    {
        // Reading routes need the product.view policy, while every route that changes settings or
        // pins needs product.manage.
        app.MapGet("/pos/quick-products", GetQuickProductsAsync).RequireAuthorization("product.view");
        app.MapGet("/pos/quick-products/settings", GetSettingsAsync).RequireAuthorization("product.view");
        app.MapPut("/pos/quick-products/settings", SaveSettingsAsync).RequireAuthorization("product.manage");
        app.MapPut("/pos/quick-products/pins/{productId}", SetPinAsync).RequireAuthorization("product.manage");
        app.MapDelete("/pos/quick-products/pins/{productId}", ClearPinAsync).RequireAuthorization("product.manage");
        return app;
    }

    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The resolved layout scope can carry a different terminal id from the actor;
        // ToSettingsResponse compares the two to set readOnly.
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        // A null transaction is passed because this handler only reads.
        var settings = await PosQuickProductStore.LoadSettingsAsync(conn, null, scope, ct);
        return Results.Ok(ToSettingsResponse(settings, actor, scope));
    }

    private static async Task<IResult> SaveSettingsAsync(
        SavePosQuickProductSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        // Existing settings are loaded so that any field left null in the request keeps its stored
        // value; for example, a body with only ItemLimit = 12 keeps Enabled and LookbackDays as
        // they are.
        var existing = await PosQuickProductStore.LoadSettingsAsync(conn, null, scope, ct);
        var lookbackDays = request.LookbackDays ?? existing.LookbackDays;
        if (lookbackDays is < PosQuickProductRules.MinLookbackDays or > PosQuickProductRules.MaxLookbackDays)
            return Results.BadRequest(new { error = "Gün sayısı 1 ile 365 arasında olmalıdır.", code = "INVALID_QUICK_PRODUCTS_LOOKBACK_DAYS" });

        var itemLimit = request.ItemLimit ?? existing.ItemLimit;
        if (itemLimit is < PosQuickProductRules.MinItemLimit or > PosQuickProductRules.MaxItemLimit)
            return Results.BadRequest(new { error = "Ürün sayısı 4 ile 96 arasında olmalıdır.", code = "INVALID_QUICK_PRODUCTS_ITEM_LIMIT" });

        var next = new PosQuickProductSettingsRow
        {
            Enabled = request.Enabled ?? existing.Enabled,
            LookbackDays = lookbackDays,
            ItemLimit = itemLimit
        };
        // The transaction starts only after both range checks pass, so a rejected request writes
        // nothing.
        using var tx = conn.BeginTransaction();
        await PosQuickProductStore.UpsertSettingsAsync(conn, tx, scope, next, now, ct);
        // The audit row stores the old and new setting triplets and uses the scope's terminal id
        // as the entity key.
        await PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync(
            conn,
            tx,
            dialect,
            actor,
            "pos.quick_products.settings",
            "PosQuickProductSettings",
            scope.TerminalId,
            new { existing.Enabled, existing.LookbackDays, existing.ItemLimit },
            new { next.Enabled, next.LookbackDays, next.ItemLimit },
            now,
            ct);
        tx.Commit();
        // The response is built from the values just written, not read back from the database.
        return Results.Ok(ToSettingsResponse(next, actor, scope));
    }

    private static async Task<IResult> GetQuickProductsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ProductImageCatalogIndex catalogIndex,
        LocalProductImageIndex localImageIndex,
        ProductImageResolver imageResolver,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        var settings = await PosQuickProductStore.LoadSettingsAsync(conn, null, scope, ct);
        // When disabled, pins and sales are never queried and the response keeps the enabled
        // shape's property names with empty lists.
        if (!settings.Enabled)
            return Results.Ok(new
            {
                enabled = false,
                settings.LookbackDays,
                settings.ItemLimit,
                items = Array.Empty<PosQuickProductTileRow>(),
                pinned = Array.Empty<object>()
            });

        var pins = await PosQuickProductStore.LoadPinsAsync(conn, null, scope, ct);
        // The sales window starts LookbackDays before the current UTC time; with 30, only sales
        // completed in the last 30 days count.
        var from = clock.GetUtcNow().AddDays(-settings.LookbackDays);
        // Sales are totalled for the whole tenant and branch, while pins come from the
        // terminal-level layout scope.
        var sales = await LoadBranchSalesAsync(conn, dialect, actor.TenantId, actor.BranchId, from, ct);
        var ranked = PosQuickProductRules.Rank(pins, sales, (int)settings.ItemLimit);
        var ids = ranked.Select(r => r.ProductId).ToArray();
        // Tile details are fetched only for the ranked ids; a product that fails the active and
        // not-deleted filter there has no tile and is skipped in the loop below.
        var tiles = await LoadTilesAsync(conn, scope, ids, ct);

        // Both image indexes must be loaded before the resolver is called inside the loop.
        await catalogIndex.EnsureLoadedAsync(ct);
        await localImageIndex.EnsureLoadedAsync(ct);
        var items = new List<PosQuickProductTileRow>(ranked.Count);
        foreach (var row in ranked)
        {
            if (!tiles.TryGetValue(row.ProductId, out var tile))
                continue;
            tile.Pinned = row.Pinned;
            tile.SalesScore = row.Score;
            // SortOrder follows the position among kept tiles, not the ranked position, so skipped
            // products leave no gaps: ranked A, B, C with B missing gives A = 10 and C = 20.
            tile.SortOrder = (items.Count + 1) * 10;
            // The shortcut image from pos_shortcuts is passed ahead of the product's own image,
            // together with the name.
            var resolved = imageResolver.ResolveShortcutImage(tile.ImagePath, tile.ProductImagePath, tile.Name);
            tile.ResolvedImagePath = resolved.Path;
            tile.ImageSource = resolved.Source;
            items.Add(tile);
        }

        return Results.Ok(new
        {
            enabled = true,
            settings.LookbackDays,
            settings.ItemLimit,
            items,
            pinned = pins
                .Where(p => p.State == PosQuickProductRules.Hidden && p.Name is not null)
                .Select(p => new { id = p.ProductId, name = p.Name })
                .ToArray()
        });
    }

    private static async Task<IResult> SetPinAsync(
        string productId,
        SetPosQuickProductPinRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The state is trimmed and upper-cased, so " pinned " becomes PINNED; a null state stays
        // null and fails the check below.
        string? state = request.State?.Trim().ToUpperInvariant();
        if (state is not (PosQuickProductRules.Pinned or PosQuickProductRules.Hidden))
            return Results.BadRequest(new
            {
                error = "Durum 'PINNED' (sabitle) veya 'HIDDEN' (gizle) olmalıdır.",
                code = "INVALID_QUICK_PRODUCT_PIN_STATE"
            });
        // The product id must be exactly 26 ASCII letters or digits before any database work.
        if (!IsPersistedId(productId))
            return Results.BadRequest(new { error = "Ürün kimliği geçersiz.", code = "INVALID_PRODUCT_ID" });

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        // The product must belong to the tenant, be active and not deleted; the check runs inside
        // the transaction.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM products
 WHERE id=@ProductId AND tenant_id=@TenantId AND is_active=1 AND deleted_at IS NULL",
            new { ProductId = productId, scope.TenantId }, transaction: tx, cancellationToken: ct));
        if (exists == 0)
        {
            // The transaction is rolled back explicitly before returning 404.
            tx.Rollback();
            return Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" });
        }

        var previous = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT state FROM pos_quick_product_pins
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND product_id=@ProductId",
            new
            {
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                ProductId = productId
            }, tx, cancellationToken: ct));
        long sortOrder;
        // An entry that is already PINNED keeps its stored sort_order whatever the new state is. A
        // new pin goes after the scope's highest pinned sort_order plus 10, so with pins at 10 and
        // 20 it gets 30, and with none it gets 10. Every other case stores 0.
        if (previous == PosQuickProductRules.Pinned)
            sortOrder = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT sort_order FROM pos_quick_product_pins
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND product_id=@ProductId",
                new
                {
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    TerminalId = scope.TerminalId,
                    ProductId = productId
                }, tx, cancellationToken: ct));
        else if (state == PosQuickProductRules.Pinned)
            sortOrder = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                $@"SELECT {dialect.AsLong("MAX(sort_order)")} FROM pos_quick_product_pins
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND state='PINNED'",
                new
                {
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    TerminalId = scope.TerminalId
                }, tx, cancellationToken: ct)) ?? 0) + 10;
        else
            sortOrder = 0;

        // The upsert is keyed on tenant, branch, terminal and product; on conflict only state,
        // sort_order and updated_at change, so the row keeps its first id and created_at.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO pos_quick_product_pins
 (id, tenant_id, branch_id, terminal_id, product_id, state, sort_order, created_at, updated_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @State, @SortOrder, @Now, @Now)
ON CONFLICT (tenant_id, branch_id, terminal_id, product_id)
DO UPDATE SET state=EXCLUDED.state, sort_order=EXCLUDED.sort_order, updated_at=EXCLUDED.updated_at",
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                ProductId = productId,
                State = state,
                SortOrder = sortOrder,
                Now = now
            }, tx, cancellationToken: ct));
        // The audit's before value is null when no pin row existed, and the entity key is the
        // product id while the terminal id goes into the after value.
        await PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync(
            conn,
            tx,
            dialect,
            actor,
            "pos.quick_products.pin",
            "PosQuickProductPin",
            productId,
            previous is null ? null : new { previous },
            new { state, scope.TerminalId },
            now,
            ct);
        tx.Commit();
        return Results.Ok(new { productId, state, sortOrder });
    }

    private static async Task<IResult> ClearPinAsync(
        string productId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Unlike pinning, clearing does not check that the product exists.
        if (!IsPersistedId(productId))
            return Results.BadRequest(new { error = "Ürün kimliği geçersiz.", code = "INVALID_PRODUCT_ID" });
        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        // One key object is shared by the lookup and the delete so both target the same row.
        var key = new
        {
            TenantId = scope.TenantId,
            BranchId = scope.BranchId,
            TerminalId = scope.TerminalId,
            ProductId = productId
        };
        var previous = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT state FROM pos_quick_product_pins
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND product_id=@ProductId",
            key, tx, cancellationToken: ct));
        // With no existing row, nothing is deleted and no audit is written, yet the empty
        // transaction is committed and 204 is still returned, so repeated calls give the same
        // result.
        if (previous is not null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM pos_quick_product_pins
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND product_id=@ProductId",
                key, tx, cancellationToken: ct));
            await PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync(
                conn,
                tx,
                dialect,
                actor,
                "pos.quick_products.unpin",
                "PosQuickProductPin",
                productId,
                new { previous },
                null,
                now,
                ct);
        }

        tx.Commit();
        return Results.NoContent();
    }

    /// <summary>
    /// Totals each product's sales in the branch since fromUtc, net of returns. Return lines are
    /// grouped per original sale line before the join, so a sale line matches at most one
    /// aggregated row and is not duplicated. NetQuantity and NetAmount subtract returned quantity
    /// and amount; SaleCount counts distinct sales whose line still has a positive net quantity, so
    /// a line of 3 with 3 returned adds 0 quantity and no sale. Refunded sales are included with
    /// their returns subtracted, ingredient products are left out and a null product_role counts as
    /// SALE.
    /// </summary>
    private static async Task<IReadOnlyList<PosQuickProductSalesRow>> LoadBranchSalesAsync(
        IDbConnection conn,
        SqlDialect dialect,
        string tenantId,
        string branchId,
        DateTimeOffset fromUtc,
        CancellationToken ct)
        => await conn.QueryListSafeAsync<PosQuickProductSalesRow>(new CommandDefinition($@"SELECT sl.product_id AS ""ProductId"",
       p.name AS ""Name"",
       p.unit AS ""Unit"",
       p.is_weighted AS ""IsWeighted"",
       COALESCE({dialect.AsLong("SUM(sl.quantity - COALESCE(rl.ReturnedQty, 0))")}, 0) AS ""NetQuantity"",
       COUNT(DISTINCT CASE WHEN sl.quantity - COALESCE(rl.ReturnedQty, 0) > 0 THEN s.id END) AS ""SaleCount"",
       COALESCE({dialect.AsLong("SUM(sl.line_total - COALESCE(rl.ReturnedAmount, 0))")}, 0) AS ""NetAmount""
  FROM sale_lines sl
  JOIN sales s ON s.id = sl.sale_id
  JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
  LEFT JOIN (
      SELECT original_sale_line_id, SUM(returned_quantity) AS ReturnedQty, SUM(total_amount) AS ReturnedAmount
        FROM return_lines
       GROUP BY original_sale_line_id
  ) rl ON rl.original_sale_line_id = sl.id
 WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
   AND s.completed_at >= @FromUtc
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')
   AND p.is_active=1 AND p.deleted_at IS NULL
   AND COALESCE(p.product_role, 'SALE') <> 'INGREDIENT'
 GROUP BY sl.product_id, p.name, p.unit, p.is_weighted",
            new { TenantId = tenantId, BranchId = branchId, FromUtc = fromUtc },
            cancellationToken: ct));

    /// <summary>
    /// Builds tile rows for the given product ids, keyed by product id with ordinal comparison,
    /// merging product data with this terminal's shortcut settings.
    /// </summary>
    private static async Task<Dictionary<string, PosQuickProductTileRow>> LoadTilesAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        IReadOnlyList<string> productIds,
        CancellationToken ct)
    {
        var result = new Dictionary<string, PosQuickProductTileRow>(StringComparer.Ordinal);
        // An empty id list returns at once and runs no query with an empty IN list.
        if (productIds.Count == 0)
            return result;

        // The sale price prefers an undeleted branch price over the product price; the barcode is
        // the primary one, or else the earliest created; stock is summed over snapshots for the
        // scope's branch and warehouse, defaulting to 0.
        var rows = await conn.QueryListSafeAsync<PosQuickProductTileRow>(new CommandDefinition(
            @"SELECT p.id AS ""Id"",
       p.image_path AS ""ProductImagePath"",
       (SELECT pb.barcode FROM product_barcodes pb
          WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
          ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS ""PrimaryBarcode"",
       p.name AS ""Name"",
       p.unit AS ""Unit"",
       p.is_weighted AS ""IsWeighted"",
       CASE WHEN EXISTS (SELECT 1 FROM product_variants hv
                         WHERE hv.tenant_id=p.tenant_id AND hv.product_id=p.id
                           AND hv.deleted_at IS NULL AND hv.is_active=1) THEN 1 ELSE 0 END AS ""HasVariants"",
       p.scale_plu AS ""ScalePlu"",
       p.tax_mode AS ""TaxMode"",
       p.purchase_price AS ""PurchasePrice"",
       COALESCE(bp.sale_price, p.sale_price) AS ""SalePrice"",
       p.second_sale_price AS ""SecondSalePrice"",
       p.vat_rate_bp AS ""VatRateBp"",
       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                  WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id
                    AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS ""StockQuantity""
  FROM products p
  LEFT JOIN branch_prices bp
    ON bp.product_id=p.id
   AND bp.tenant_id=p.tenant_id
   AND bp.branch_id=@BranchId
   AND bp.deleted_at IS NULL
 WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.is_active=1 AND p.deleted_at IS NULL",
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.WarehouseId,
                Ids = productIds
            }, cancellationToken: ct));

        // Shortcuts are read only for this terminal and ordered by sort_order then id, which
        // decides which shortcut wins below.
        var shortcuts = await conn.QueryListSafeAsync<PosQuickProductShortcutRow>(new CommandDefinition(
            @"SELECT id AS ""ShortcutId"", product_id AS ""ProductId"", color AS ""Color"", image_path AS ""ImagePath""
  FROM pos_shortcuts
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
   AND is_active=1 AND product_id IN @Ids
 ORDER BY sort_order, id",
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                Ids = productIds
            }, cancellationToken: ct));
        var shortcutsByProduct = new Dictionary<string, PosQuickProductShortcutRow>(StringComparer.Ordinal);
        foreach (var shortcut in shortcuts)
            shortcutsByProduct.TryAdd(shortcut.ProductId, shortcut);
        foreach (var row in rows)
        {
            if (shortcutsByProduct.TryGetValue(row.Id, out var shortcut))
            {
                row.ShortcutId = shortcut.ShortcutId;
                row.Color = shortcut.Color;
                row.ImagePath = shortcut.ImagePath;
            }
            else
            {
                // Products without a shortcut get a synthetic id of the form quick: plus the
                // product id, and Color and ImagePath stay at the row's defaults.
                row.ShortcutId = $"quick:{row.Id}";
            }

            result[row.Id] = row;
        }

        return result;
    }


    /// <summary>
    /// readOnly is true when the actor's terminal id differs, by ordinal comparison, from the
    /// resolved layout scope's terminal id.
    /// </summary>
    private static object ToSettingsResponse(
        PosQuickProductSettingsRow settings,
        AuthenticatedScope actor,
        AuthenticatedScope layoutScope)
        => new
        {
            settings.Enabled,
            settings.LookbackDays,
            settings.ItemLimit,
            readOnly = !string.Equals(actor.TerminalId, layoutScope.TerminalId, StringComparison.Ordinal)
        };

    /// <summary>
    /// A null value fails the property pattern and returns false, as does any non-ASCII or
    /// punctuation character.
    /// </summary>
    private static bool IsPersistedId(string value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);
}
