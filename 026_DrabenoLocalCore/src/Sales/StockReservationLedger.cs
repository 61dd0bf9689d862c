/*
 * Keeps per-sale stock reservations in the stock_reservations table through Dapper, always inside
 * the caller's connection and, for writes, the caller's transaction. ReserveAsync adds one row per
 * call, and that row carries an expiry. ReservedQuantityAsync adds up the unexpired rows that
 * other sales hold on the same stock key. PlannedEffectsAsync reads a sale's rows back, and
 * ReleaseAsync deletes them. A null warehouse or variant id is stored as an empty string and
 * looked up as one, so the writer and the sum must keep this rule in step or reserved totals will
 * not match.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using System.Data;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Stok yazmadan tutulan stok rezervasyonu.
///
/// <para>Satışın her kalemi için burada bir rezervasyon açılır; iade/iptal ise
/// <see cref="ReleaseAsync"/> ile bırakır.</para>
///
/// <para><see cref="ReservedQuantityAsync"/> satış oluştururken kullanılır: diğer satışlara
/// ayrılmış ve süresi dolmamış stok, aktüel stoktan düşülür ki iki paralel satış aynı
/// fiziksel stoğu çift rezerv edemesin.</para>
/// </summary>
public static class StockReservationLedger
{
    /// <summary>Rezervasyonun ömrü; bundan sonra süresi dolmuş sayılır ve toplamda okunmaz.</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Adds one reservation row whose expires_at is now plus ttl, or plus DefaultTtl when ttl is
    /// null. With the default, a row created at minute 0 stops counting in ReservedQuantityAsync
    /// after minute 15.
    /// </summary>
    public static async Task ReserveAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        string? warehouseId, string productId, string? variantId, string saleId,
        long quantity, DateTimeOffset now, CancellationToken ct,
        string unit = "", long unitCost = 0, long totalCost = 0,
        string sourceEventId = "", TimeSpan? ttl = null)
    {
        // A zero or negative quantity writes no row and raises no error, so that line reserves
        // nothing.
        if (quantity <= 0) return;

        // Both the row id and any missing sourceEventId are built from now, but as separate ids.
        // An empty sourceEventId therefore still gets a distinct value.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO stock_reservations
             (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, sale_id, quantity,
              unit, unit_cost, total_cost, source_event_id, created_at, expires_at)
            VALUES
             (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @SaleId, @Quantity,
              @Unit, @UnitCost, @TotalCost, @SourceEventId, @Now, @ExpiresAt)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                BranchId = branchId,
                WarehouseId = warehouseId ?? string.Empty,
                ProductId = productId,
                VariantId = variantId ?? string.Empty,
                SaleId = saleId,
                Quantity = quantity,
                Unit = unit ?? string.Empty,
                UnitCost = unitCost,
                TotalCost = totalCost,
                SourceEventId = string.IsNullOrEmpty(sourceEventId) ? Ulid.NewUlid(now) : sourceEventId,
                Now = now,
                ExpiresAt = now.Add(ttl ?? DefaultTtl)
            },
            tx, cancellationToken: ct));
    }

    /// <summary>Satışın rezervasyonlarından okunan stok planı.</summary>
    /// <param name="WarehouseId">Depoya bağlı olmayan rezervasyonda boş string.</param>
    public sealed record PlannedStockEffect(
        string WarehouseId,
        string ProductId,
        string? VariantId,
        long Quantity,
        string Unit,
        long UnitCost,
        long TotalCost,
        string SourceEventId);

    /// <summary>
    /// Returns every row of the sale, expired ones too, because there is no expires_at filter. A
    /// sale with no rows gives an empty list. WarehouseId and VariantId come back as stored, so a
    /// missing value is an empty string, not null.
    /// </summary>
    public static async Task<IReadOnlyList<PlannedStockEffect>> PlannedEffectsAsync(
        IDbConnection conn, IDbTransaction? tx, string saleId, CancellationToken ct)
    {
        // Sorting by id keeps the effects in a stable order. The ids are built from each row's
        // creation time.
        var rows = await conn.QueryAsync<PlannedStockEffect>(new CommandDefinition(
            """
            SELECT warehouse_id AS WarehouseId, product_id AS ProductId, variant_id AS VariantId,
                   quantity AS Quantity, unit AS Unit, unit_cost AS UnitCost, total_cost AS TotalCost,
                   source_event_id AS SourceEventId
              FROM stock_reservations WHERE sale_id=@SaleId ORDER BY id
            """,
            new { SaleId = saleId }, tx, cancellationToken: ct));
        // Materialises the Dapper result so that callers receive a fixed list.
        return rows.AsList();
    }

    /// <summary>
    /// Verilen fiziksel stok satırı için, <paramref name="excludeSaleId"/>'in kendi dışındaki ve
    /// süresi dolmamış rezervasyonların toplamı.
    /// </summary>
    public static async Task<long> ReservedQuantityAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string? warehouseId, string productId, string? variantId,
        string excludeSaleId, DateTimeOffset now, CancellationToken ct)
    {
        // COALESCE turns an empty match into 0, and dialect.AsLong wraps the SUM so it can be read
        // as long. The test on expires_at is strict, so a row that expires exactly at now no
        // longer counts. For example, if another sale holds 3 and excludeSaleId holds 2 of the
        // same item, the result is 3.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + dialect.AsLong("SUM(quantity)") + @", 0) FROM stock_reservations
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
   AND product_id=@ProductId AND variant_id=@VariantId
   AND sale_id <> @ExcludeSaleId
   AND expires_at > @Now",
            new
            {
                TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId ?? string.Empty,
                ProductId = productId, VariantId = variantId ?? string.Empty,
                ExcludeSaleId = excludeSaleId, Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Deletes all of the sale's rows, expired or not. Calling it for a sale with no rows changes
    /// nothing, so repeat calls do no harm.
    /// </summary>
    public static async Task ReleaseAsync(IDbConnection conn, IDbTransaction? tx, string saleId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM stock_reservations WHERE sale_id=@SaleId",
            new { SaleId = saleId }, tx, cancellationToken: ct));
    }
}
