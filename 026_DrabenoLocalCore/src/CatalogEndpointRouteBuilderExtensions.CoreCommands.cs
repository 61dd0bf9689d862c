/*
 * Runs catalog write commands for one tenant and branch: switching a product on or off, changing
 * central, variant or branch prices, removing a branch price override, and creating a category.
 * Each method runs on a connection and transaction supplied by the caller. Expected failures come
 * back as a CatalogCoreOutcome holding an error code and a Turkish message, not as exceptions.
 * Product commands use products.row_version for optimistic concurrency, then write an audit entry,
 * and where prices change they record price history and enqueue scale full-sync assignments whose
 * ids are returned in the outcome.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Scale.PriceLabel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Sets or clears a product's active flag under optimistic concurrency. It returns success
    /// without writing anything when the flag already has the requested value.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> SetProductActiveCoreAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string productId,
        bool isActive,
        long expectedVersion,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Placeholder products are rejected before anything is read or written, so they can never
        // be switched on or off.
        if (await OnlinePlaceholderProduct.IsPlaceholderAsync(conn, tx, scope.TenantId, productId, ct))
        {
            return new CatalogCoreOutcome(
                "ONLINE_PLACEHOLDER_READONLY",
                "Online ürün (eşlenmemiş) sistem ürünüdür; değiştirilemez ve silinemez.");
        }

        // The deleted_at filter makes a soft-deleted product look like a missing one. The dialect
        // helper returns the flag as an integer, which is compared against zero below.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Id, long IsActive, long RowVersion)>(
            new CommandDefinition(
                $"""
                SELECT id AS "Id", {dialect.BoolAsInt("is_active")} AS "IsActiveValue", row_version AS "RowVersion"
                  FROM products
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = productId, TenantId = scope.TenantId }, tx, cancellationToken: ct));

        if (row.Id is null)
        {
            return new CatalogCoreOutcome("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
        }

        // The conflict outcome carries the stored version, so a client holding version 6 while the
        // row is at 7 learns the value to retry with.
        if (row.RowVersion != expectedVersion)
        {
            return new CatalogCoreOutcome(
                "ROW_VERSION_CONFLICT",
                "Ürün başka bir kullanıcı tarafından değiştirildi.",
                Version: row.RowVersion);
        }

        var wasActive = row.IsActive != 0;
        // This is a no-op case, for example activating an already active product. It returns the
        // unchanged version and writes no audit entry, event or scale sync.
        if (wasActive == isActive)
        {
            return CatalogCoreOutcome.Ok(productId, row.RowVersion);
        }

        // The UPDATE repeats the version check in its WHERE clause. A writer that commits between
        // the SELECT and this statement leaves zero rows affected, which is reported as a
        // conflict.
        var affected = await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE products
                   SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion AND deleted_at IS NULL
                """,
                new { Id = productId, TenantId = scope.TenantId, IsActive = isActive ? 1 : 0, Now = now, RowVersion = expectedVersion },
                tx, cancellationToken: ct));

        if (affected != 1)
        {
            return new CatalogCoreOutcome("ROW_VERSION_CONFLICT", "Ürün başka bir kullanıcı tarafından değiştirildi.");
        }

        // The audit entry records the version step the update performed, for example expected
        // version 7 before and 8 after.
        await InsertAuditAsync(conn, tx, dialect, scope,
            isActive ? "product.activate" : "product.deactivate", "Product", productId,
            new { IsActive = wasActive, RowVersion = expectedVersion },
            new { IsActive = isActive, RowVersion = expectedVersion + 1 }, now, ct);

        // Activation is published as ProductUpdated and deactivation as ProductDeactivated.
        var version = await EmitProductEventAsync(
            conn, tx, dialect, scope, productId,
            isActive ? "ProductUpdated" : "ProductDeactivated", now, ct);

        var assignments = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(
            conn,
            tx,
            scope.TenantId,
            scope.BranchId,
            new[] { productId },
            scope.UserId,
            now,
            ct);

        // The version from the emitted event is preferred. When the event helper returns null, the
        // result falls back to expectedVersion + 1, the value the UPDATE produced.
        return CatalogCoreOutcome.Ok(productId, version ?? (expectedVersion + 1), assignments);
    }

    /// <summary>
    /// Changes one price of a product or variant at central scope, or the product's sale price for
    /// the caller's branch. It validates the input first, then takes one of three write paths:
    /// branch, variant or base product.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> ChangeProductPriceCoreAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string productId,
        string? variantId,
        string priceScope,
        string priceKind,
        long newPrice,
        long? expectedVersion,
        string defaultSource,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Accepts 0 through 100_000_000_000_000 inclusive. A price of -1, or 100_000_000_000_001,
        // returns INVALID_PRICE before any query runs.
        if (newPrice < 0 || newPrice > 100_000_000_000_000)
        {
            return new CatalogCoreOutcome("INVALID_PRICE", "Fiyat negatif olamaz veya desteklenen aralığı aşamaz.");
        }

        if (!PriceKinds.Contains(priceKind))
        {
            return new CatalogCoreOutcome("UNSUPPORTED_PRICE_KIND", $"Desteklenmeyen fiyat türü: {priceKind}");
        }

        // Unknown scopes reuse the UNSUPPORTED_PRICE_KIND code and differ only in the message.
        if (priceScope is not (PriceScopeCentral or PriceScopeBranch))
        {
            return new CatalogCoreOutcome("UNSUPPORTED_PRICE_KIND", $"Desteklenmeyen fiyat kapsamı: {priceScope}");
        }

        // A null variant is treated as no variant, so the Length checks below can tell product
        // prices from variant prices.
        variantId ??= string.Empty;
        // Branch scope allows only the product-level sale price. A branch purchase price, or any
        // branch variant price, is rejected.
        if (priceScope == PriceScopeBranch &&
            (!string.Equals(priceKind, PatronBulkPriceKindSale, StringComparison.Ordinal) || variantId.Length > 0))
        {
            return new CatalogCoreOutcome(
                "UNSUPPORTED_PRICE_KIND",
                "Şube kapsamında yalnız ürün satış fiyatı değiştirilebilir.");
        }

        if (variantId.Length > 0 && string.Equals(priceKind, "second_sale", StringComparison.Ordinal))
        {
            return new CatalogCoreOutcome("UNSUPPORTED_PRICE_KIND", "Varyantta ikinci satış fiyatı yoktur.");
        }

        // EffectiveSalePrice is the branch override when one exists, otherwise the base price.
        // With base 1000 and branch 900 it is 900; with no live branch row it is 1000.
        var current = await conn.QuerySingleOrDefaultAsync<CatalogPriceCommandRow>(
            new CommandDefinition(
                """
                SELECT p.id AS "Id",
                       p.sale_price AS "BaseSalePrice",
                       p.second_sale_price AS "SecondSalePrice",
                       p.purchase_price AS "PurchasePrice",
                       COALESCE(bp.sale_price, p.sale_price) AS "EffectiveSalePrice",
                       p.row_version AS "RowVersion"
                  FROM products p
                  LEFT JOIN branch_prices bp
                    ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
                """,
                new { ProductId = productId, TenantId = scope.TenantId, BranchId = scope.BranchId },
                tx,
                cancellationToken: ct));
        if (current is null)
        {
            return new CatalogCoreOutcome("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
        }

        // expectedVersion is optional. When it is null the early check is skipped, but the central
        // path below still guards its version bump against the version read here.
        if (expectedVersion is { } expected && current.RowVersion != expected)
        {
            return new CatalogCoreOutcome(
                "ROW_VERSION_CONFLICT",
                "Ürün başka bir kullanıcı tarafından değiştirildi.",
                Version: current.RowVersion);
        }

        // The branch path never touches the products row. It returns the version read above, so a
        // branch price change does not advance the product version.
        if (priceScope == PriceScopeBranch)
        {
            await UpsertBranchPriceAsync(conn, tx, scope, productId, newPrice, now, ct);
            await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, productId, current.EffectiveSalePrice, newPrice, now, ct);

            await InsertAuditAsync(conn, tx, dialect, scope, "product.price.command", "Product", productId,
                new { Price = current.EffectiveSalePrice, BranchId = scope.BranchId, PriceScope = PriceScopeBranch },
                new { Price = newPrice, BranchId = scope.BranchId, PriceScope = PriceScopeBranch }, now, ct);
            await RecordPriceChangeAsync(
                conn, tx, dialect, scope, productId, variantId: string.Empty, PriceScopeBranch, PatronBulkPriceKindSale,
                current.EffectiveSalePrice, newPrice, rowVersion: null, defaultSource, now, ct);

            var assignments = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(
                conn,
                tx,
                scope.TenantId,
                scope.BranchId,
                new[] { productId },
                scope.UserId,
                now,
                ct);
            return CatalogCoreOutcome.Ok(productId, current.RowVersion, assignments);
        }

        long? oldPrice;

        // For a variant, second_sale has already been rejected, so any kind other than sale reads
        // and writes the variant's purchase price. The variant's own row_version is also bumped.
        if (variantId.Length > 0)
        {
            var variant = await conn.QuerySingleOrDefaultAsync<(string? Id, long? SalePrice, long? PurchasePrice)>(
                new CommandDefinition(
                    """
                    SELECT id AS "Id", sale_price AS "SalePrice", purchase_price AS "PurchasePrice"
                      FROM product_variants
                     WHERE id=@VariantId AND product_id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { VariantId = variantId, ProductId = productId, TenantId = scope.TenantId },
                    tx, cancellationToken: ct));
            if (variant.Id is null)
            {
                return new CatalogCoreOutcome("VARIANT_NOT_FOUND", "Varyant bulunamadı.");
            }

            oldPrice = string.Equals(priceKind, PatronBulkPriceKindSale, StringComparison.Ordinal)
                ? variant.SalePrice
                : variant.PurchasePrice;
            var variantSetColumn = string.Equals(priceKind, PatronBulkPriceKindSale, StringComparison.Ordinal)
                ? "sale_price"
                : "purchase_price";

            await conn.ExecuteAsync(
                new CommandDefinition(
                    $"""
                    UPDATE product_variants
                       SET {variantSetColumn}=@NewPrice, updated_at=@Now, row_version=row_version + 1
                     WHERE id=@VariantId AND product_id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { NewPrice = newPrice, Now = now, VariantId = variantId, ProductId = productId, TenantId = scope.TenantId },
                    tx, cancellationToken: ct));
        }
        else
        {
            // Any price kind other than sale and second_sale maps to the purchase price column,
            // both for the old value and for the column to update.
            oldPrice = priceKind switch
            {
                PatronBulkPriceKindSale => current.BaseSalePrice,
                "second_sale" => current.SecondSalePrice,
                _ => current.PurchasePrice,
            };
            var setColumn = priceKind switch
            {
                PatronBulkPriceKindSale => "sale_price",
                "second_sale" => "second_sale_price",
                _ => "purchase_price",
            };

            // This UPDATE has no version condition. Concurrency is enforced by the separate bump
            // that follows, which runs for the variant path as well.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    $"""
                    UPDATE products
                       SET {setColumn}=@NewPrice, updated_at=@Now
                     WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { NewPrice = newPrice, Now = now, ProductId = productId, TenantId = scope.TenantId },
                    tx, cancellationToken: ct));
        }

        // The product version advances for every central change, variant changes included. The
        // bump is guarded by the version read at the start, so a concurrent writer leaves affected
        // at 0.
        var affected = await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE products SET row_version=row_version + 1, updated_at=@Now
                 WHERE id=@ProductId AND tenant_id=@TenantId AND row_version=@RowVersion AND deleted_at IS NULL
                """,
                new { Now = now, ProductId = productId, TenantId = scope.TenantId, RowVersion = current.RowVersion },
                tx, cancellationToken: ct));
        if (affected != 1)
        {
            return new CatalogCoreOutcome("ROW_VERSION_CONFLICT", "Ürün başka bir kullanıcı tarafından değiştirildi.");
        }

        // A central base sale price change also goes through the branch-price upsert for the
        // caller's branch. Shelf label status is updated from the old effective price to the new
        // price, for example 900 to 1200.
        if (variantId.Length == 0 && string.Equals(priceKind, PatronBulkPriceKindSale, StringComparison.Ordinal))
        {
            await UpsertBranchPriceAsync(conn, tx, scope, productId, newPrice, now, ct);
            await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, productId, current.EffectiveSalePrice, newPrice, now, ct);
        }

        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.command", "Product", productId,
            new
            {
                Price = oldPrice,
                PriceKind = priceKind,
                VariantId = variantId,
                PriceScope = PriceScopeCentral,
                RowVersion = current.RowVersion,
            },
            new
            {
                Price = newPrice,
                PriceKind = priceKind,
                VariantId = variantId,
                PriceScope = PriceScopeCentral,
                RowVersion = current.RowVersion + 1,
            }, now, ct);

        // The event's version is preferred. If the event helper returns null, the bumped value
        // current.RowVersion + 1 is used.
        var newVersion = await EmitProductEventAsync(conn, tx, dialect, scope, productId, "ProductUpdated", now, ct)
                         ?? current.RowVersion + 1;
        // The central history entry carries the new product version. The extra branch-scope entry
        // below passes a null rowVersion, matching the branch path.
        await RecordPriceChangeAsync(
            conn, tx, dialect, scope, productId, variantId, PriceScopeCentral, priceKind,
            oldPrice, newPrice, newVersion, defaultSource, now, ct);

        // Only a base sale price change enqueues scale sync. Variant, second sale and purchase
        // price changes return an empty assignment list.
        IReadOnlyList<string> assignmentIds = Array.Empty<string>();
        if (variantId.Length == 0 && string.Equals(priceKind, PatronBulkPriceKindSale, StringComparison.Ordinal))
        {
            await RecordPriceChangeAsync(
                conn, tx, dialect, scope, productId, variantId: string.Empty, PriceScopeBranch, PatronBulkPriceKindSale,
                current.EffectiveSalePrice, newPrice, rowVersion: null, defaultSource, now, ct);
            assignmentIds = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(
                conn,
                tx,
                scope.TenantId,
                scope.BranchId,
                new[] { productId },
                scope.UserId,
                now,
                ct);
        }

        return CatalogCoreOutcome.Ok(productId, newVersion, assignmentIds);
    }

    /// <summary>
    /// Removes the caller's branch sale price override, so the branch falls back to the product's
    /// base sale price.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> RemoveBranchPriceCoreAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string productId,
        string defaultSource,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Reading a nullable tuple lets a missing product come back as null. That is kept apart
        // from an existing product that simply has no branch override.
        var row = await conn.QuerySingleOrDefaultAsync<(long BaseSalePrice, long? BranchSalePrice, long RowVersion)?>(
            new CommandDefinition(
                """
                SELECT p.sale_price AS "BaseSalePrice", bp.sale_price AS "BranchSalePrice", p.row_version AS "RowVersion"
                  FROM products p
                  LEFT JOIN branch_prices bp
                    ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
                """,
                new { ProductId = productId, TenantId = scope.TenantId, BranchId = scope.BranchId },
                tx,
                cancellationToken: ct));

        if (row is null)
        {
            return new CatalogCoreOutcome("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
        }

        // With no live override there is nothing to remove. The command succeeds with the current
        // version, no writes and no scale assignments.
        if (row.Value.BranchSalePrice is null)
        {
            return CatalogCoreOutcome.Ok(productId, row.Value.RowVersion, Array.Empty<string>());
        }

        var branchPrice = row.Value.BranchSalePrice.Value;
        // The override is soft-deleted by setting deleted_at, and its own row_version is bumped.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE branch_prices
                   SET deleted_at=@Now, updated_at=@Now, row_version=row_version + 1
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND product_id=@ProductId AND deleted_at IS NULL
                """,
                new { TenantId = scope.TenantId, BranchId = scope.BranchId, ProductId = productId, Now = now },
                tx,
                cancellationToken: ct));

        // Shelf label status moves from the removed branch price to the base price, for example
        // from 900 back to 1000.
        await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, productId, branchPrice, row.Value.BaseSalePrice, now, ct);

        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.branch_removed", "Product", productId,
            new { Price = branchPrice, BranchId = scope.BranchId, PriceScope = PriceScopeBranch },
            new { BasePrice = row.Value.BaseSalePrice, BranchId = scope.BranchId, PriceScope = PriceScopeBranch, Removed = true }, now, ct);
        // The history entry records the branch price as the old value and the base price as the
        // new one.
        await RecordPriceChangeAsync(
            conn, tx, dialect, scope, productId, variantId: string.Empty, PriceScopeBranch, PatronBulkPriceKindSale,
            branchPrice, row.Value.BaseSalePrice, rowVersion: null, defaultSource, now, ct, true);

        var assignments = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(
            conn,
            tx,
            scope.TenantId,
            scope.BranchId,
            new[] { productId },
            scope.UserId,
            now,
            ct);

        // The products row is not modified here, so its version is returned unchanged.
        return CatalogCoreOutcome.Ok(productId, row.Value.RowVersion, assignments);
    }

    /// <summary>
    /// Inserts a new category after checking its parent and its name. It writes an audit entry and
    /// emits a category upsert event in the same transaction.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> CreateCategoryCoreAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string categoryId,
        string name,
        string? parentId,
        string? color,
        long? sortOrder,
        DateTimeOffset now,
        CancellationToken ct)
    {
        if (parentId is not null)
        {
            // The category id is passed as null because the category does not exist yet, and only
            // the parent itself is checked.
            var parentFailure = await ValidateCategoryParentAsync(conn, tx, scope, categoryId: null, parentId, ct);
            if (parentFailure is not null) return parentFailure;
        }

        // The name check ignores case and spans the whole tenant, not just siblings under the same
        // parent. "Meyve" is refused when "meyve" already exists anywhere.
        var existing = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                "SELECT COUNT(*) FROM categories\r\n WHERE tenant_id=@TenantId AND LOWER(name)=LOWER(@Name) AND deleted_at IS NULL",
                new { TenantId = scope.TenantId, Name = name }, tx, cancellationToken: ct));
        if (existing != 0)
        {
            return new CatalogCoreOutcome("CATEGORY_ALREADY_EXISTS", "Bu kategori adı zaten kullanılıyor.");
        }

        // An explicit sortOrder, including 0, is used as given. Only a null sortOrder asks for the
        // next value.
        var effectiveSortOrder = sortOrder ?? await GetNextCategorySortOrderAsync(conn, tx, scope, ct);

        await conn.ExecuteAsync(
            new CommandDefinition(
                "INSERT INTO categories (id, tenant_id, parent_id, name, name_normalized, color, sort_order, created_at, updated_at)\r\n" +
                "VALUES (@Id, @TenantId, @ParentId, @Name, @NameNormalized, @Color, @SortOrder, @Now, @Now)",
                new
                {
                    Id = categoryId,
                    TenantId = scope.TenantId,
                    ParentId = parentId,
                    Name = name,
                    NameNormalized = NormalizeCategoryName(name),
                    Color = color,
                    SortOrder = effectiveSortOrder,
                    Now = now,
                }, tx, cancellationToken: ct));

        await InsertAuditAsync(conn, tx, dialect, scope, "category.create", "Category", categoryId, null,
            new { CategoryId = categoryId, Name = name, ParentId = parentId, Color = color, SortOrder = effectiveSortOrder }, now, ct);
        await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);

        // A newly created category is reported with version 1.
        return CatalogCoreOutcome.Ok(categoryId, 1);
    }
}
