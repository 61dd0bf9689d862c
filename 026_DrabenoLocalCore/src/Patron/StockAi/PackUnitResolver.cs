using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
///   Resolves the quantity multiplier for a product's pack units (KG /
///   BOX / DOZEN …) from the `product_pack_units` table.
/// </summary>
public sealed class PackUnitResolver
{
    /// <summary>
    /// MultiplierScaled is the multiplier times 1000, e.g. 12000 for 12 base units per pack.
    /// </summary>
    public sealed record PackUnit(string UnitCode, long MultiplierScaled, bool IsDefaultPurchase);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;

    public PackUnitResolver(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    ///   Returns every non-tombstoned pack-unit row for the given product,
    ///   default-purchase first, then alphabetical by unit code so the UI
    ///   has a stable order.
    /// </summary>
    public async Task<IReadOnlyList<PackUnit>> ListAsync(
        string tenantId, string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The dialect maps the bool column to 1/0 so Row.IsDefault reads the
        // same on SQLite and PG.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            @"SELECT unit_code AS UnitCode, multiplier_scaled AS MultiplierScaled,
       " + _dialect.BoolAsInt("is_default_purchase") + @" AS IsDefault
  FROM product_pack_units
 WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
 ORDER BY is_default_purchase DESC, unit_code",
            new { TenantId = tenantId, ProductId = productId }, cancellationToken: ct));

        // Any non-zero 1/0 value from BoolAsInt counts as default purchase.
        return rows.Select(r => new PackUnit(
            r.UnitCode, r.MultiplierScaled, IsDefaultPurchase: r.IsDefault != 0)).ToList();
    }

    /// <summary>
    ///   Returns multiplier * 1000 (matches the `_Scaled` convention used
    ///   throughout this codebase: 12500 means 12.5 base units per pack),
    ///   or null when the product has no pack-unit row for `unitCode`.
    /// </summary>
    public async Task<long?> ResolveMultiplierScaledAsync(
        string tenantId, string productId, string unitCode, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Returns null when no live row exists, including when the unit has only a tombstoned row.
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            @"SELECT multiplier_scaled FROM product_pack_units
 WHERE tenant_id=@TenantId AND product_id=@ProductId AND unit_code=@UnitCode AND deleted_at IS NULL
 LIMIT 1",
            new { TenantId = tenantId, ProductId = productId, UnitCode = unitCode },
            cancellationToken: ct));
    }

    /// <summary>
    ///   Admin helper. Updates the existing row for the triple (reviving a
    ///   tombstoned one) or inserts a new row when none exists.
    /// </summary>
    public async Task UpsertAsync(
        string tenantId, string productId, string unitCode,
        long multiplierScaled, bool isDefaultPurchase,
        TimeProvider clock, CancellationToken ct)
    {
        // One timestamp feeds updated_at, created_at and the new ULID, so an inserted row's id and
        // times agree.
        var now = clock.GetUtcNow();

        using var conn = _factory.Create();
        conn.Open();

        // UPDATE first; INSERT only when no row matched.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE product_pack_units
   SET multiplier_scaled=@Multiplier, is_default_purchase=@IsDefault, updated_at=@Now, deleted_at=NULL
 WHERE tenant_id=@TenantId AND product_id=@ProductId AND unit_code=@UnitCode",
            new
            {
                TenantId = tenantId,
                ProductId = productId,
                UnitCode = unitCode,
                Multiplier = multiplierScaled,
                IsDefault = isDefaultPurchase ? 1 : 0,
                Now = now
            },
            cancellationToken: ct));

        // Zero rows means no row, live or tombstoned, exists for this tenant, product and unit.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO product_pack_units
  (id, tenant_id, product_id, unit_code, multiplier_scaled, is_default_purchase, created_at, updated_at)
VALUES (@Id, @TenantId, @ProductId, @UnitCode, @Multiplier, @IsDefault, @Now, @Now)",
                new
                {
                    Id = Domain.Ulid.NewUlid(now),
                    TenantId = tenantId,
                    ProductId = productId,
                    UnitCode = unitCode,
                    Multiplier = multiplierScaled,
                    IsDefault = isDefaultPurchase ? 1 : 0,
                    Now = now
                },
                cancellationToken: ct));
        }
    }

    /// <summary>
    /// IsDefault is a long because the 1/0 column comes back from SQLite as a 64-bit integer.
    /// </summary>
    private sealed class Row
    {
        public string UnitCode { get; set; } = "";
        public long MultiplierScaled { get; set; }
        public long IsDefault { get; set; }
    }
}
