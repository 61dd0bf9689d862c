/*
 * Validates requested product variants (color/size lines) and writes them, with their barcodes,
 * inside a transaction the caller supplies. Normalize trims and checks the lines in memory and
 * rejects duplicates within the request. SplitExistingAsync compares the resulting color/size keys
 * with the product's non-deleted variants, so it expects already-normalized lines. InsertAsync
 * checks barcodes and SKUs against live rows of the whole tenant, then inserts one variant row per
 * line and one barcode row per barcode. Every failure is a ProductVariantWriteException carrying a
 * code and a conflict flag.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Ürün varyantlarının (renk/beden) doğrulanması ve barkodlarıyla birlikte
/// veritabanına yazılması.
/// </summary>
internal static class ProductVariantWriter
{
    /// <summary>
    /// One requested variant. Normalize returns new instances with trimmed color, size and SKU and
    /// a filtered barcode list.
    /// </summary>
    internal sealed record Line(
        string Color,
        string Size,
        string? Sku,
        long? SalePrice,
        long? PurchasePrice,
        bool Active,
        IReadOnlyList<string> Barcodes);

    /// <summary>
    /// Pairs the generated variant id with the line it was inserted from.
    /// </summary>
    internal sealed record Created(string Id, Line Line);

    /// <summary>
    /// DB'ye dokunmadan örüntülük denetimler: kombinasyon, varyant barkodu ve
    /// varyant SKU'su isteğin kendi içinde tekildir; uzunluk ve fiyat geçerli.
    /// </summary>
    internal static List<Line> Normalize(IEnumerable<Line> lines)
    {
        var prepared = new List<Line>();
        // The separator keeps keys distinct when text shifts between the fields. For example,
        // color "A" with size "BC" gives "A\x01BC", but "AB" with "C" gives "AB\x01C".
        var combos = new HashSet<string>(StringComparer.Ordinal); // color\x01size (normalize)
        var barcodes = new HashSet<string>(StringComparer.Ordinal);
        var skus = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in lines)
        {
            // A null color or size counts as empty. Trimming first makes " Red " and "Red" collide
            // as duplicates.
            var color = (raw.Color ?? string.Empty).Trim();
            var size = (raw.Size ?? string.Empty).Trim();
            // A line may set only a color or only a size. It is rejected only when both are empty
            // after trimming.
            if (color.Length == 0 && size.Length == 0)
                throw new ProductVariantWriteException(
                    "INVALID_VARIANT", "Her varyantta renk veya beden alanlarından en az biri dolu olmalıdır.", false);
            if (color.Length > 60 || size.Length > 60)
                throw new ProductVariantWriteException(
                    "INVALID_VARIANT", "Renk/beden 60 karakteri geçemez.", false);
            // A null price passes, because the `is < 0` pattern is false for null.
            if (raw.SalePrice is < 0 || raw.PurchasePrice is < 0)
                throw new ProductVariantWriteException(
                    "INVALID_PRICE", "Varyant fiyatı negatif olamaz.", false);
            // Clashes are thrown with conflict true, while malformed input uses false.
            if (!combos.Add(color + "\x01" + size))
                throw new ProductVariantWriteException(
                    "VARIANT_COMBINATION_DUPLICATE",
                    "Yinelenen renk/beden kombinasyonu: " + Format(color, size) + ".", true);

            var lineBarcodes = new List<string>();
            // A null barcode list is treated as empty, and blank entries are dropped without
            // error.
            foreach (var raw2 in raw.Barcodes ?? Array.Empty<string>())
            {
                var trimmed = (raw2 ?? string.Empty).Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.Length > 128)
                    throw new ProductVariantWriteException(
                        "INVALID_BARCODE", "Barkod 128 karakteri geçemez.", false);
                // The set is shared across all lines, so the same barcode on two different
                // variants of one request is rejected.
                if (!barcodes.Add(trimmed))
                    throw new ProductVariantWriteException(
                        "BARCODE_ALREADY_EXISTS", $"{trimmed} barkodu istekte birden fazla kez geçiyor.", true);
                lineBarcodes.Add(trimmed);
            }

            // A blank SKU becomes null. Null SKUs skip both the length check and the uniqueness
            // check.
            var sku = string.IsNullOrWhiteSpace(raw.Sku) ? null : raw.Sku.Trim();
            if (sku is not null)
            {
                if (sku.Length > 64)
                    throw new ProductVariantWriteException(
                        "INVALID_SKU", "SKU 64 karakteri geçemez.", false);
                if (!skus.Add(sku))
                    throw new ProductVariantWriteException(
                        "SKU_ALREADY_EXISTS", $"{sku} SKU'su istekte birden fazla kez geçiyor.", true);
            }

            // Prices and Active are carried over unchanged.
            prepared.Add(new Line(color, size, sku, raw.SalePrice, raw.PurchasePrice, raw.Active, lineBarcodes));
        }

        return prepared;
    }

    /// <summary>
    /// Kombinasyon varlık denetimi. Zaten tanımlı kombinasyonlar
    /// <paramref name="skipIfExists"/> true ise sessizce atlanır; false ise
    /// çakışma hatasıyla reddedilir.
    /// </summary>
    internal static async Task<(List<Line> toCreate, List<Line> skipped)> SplitExistingAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string tenantId,
        string productId,
        IReadOnlyList<Line> prepared,
        bool skipIfExists,
        CancellationToken ct)
    {
        // Only non-deleted variants count, so a soft-deleted combination can be created again.
        // Comparison is ordinal, so "Red/M" and "red/M" are different keys.
        var existing = (await conn.QueryAsync<(string Color, string Size)>(new CommandDefinition(
            """
            SELECT color AS Color, size AS Size FROM product_variants
            WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
            """,
            new { TenantId = tenantId, ProductId = productId },
            tx, cancellationToken: ct))).Select(e => e.Color + "\x01" + e.Size).ToHashSet(StringComparer.Ordinal);

        var toCreate = new List<Line>();
        var skipped = new List<Line>();
        foreach (var line in prepared)
        {
            if (existing.Contains(line.Color + "\x01" + line.Size))
            {
                // With skipIfExists false, the first match throws and nothing is returned, so the
                // call is all-or-nothing.
                if (!skipIfExists)
                    throw new ProductVariantWriteException(
                        "VARIANT_ALREADY_EXISTS",
                        "Bu renk/beden kombinasyonu zaten tanımlı: " + Format(line.Color, line.Size) + ".", true);
                skipped.Add(line);
            }
            else
            {
                toCreate.Add(line);
            }
        }

        return (toCreate, skipped);
    }

    /// <summary>
    /// Barkod ve SKU tekilliğini veritabanında doğruladıktan sonra varyantları
    /// ve barkodlarını ekler.
    /// </summary>
    internal static async Task<List<Created>> InsertAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string tenantId,
        string productId,
        IReadOnlyList<Line> toCreate,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // All barcode checks run before any insert, so a clash throws before this method writes a
        // row. The lookup spans every product of the tenant and ignores deleted barcodes.
        foreach (var barcode in toCreate.SelectMany(l => l.Barcodes))
        {
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                new { TenantId = tenantId, Barcode = barcode }, tx, cancellationToken: ct)) != 0)
                throw new ProductVariantWriteException(
                    "BARCODE_ALREADY_EXISTS", $"{barcode} barkodu zaten başka bir üründe kullanılıyor.", true);
        }

        // Lines without a SKU are filtered out. Within-request SKU duplicates were already
        // rejected by Normalize.
        foreach (var sku in toCreate.Select(l => l.Sku).Where(s => s is not null))
        {
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM product_variants WHERE tenant_id=@TenantId AND variant_sku=@Sku AND deleted_at IS NULL",
                new { TenantId = tenantId, Sku = sku }, tx, cancellationToken: ct)) != 0)
                throw new ProductVariantWriteException(
                    "SKU_ALREADY_EXISTS", $"{sku} SKU'su zaten kullanılıyor.", true);
        }

        var created = new List<Created>(toCreate.Count);
        foreach (var line in toCreate)
        {
            // This id is reused below as variant_id for the line's barcodes, and it is returned in
            // Created.
            var variantId = Ulid.NewUlid(now).ToString();
            // row_version starts at 1, created_at and updated_at both take `now`, and Active is
            // stored as the integer 0 or 1.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO product_variants
                 (id, tenant_id, product_id, color, size, variant_sku, purchase_price, sale_price, is_active, row_version, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @ProductId, @Color, @Size, @Sku, @PurchasePrice, @SalePrice, @IsActive, 1, @Now, @Now)
                """,
                new
                {
                    Id = variantId,
                    TenantId = tenantId,
                    ProductId = productId,
                    line.Color,
                    line.Size,
                    Sku = line.Sku,
                    line.PurchasePrice,
                    line.SalePrice,
                    IsActive = line.Active is false ? 0 : 1,
                    Now = now,
                }, tx, cancellationToken: ct));

            // Each barcode gets its own id and is linked to the variant just inserted.
            foreach (var barcode in line.Barcodes)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO product_barcodes (id, tenant_id, product_id, variant_id, barcode, is_primary, pack_size, created_at)
                    VALUES (@Id, @TenantId, @ProductId, @VariantId, @Barcode, 0, 1000, @Now)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(now).ToString(),
                        TenantId = tenantId,
                        ProductId = productId,
                        VariantId = variantId,
                        Barcode = barcode,
                        Now = now,
                    }, tx, cancellationToken: ct));
            }

            created.Add(new Created(variantId, line));
        }

        return created;
    }

    /// <summary>
    /// Builds the label used in error messages. For example, ("Red", "") gives "Red", ("", "M")
    /// gives "M", and ("Red", "M") gives "Red/M".
    /// </summary>
    internal static string Format(string color, string size)
        => color.Length == 0 ? size : size.Length == 0 ? color : color + "/" + size;
}

/// <summary>
/// Carries a machine-readable Code alongside the message. In this file, Conflict is true for
/// duplicate or already-existing values and false for invalid input.
/// </summary>
internal sealed class ProductVariantWriteException : Exception
{
    public ProductVariantWriteException(string code, string message, bool conflict) : base(message)
    {
        Code = code;
        Conflict = conflict;
    }

    public string Code { get; }
    public bool Conflict { get; }
}
