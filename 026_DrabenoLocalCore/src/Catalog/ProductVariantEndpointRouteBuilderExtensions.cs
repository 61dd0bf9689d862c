/*
 * Exposes backoffice HTTP endpoints that list, create, bulk-create, update and soft-delete the
 * colour/size variants of a product and manage the barcodes attached to each variant, all in
 * Dapper SQL against the `product_variants`, `product_barcodes` and `audit_logs` tables. Every
 * write handler follows the same path: validate the request, open a connection and a transaction,
 * check that the rows exist and are unique inside that transaction, write the change, then add an
 * audit row and a parent `ProductUpdated` outbox event before committing. Any early rejection
 * rolls back through the `Rollback` helper, and any exception rolls back and is rethrown. Rows are
 * scoped by the tenant taken from the caller's claims, and deletes set `deleted_at` instead of
 * removing rows.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Ürünün renk/beden varyantları ve varyant barkodları için backoffice uçları.
///
/// URL standardı (parent/varyant):
///   GET    /backoffice/products/{productId}/variants
///   POST   /backoffice/products/{productId}/variants
///   POST   /backoffice/products/{productId}/variants/bulk
///   PUT    /backoffice/products/{productId}/variants/{id}
///   DELETE /backoffice/products/{productId}/variants/{id}
///   GET    /backoffice/products/{productId}/variants/{id}/barcodes
///   POST   /backoffice/products/{productId}/variants/{id}/barcodes
///   DELETE /backoffice/products/{productId}/variants/{id}/barcodes/{barcodeId}
///
/// Her değişiklik audit kaydı yazar ve parent ürün için outbox'a ProductUpdated olayı atar.
/// </summary>
public static class ProductVariantEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers all eight routes. Read routes need the `product.view` policy and write routes need
    /// `product.manage`. The app is returned so that calls can be chained. The bulk route is a POST
    /// on the literal segment `bulk`, while the `{id}` routes use PUT and DELETE, so the two never
    /// compete for the same request.
    /// </summary>
    public static IEndpointRouteBuilder MapProductVariantEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/products/{productId}/variants", ListAsync)
           .RequireAuthorization("product.view");

        app.MapPost("/backoffice/products/{productId}/variants", CreateAsync)
           .RequireAuthorization("product.manage");

        app.MapPut("/backoffice/products/{productId}/variants/{id}", UpdateAsync)
           .RequireAuthorization("product.manage");

        app.MapDelete("/backoffice/products/{productId}/variants/{id}", DeleteAsync)
           .RequireAuthorization("product.manage");

        app.MapPost("/backoffice/products/{productId}/variants/bulk", BulkCreateAsync)
           .RequireAuthorization("product.manage");

        app.MapGet("/backoffice/products/{productId}/variants/{id}/barcodes", ListBarcodesAsync)
           .RequireAuthorization("product.view");

        app.MapPost("/backoffice/products/{productId}/variants/{id}/barcodes", AddBarcodeAsync)
           .RequireAuthorization("product.manage");

        app.MapDelete("/backoffice/products/{productId}/variants/{id}/barcodes/{barcodeId}", RemoveBarcodeAsync)
           .RequireAuthorization("product.manage");

        return app;
    }

    /// <summary>
    /// Builds the single-variant projection that create and update read back. Timestamps are
    /// rendered as text by the dialect. The correlated subquery picks one live barcode: primary
    /// rows first, then the oldest. Unlike the list query, it selects no `Stock` column.
    /// </summary>
    private static string SelectSql(SqlDialect dialect) => $"""
        SELECT v.id AS "Id", v.product_id AS "ProductId", v.color AS "Color", v.size AS "Size", v.variant_sku AS "VariantSku",
               v.purchase_price AS "PurchasePrice", v.sale_price AS "SalePrice",
               v.is_active AS "IsActive", {dialect.TimestampAsText("v.created_at")} AS "CreatedAt", {dialect.TimestampAsText("v.updated_at")} AS "UpdatedAt", v.row_version AS "RowVersion",
               (SELECT pb.barcode FROM product_barcodes pb
                  WHERE pb.tenant_id=v.tenant_id AND pb.variant_id=v.id AND pb.deleted_at IS NULL
                  ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "VariantBarcode"
          FROM product_variants v
        """;

    /// <summary>
    /// Liste sorgusu varyantın barkodunu ve seçili şubedeki stok toplamını da döner.
    /// </summary>
    private static string ListSelectSql(SqlDialect dialect) => $"""
        SELECT v.id AS "Id", v.product_id AS "ProductId", v.color AS "Color", v.size AS "Size", v.variant_sku AS "VariantSku",
               v.purchase_price AS "PurchasePrice", v.sale_price AS "SalePrice",
               v.is_active AS "IsActive", {dialect.TimestampAsText("v.created_at")} AS "CreatedAt", {dialect.TimestampAsText("v.updated_at")} AS "UpdatedAt", v.row_version AS "RowVersion",
               (SELECT pb.barcode FROM product_barcodes pb
                  WHERE pb.tenant_id=v.tenant_id AND pb.variant_id=v.id AND pb.deleted_at IS NULL
                  ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "VariantBarcode",
               COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                          WHERE ss.tenant_id=v.tenant_id AND ss.branch_id=@BranchId
                            AND ss.product_id=v.product_id AND ss.variant_id=v.id), 0) AS "Stock"
          FROM product_variants v
        """;

    /// <summary>
    /// Lists the product's live variants with the branch stock taken from the caller's scope. The
    /// product itself is not checked, so an unknown product id returns 200 with an empty list. A
    /// variant with no `stock_snapshots` rows gets 0 through the query's COALESCE.
    /// </summary>
    private static async Task<IResult> ListAsync(string productId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<ProductVariantRow>(new CommandDefinition(
            ListSelectSql(dialect) + " WHERE v.product_id=@ProductId AND v.tenant_id=@TenantId AND v.deleted_at IS NULL",
            new { ProductId = productId, scope.TenantId, scope.BranchId },
            cancellationToken: ct));

        // Sorting happens in memory through `VariantSizeOrder`, not in SQL, which is why the query
        // has no ORDER BY.
        var ordered = VariantSizeOrder.OrderByColorThenSize(rows, r => r.Color, r => r.Size);
        return Results.Ok(new { variants = ordered.Select(ToResponse) });
    }

    /// <summary>
    /// Creates one variant, with an optional barcode, inside a single transaction. `Validate` runs
    /// before any connection is opened, so malformed input never touches the database.
    /// </summary>
    private static async Task<IResult> CreateAsync(string productId, CreateProductVariantRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var invalid = Validate(request.Color, request.Size, request.PurchasePrice, request.SalePrice);
        if (invalid is not null) return invalid;
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The parent product must exist in this tenant and not be soft-deleted. Otherwise the
            // transaction is rolled back and the response is 404.
            var productExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct)) > 0;
            if (!productExists) return Rollback(tx, Results.NotFound(new { message = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));

            // The trimmed values are used for the duplicate check, the insert and the audit.
            // `Validate` measured the untrimmed strings.
            var color = request.Color.Trim();
            var size = request.Size.Trim();
            // Only live variants count as duplicates, so a colour/size pair whose earlier variant
            // was soft-deleted can be created again.
            var duplicate = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM product_variants
                 WHERE tenant_id=@TenantId AND product_id=@ProductId AND color=@Color AND size=@Size AND deleted_at IS NULL
                """,
                new { scope.TenantId, ProductId = productId, Color = color, Size = size }, tx, cancellationToken: ct)) > 0;
            if (duplicate) return Rollback(tx, Results.Conflict(new { message = "Bu renk/beden kombinasyonu zaten tanımlı.", code = "VARIANT_ALREADY_EXISTS" }));

            // A null, empty or whitespace-only barcode is treated as no barcode at all.
            var barcode = string.IsNullOrWhiteSpace(request.VariantBarcode) ? null : request.VariantBarcode.Trim();
            if (barcode is not null)
            {
                // Barcode uniqueness is checked across the whole tenant, not just this product. A
                // barcode held by any live row in `product_barcodes` rejects the request with 409.
                var barcodeTaken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                    new { scope.TenantId, Barcode = barcode }, tx, cancellationToken: ct)) > 0;
                if (barcodeTaken) return Rollback(tx, Results.Conflict(new { message = "Bu barkod zaten kullanılıyor.", code = "BARCODE_ALREADY_EXISTS" }));
            }

            var id = Ulid.NewUlid(now);
            // The new row starts with `is_active` 1 and `row_version` 1. Clients must send that
            // row version back to `UpdateAsync`. `variant_sku` is not written here.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO product_variants
                 (id, tenant_id, product_id, color, size, purchase_price, sale_price, is_active, row_version, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @ProductId, @Color, @Size, @PurchasePrice, @SalePrice, 1, 1, @Now, @Now)
                """,
                new { Id = id, scope.TenantId, ProductId = productId, Color = color, Size = size, request.PurchasePrice, request.SalePrice, Now = now }, tx, cancellationToken: ct));

            if (barcode is not null)
            {
                // The barcode row uses the same `is_primary` 0 and `pack_size` 1000 literals as
                // the barcode inserts in `UpdateAsync` and `AddBarcodeAsync`.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO product_barcodes (id, tenant_id, product_id, variant_id, barcode, is_primary, pack_size, created_at)
                    VALUES (@Id, @TenantId, @ProductId, @VariantId, @Barcode, 0, 1000, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = productId, VariantId = id, Barcode = barcode, Now = now }, tx, cancellationToken: ct));
            }

            // A create has no previous state, so the old value is null and only the new snapshot
            // is stored.
            await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.create", "ProductVariant", id,
                null, new { id, productId, color, size, barcode, request.PurchasePrice, request.SalePrice }, now, ct);
            // The salt `V:{id}:1` pairs the variant id with its starting row version. Later
            // updates use the next version and deletes use `deleted`, so each change to the same
            // variant gets a different salt.
            await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"V:{id}:1", now, ct);

            // The commit happens before the read-back. That is why the read-back query below
            // passes no transaction.
            tx.Commit();

            // Re-reads the row through `SelectSql` so the response carries the dialect-formatted
            // timestamps and the barcode picked by the subquery.
            var row = await conn.QuerySingleAsync<ProductVariantRow>(new CommandDefinition(SelectSql(dialect) + " WHERE v.id=@Id", new { Id = id }, cancellationToken: ct));
            return Results.Created($"/backoffice/products/{productId}/variants/{id}", ToResponse(row));
        }
        catch
        {
            // Any exception thrown inside the try block rolls back the whole transaction and is
            // rethrown unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Onaylanmış renk×beden ızgarasını tek transaction'da yazar; zaten tanımlı olan
    /// kombinasyonlar atlanır. Parent ürün olayı istek başına bir kez atılır.
    /// </summary>
    private static async Task<IResult> BulkCreateAsync(string productId, BulkCreateProductVariantsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The line count must be between 1 and 2000. Both limits are checked before any
        // normalisation or database access.
        if (request.Lines is null || request.Lines.Count == 0)
            return Results.BadRequest(new { message = "En az bir varyant gereklidir.", code = "VARIANT_REQUIRED" });
        if (request.Lines.Count > 2000)
            return Results.BadRequest(new { message = "Tek istekte en fazla 2000 varyant eklenebilir.", code = "TOO_MANY_VARIANTS" });

        List<ProductVariantWriter.Line> prepared;
        try
        {
            // Each request line is mapped to a writer line with the active flag forced to true and
            // a null barcode list replaced by an empty array. `Normalize` reports bad input by
            // throwing `ProductVariantWriteException`.
            prepared = ProductVariantWriter.Normalize(request.Lines.Select(l => new ProductVariantWriter.Line(
                l.Color, l.Size, l.Sku, l.SalePrice, l.PurchasePrice, true, l.Barcodes ?? Array.Empty<string>())));
        }
        catch (ProductVariantWriteException ex)
        {
            // No transaction exists yet, so the exception is only translated into a 400 or 409
            // response.
            return Failure(ex);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var productExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct)) > 0;
            if (!productExists) return Rollback(tx, Results.NotFound(new { message = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));

            // Splits the normalised lines into the ones to insert and the ones to skip. Only the
            // skipped count reaches the response.
            var (inserted, skipped) = await ProductVariantWriter.SplitExistingAsync(conn, tx, scope.TenantId, productId, prepared, true, ct);
            // `created` holds one entry per inserted line, with its new `Id` and the `Line` used
            // to build the response.
            var created = await ProductVariantWriter.InsertAsync(conn, tx, scope.TenantId, productId, inserted, now, ct);

            // When every line was skipped, no audit row or outbox event is written. The
            // transaction still commits and the response is 200 with `created` equal to 0.
            if (created.Count > 0)
            {
                // The bulk audit is recorded against the product, not each variant, and stores
                // only the counts.
                await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.bulk_create", "Product", productId,
                    null, new { productId, created = created.Count, skipped = skipped.Count }, now, ct);
                // The salt combines the first created id with the count. For example, three
                // variants whose first id is X give `VB:X:3`, so each bulk request yields one
                // event.
                await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"VB:{created[0].Id}:{created.Count}", now, ct);
            }

            tx.Commit();
            return Results.Ok(new
            {
                created = created.Count,
                skipped = skipped.Count,
                variants = created.Select(c => new { c.Id, color = c.Line.Color, size = c.Line.Size, barcodes = c.Line.Barcodes }),
            });
        }
        catch (ProductVariantWriteException ex)
        {
            // Write exceptions thrown by the helpers after the transaction opened roll it back and
            // map to the same 400/409 responses as `Normalize` errors.
            return Rollback(tx, Failure(ex));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Chooses the status from the exception's `Conflict` flag: 409 when it is set, 400 otherwise.
    /// The exception's message and code are passed through as the response body.
    /// </summary>
    private static IResult Failure(ProductVariantWriteException ex)
        => ex.Conflict ? Results.Conflict(new { message = ex.Message, code = ex.Code }) : Results.BadRequest(new { message = ex.Message, code = ex.Code });

    /// <summary>
    /// Updates a variant under optimistic concurrency. The client's `RowVersion` must match the
    /// stored one, and every successful update increments it.
    /// </summary>
    private static async Task<IResult> UpdateAsync(string productId, string id, UpdateProductVariantRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var invalid = Validate(request.Color, request.Size, request.PurchasePrice, request.SalePrice);
        if (invalid is not null) return invalid;
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current row is read inside the transaction. It is needed for the version check,
            // for the barcode comparison and for the audit's old value.
            var current = await conn.QuerySingleOrDefaultAsync<ProductVariantRow>(new CommandDefinition(
                SelectSql(dialect) + " WHERE v.id=@Id AND v.product_id=@ProductId AND v.tenant_id=@TenantId AND v.deleted_at IS NULL",
                new { Id = id, ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
            // A variant that is unknown, soft-deleted, in another tenant or under a different
            // product all get the same 404.
            if (current is null) return Rollback(tx, Results.NotFound(new { message = "Varyant bulunamadı.", code = "VARIANT_NOT_FOUND" }));
            // A stale version is rejected. For example, if the client sent 3 but the row is
            // already at 4, the response is 409 and nothing is written.
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Results.Conflict(new { message = "Varyant başka bir kullanıcı tarafından değiştirildi.", code = "ROW_VERSION_CONFLICT" }));

            var color = request.Color.Trim();
            var size = request.Size.Trim();
            // The variant's own id is excluded here, so saving with an unchanged colour and size
            // does not count as a duplicate of itself.
            var duplicate = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM product_variants
                 WHERE tenant_id=@TenantId AND product_id=@ProductId AND color=@Color AND size=@Size
                   AND id<>@Id AND deleted_at IS NULL
                """,
                new { scope.TenantId, ProductId = productId, Color = color, Size = size, Id = id }, tx, cancellationToken: ct)) > 0;
            if (duplicate) return Rollback(tx, Results.Conflict(new { message = "Bu renk/beden kombinasyonu zaten tanımlı.", code = "VARIANT_ALREADY_EXISTS" }));

            var barcode = string.IsNullOrWhiteSpace(request.VariantBarcode) ? null : request.VariantBarcode.Trim();
            // The tenant-wide barcode check only runs when the barcode differs from the current
            // one by ordinal comparison. Otherwise the variant's own barcode row would make it
            // look taken.
            if (barcode is not null && !string.Equals(barcode, current.VariantBarcode, StringComparison.Ordinal))
            {
                var barcodeTaken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                    new { scope.TenantId, Barcode = barcode }, tx, cancellationToken: ct)) > 0;
                if (barcodeTaken) return Rollback(tx, Results.Conflict(new { message = "Bu barkod zaten kullanılıyor.", code = "BARCODE_ALREADY_EXISTS" }));
            }

            // Writes the new fields and increments `row_version` in SQL. `IsActive` comes from the
            // request, so an update can deactivate a variant.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE product_variants
                   SET color=@Color, size=@Size, purchase_price=@PurchasePrice,
                       sale_price=@SalePrice, is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = id, scope.TenantId, Color = color, Size = size, request.PurchasePrice, request.SalePrice, request.IsActive, Now = now }, tx, cancellationToken: ct));

            // This branch runs when the barcode changed, including going from none to a value or
            // from a value to none. It soft-deletes every live barcode of the variant, not only
            // the one shown as `VariantBarcode`, before inserting the new one. Clearing the field
            // therefore removes all of the variant's barcodes.
            if (!string.Equals(barcode, current.VariantBarcode, StringComparison.Ordinal))
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE product_barcodes SET deleted_at=@Now WHERE tenant_id=@TenantId AND variant_id=@VariantId AND deleted_at IS NULL",
                    new { scope.TenantId, VariantId = id, Now = now }, tx, cancellationToken: ct));
                if (barcode is not null)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO product_barcodes (id, tenant_id, product_id, variant_id, barcode, is_primary, pack_size, created_at)
                        VALUES (@Id, @TenantId, @ProductId, @VariantId, @Barcode, 0, 1000, @Now)
                        """,
                        new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = productId, VariantId = id, Barcode = barcode, Now = now }, tx, cancellationToken: ct));
                }
            }

            // The audit stores full before and after snapshots of the editable fields, using the
            // trimmed values.
            await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.update", "ProductVariant", id,
                new { color = current.Color, size = current.Size, barcode = current.VariantBarcode, current.PurchasePrice, current.SalePrice, current.IsActive },
                new { color, size, barcode, request.PurchasePrice, request.SalePrice, request.IsActive }, now, ct);
            // `request.RowVersion` equaled the stored version, so adding 1 gives the version just
            // written. For example, 4 becomes `V:{id}:5`.
            await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"V:{id}:{request.RowVersion + 1}", now, ct);

            tx.Commit();
            var row = await conn.QuerySingleAsync<ProductVariantRow>(new CommandDefinition(SelectSql(dialect) + " WHERE v.id=@Id", new { Id = id }, cancellationToken: ct));
            return Results.Ok(ToResponse(row));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes a variant together with its barcodes. Deleting it also deactivates it and
    /// increments its row version.
    /// </summary>
    private static async Task<IResult> DeleteAsync(string productId, string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE product_variants SET deleted_at=@Now, is_active=0, row_version=row_version + 1
                 WHERE id=@Id AND product_id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = id, ProductId = productId, scope.TenantId, Now = now }, tx, cancellationToken: ct));
            // A count of zero covers three cases: an unknown id, a mismatched product, or a
            // variant that was already deleted. Repeating a delete therefore returns 404.
            if (affected == 0) return Rollback(tx, Results.NotFound(new { message = "Varyant bulunamadı.", code = "VARIANT_NOT_FOUND" }));

            // All live barcodes of the variant get the same deletion timestamp as the variant
            // itself.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE product_barcodes SET deleted_at=@Now WHERE tenant_id=@TenantId AND variant_id=@VariantId AND deleted_at IS NULL",
                new { scope.TenantId, VariantId = id, Now = now }, tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.delete", "ProductVariant", id,
                null, null, now, ct);
            // The fixed suffix `deleted` replaces the row version in the salt.
            await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"V:{id}:deleted", now, ct);

            tx.Commit();
            return Results.Ok(new { success = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns the variant's live barcodes, primary first and then oldest first, matching the order
    /// the select subquery uses. It reads without a transaction and does not check that the variant
    /// exists, so an unknown variant yields an empty list.
    /// </summary>
    private static async Task<IResult> ListBarcodesAsync(string productId, string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<VariantBarcodeRow>(new CommandDefinition(
            """
            SELECT id AS "Id", barcode AS "Barcode"
              FROM product_barcodes
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND variant_id=@VariantId AND deleted_at IS NULL
             ORDER BY is_primary DESC, created_at
            """,
            new { scope.TenantId, ProductId = productId, VariantId = id }, cancellationToken: ct));
        return Results.Ok(new { barcodes = rows.Select(r => new { id = r.Id, barcode = r.Barcode }) });
    }

    /// <summary>
    /// Attaches one more barcode to an existing variant. The 128-character limit is measured after
    /// trimming.
    /// </summary>
    private static async Task<IResult> AddBarcodeAsync(string productId, string id, AddVariantBarcodeRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var barcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();
        if (barcode is null) return Results.BadRequest(new { message = "Barkod boş olamaz.", code = "INVALID_BARCODE" });
        if (barcode.Length > 128) return Results.BadRequest(new { message = "Barkod 128 karakteri geçemez.", code = "INVALID_BARCODE" });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The variant must be live and belong to the given product and tenant before a barcode
            // can be added to it.
            var variantExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM product_variants WHERE id=@Id AND product_id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = id, ProductId = productId, scope.TenantId }, tx, cancellationToken: ct)) > 0;
            if (!variantExists) return Rollback(tx, Results.NotFound(new { message = "Varyant bulunamadı.", code = "VARIANT_NOT_FOUND" }));

            // This is the same tenant-wide uniqueness rule used by create and update. Here the
            // conflict message also names the barcode.
            var taken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                new { scope.TenantId, Barcode = barcode }, tx, cancellationToken: ct)) > 0;
            if (taken) return Rollback(tx, Results.Conflict(new { message = $"{barcode} barkodu zaten kullanılıyor.", code = "BARCODE_ALREADY_EXISTS" }));

            // The one generated id is reused for the row, the audit entry, the event salt and the
            // Location header.
            var barcodeId = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO product_barcodes (id, tenant_id, product_id, variant_id, barcode, is_primary, pack_size, created_at)
                VALUES (@Id, @TenantId, @ProductId, @VariantId, @Barcode, 0, 1000, @Now)
                """,
                new { Id = barcodeId, scope.TenantId, ProductId = productId, VariantId = id, Barcode = barcode, Now = now }, tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.barcode.add", "ProductVariant", id,
                null, new { barcodeId = barcodeId.ToString(), barcode }, now, ct);
            await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"B:{barcodeId}:added", now, ct);

            tx.Commit();
            return Results.Created($"/backoffice/products/{productId}/variants/{id}/barcodes/{barcodeId}", new { id = barcodeId.ToString(), barcode });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes one barcode. The barcode id, variant id, product id and tenant must all match a
    /// live row, otherwise the response is 404.
    /// </summary>
    private static async Task<IResult> RemoveBarcodeAsync(string productId, string id, string barcodeId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE product_barcodes SET deleted_at=@Now
                 WHERE id=@Id AND product_id=@ProductId AND variant_id=@VariantId AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Now = now, Id = barcodeId, ProductId = productId, VariantId = id, scope.TenantId }, tx, cancellationToken: ct));
            if (affected == 0) return Rollback(tx, Results.NotFound(new { message = "Barkod bulunamadı.", code = "BARCODE_NOT_FOUND" }));

            await InsertAuditAsync(conn, tx, dialect, scope, "product_variant.barcode.remove", "ProductVariant", id,
                null, new { barcodeId }, now, ct);
            await EmitParentProductUpdatedAsync(conn, tx, dialect, scope, productId, $"B:{barcodeId}:removed", now, ct);

            tx.Commit();
            return Results.Ok(new { success = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns a 400 result, or null when the input is acceptable. Colour or size may be empty on
    /// its own, but not both after trimming. The 60-character limit is checked on the untrimmed
    /// strings, so 58 characters plus 3 spaces (61) is rejected. Null prices and zero are allowed;
    /// only negative values fail.
    /// </summary>
    private static IResult? Validate(string color, string size, long? purchasePrice, long? salePrice)
    {
        if (color.Trim().Length == 0 && size.Trim().Length == 0)
            return Results.BadRequest(new { message = "Renk veya beden alanlarından en az biri dolu olmalıdır.", code = "INVALID_VARIANT" });
        if (color.Length > 60 || size.Length > 60)
            return Results.BadRequest(new { message = "Renk/beden 60 karakteri geçemez.", code = "INVALID_VARIANT" });
        if ((purchasePrice.HasValue && purchasePrice.Value < 0) || (salePrice.HasValue && salePrice.Value < 0))
            return Results.BadRequest(new { message = "Fiyat negatif olamaz.", code = "INVALID_PRICE" });
        return null;
    }

    /// <summary>
    /// Rolls back and returns the given value, so early exits can reject and undo in one expression
    /// without going through the catch blocks.
    /// </summary>
    private static T Rollback<T>(IDbTransaction tx, T value)
    {
        tx.Rollback();
        return value;
    }

    /// <summary>
    /// Writes a `ProductUpdated` outbox envelope for the parent product in the caller's
    /// transaction. The payload is built inside that transaction, so it reflects the writes just
    /// made. If the product payload cannot be built, no event is written and no error is raised.
    /// The event id is derived from the product's local sequence, the salt and the product id, so
    /// the same inputs always produce the same id.
    /// </summary>
    internal static async Task EmitParentProductUpdatedAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string productId, string salt, DateTimeOffset now, CancellationToken ct)
    {
        var productPayload = await MasterDataPayloads.ProductAsync(conn, tx, dialect, scope.TenantId, productId, ct);
        if (productPayload is null) return;
        var (payload, localSeq) = productPayload.Value;

        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            Ulid.Derive($"ProductUpdated:{localSeq}:{salt}", productId),
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            "Product",
            productId,
            "ProductUpdated",
            1,
            localSeq,
            OutboxWriter.Serialize(payload),
            now,
            null,
            null,
            true), ct);
    }

    /// <summary>
    /// Shapes a row into the camelCase JSON body. `stock` is filled only by the list query, because
    /// `SelectSql` has no `Stock` column.
    /// </summary>
    private static object ToResponse(ProductVariantRow row) => new
    {
        id = row.Id,
        productId = row.ProductId,
        color = row.Color,
        size = row.Size,
        variantBarcode = row.VariantBarcode,
        variantSku = row.VariantSku,
        purchasePrice = row.PurchasePrice,
        salePrice = row.SalePrice,
        isActive = row.IsActive,
        createdAt = row.CreatedAt,
        updatedAt = row.UpdatedAt,
        rowVersion = row.RowVersion,
        stock = row.Stock,
    };

    /// <summary>
    /// Inserts one audit row in the caller's transaction. Old and new values are serialised with
    /// System.Text.Json, and a null value stays SQL NULL. On the Postgres dialect, picked by
    /// reference comparison with `SqlDialect.Postgres`, the text is cast to jsonb; other dialects
    /// bind it as plain text. The database task is returned directly for the caller to await.
    /// </summary>
    private static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string action, string entityType, string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        var oldValueSql = ReferenceEquals(dialect, SqlDialect.Postgres) ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newValueSql = ReferenceEquals(dialect, SqlDialect.Postgres) ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId, {oldValueSql}, {newValueSql}, @Now)
            """,
            new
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
            },
            tx, cancellationToken: ct));
    }

    /// <summary>
    /// Dapper fills this row from the `Id` and `Barcode` column aliases in `ListBarcodesAsync`.
    /// </summary>
    private sealed record VariantBarcodeRow(string Id, string? Barcode);
}
