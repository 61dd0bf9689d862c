/*
 * Serves per-product bottle profiles and a bar variance report over the interval between two stock
 * counts. A profile holds a volume in ml, an optional full/empty weight pair and an optional
 * serving size. A PUT validates the body, checks the product's stock unit, upserts the row and
 * reloads it through LoadAsync. The same loader feeds the list endpoint and the report. The report
 * resolves two applied counts, has ConsumptionVariance.ComputeAsync produce quantities and costs,
 * then converts quantities to ml with the profiles; on Postgres all of its reads share one
 * repeatable-read transaction.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Içki şişe izleme (ML) — ürün başına şişe tanımı (hacim + opsiyonel ağırlık) ve
/// "Bar fiş · Varyans" raporu. Varyans şişe/kadeh verisinden değil, YYS'den üretilir:
/// stok artığı ile pos_lines kadeh satışından dönüştürülen ML tüketim farkı (şişe
/// bitişi sayılmıyor).
/// </summary>
public static class BottleProfiles
{
    /// <summary>Şişe tanımı yalnız stok birimi ADET (ör. şişe) veya LT (ör. likör) olan
    /// ürünlere eklenebilir; Çuval/Kg/Bidon gibi birimler reddedilir.</summary>
    public static bool IsSupportedUnit(string unit) =>
        string.Equals(unit, "ADET", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(unit, "LT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads need stock.count.view and the report needs cost.view. PUT and DELETE need
    /// product.manage and also pass the ModifyProducts license filter. Returns the builder so calls
    /// can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapBottleProfileEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/bottle-profiles", ListAsync).RequireAuthorization("stock.count.view");
        app.MapPut("/backoffice/bottle-profiles/{productId}", UpsertAsync)
           .RequireAuthorization("product.manage")
           .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));
        app.MapDelete("/backoffice/bottle-profiles/{productId}", DeleteAsync)
           .RequireAuthorization("product.manage")
           .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));
        app.MapGet("/backoffice/warehouse-reports/bar-variance", BarVarianceAsync)
           .RequireAuthorization("cost.view");
        return app;
    }

    /// <summary>
    /// Dapper target for LoadAsync; the quoted column aliases in its SQL must match these property
    /// names. The weights and serving are nullable because the request may omit them.
    /// </summary>
    private sealed class ProfileRow
    {
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public long VolumeMl { get; set; }
        public long? FullWeightG { get; set; }
        public long? EmptyWeightG { get; set; }
        public long? ServingMl { get; set; }
    }

    /// <summary>Şişe profili üst sınırları — maliyet/ağırlık için makul tavan. (ML: 50 L, KG: 100 kg.)</summary>
    public const int MaxVolumeMl = 50_000;
    /// <summary>Dolu/boş ağırlık tavanı, gram cinsinden (100 kg).</summary>
    public const int MaxWeightG = 100_000;

    /// <summary>
    /// Returns every profile of the tenant joined to its product, sorted by product name and then
    /// id. A profile whose product is soft-deleted stays in the table but is skipped here. The
    /// optional transaction lets the variance report read inside its snapshot.
    /// </summary>
    private static async Task<List<ProfileRow>> LoadAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        CancellationToken ct)
    {
        const string sql = """
            SELECT b.product_id AS "ProductId", p.name AS "ProductName", p.unit AS "Unit", b.volume_ml AS "VolumeMl",
                   b.full_weight_g AS "FullWeightG", b.empty_weight_g AS "EmptyWeightG", b.serving_ml AS "ServingMl"
              FROM product_bottle_profiles b
              JOIN products p ON p.id = b.product_id AND p.tenant_id = b.tenant_id
             WHERE b.tenant_id=@TenantId AND p.deleted_at IS NULL
             ORDER BY p.name, b.product_id
            """;
        return await conn.QueryListSafeAsync<ProfileRow>(new CommandDefinition(sql, new { TenantId = tenantId }, tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// One camelCase shape shared by the list items and the PUT response.
    /// </summary>
    private static object ToDto(ProfileRow r) => new
    {
        productId = r.ProductId,
        productName = r.ProductName,
        unit = r.Unit,
        volumeMl = r.VolumeMl,
        fullWeightG = r.FullWeightG,
        emptyWeightG = r.EmptyWeightG,
        servingMl = r.ServingMl,
    };

    /// <summary>
    /// The tenant comes only from the caller's claims; all profiles are returned, with no paging.
    /// </summary>
    private static async Task<IResult> ListAsync(ClaimsPrincipal user, IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await LoadAsync(conn, null, scope.TenantId, ct);
        return Results.Ok(new { items = rows.Select(ToDto) });
    }

    /// <summary>Dolu/boş/kadeh değerlerinin tutarlılık kontrolü (ML/KG) — yalnız PUT'ta.</summary>
    public static string? Validate(UpsertBottleProfileRequest r)
    {
        // Checks run in order and the first failure's message is returned; null means valid. For
        // example, 700 ml passes, while 0 or 50 001 fails.
        if (r.VolumeMl < 1 || r.VolumeMl > MaxVolumeMl) return $"Şişe hacmi 1–{MaxVolumeMl} ml olmalı.";
        // The weights must be both present or both absent. Full 1200 with no empty weight is
        // rejected.
        if ((r.FullWeightG is null) != (r.EmptyWeightG is null))
            return "Dolu ve boş ağırlık birlikte girilmeli.";
        if (r.FullWeightG is { } full && r.EmptyWeightG is { } empty)
        {
            // Only the lower bound of empty and the upper bound of full are checked here. The full
            // > empty rule below keeps both within 0–MaxWeightG. For example, full 1200 with empty
            // 450 passes, and equal weights fail.
            if (empty < 0 || full > MaxWeightG) return $"Ağırlık 0–{MaxWeightG} g olmalı.";
            if (full <= empty) return "Dolu ağırlık boş ağırlıktan büyük olmalı.";
        }
        // A serving must fit in one bottle: 40 ml in a 700 ml bottle passes, 800 ml fails.
        if (r.ServingMl is { } serving && (serving < 1 || serving > r.VolumeMl))
            return "Kadeh ölçüsü 1 ml ile şişe hacmi arasında olmalı.";
        return null;
    }

    private static async Task<IResult> UpsertAsync(string productId, UpsertBottleProfileRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Validation runs before a connection is opened, so a bad body never reaches the database.
        var error = Validate(request);
        if (error is not null)
            return Results.BadRequest(new { error, code = "BOTTLE_PROFILE_INVALID" });

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The unit comes from the product row, scoped to the tenant and excluding soft-deleted
        // products; no row gives 404.
        var unit = (await conn.QueryAsync<string>(
            new CommandDefinition(
                "SELECT unit FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = productId, scope.TenantId }, cancellationToken: ct))).AsList();
        if (unit.Count == 0)
            return Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" });
        // Products with units such as KG are refused here, even if the body itself is valid.
        if (!IsSupportedUnit(unit[0]))
            return Results.BadRequest(new
            {
                error = "Şişe tanımı yalnız stok birimi ADET ya da LT olan ürünlere eklenebilir.",
                code = "BOTTLE_PROFILE_UNIT_UNSUPPORTED",
            });

        // Keyed on (tenant_id, product_id): a second PUT overwrites every column, so omitted
        // weights or serving become NULL again.
        const string sql = """
            INSERT INTO product_bottle_profiles (tenant_id, product_id, volume_ml, full_weight_g, empty_weight_g, serving_ml, updated_at)
            VALUES (@TenantId, @Id, @VolumeMl, @FullWeightG, @EmptyWeightG, @ServingMl, @Now)
            ON CONFLICT (tenant_id, product_id) DO UPDATE SET
              volume_ml=excluded.volume_ml, full_weight_g=excluded.full_weight_g, empty_weight_g=excluded.empty_weight_g,
              serving_ml=excluded.serving_ml, updated_at=excluded.updated_at
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            scope.TenantId,
            Id = productId,
            request.VolumeMl,
            request.FullWeightG,
            request.EmptyWeightG,
            request.ServingMl,
            Now = clock.GetUtcNow(),
        }, cancellationToken: ct));
        // The product name and unit come from the join, so the whole tenant list is reloaded and
        // this product is picked out of it.
        var rows = await LoadAsync(conn, null, scope.TenantId, ct);
        var saved = rows.First(r => r.ProductId == productId);
        return Results.Ok(ToDto(saved));
    }

    private static async Task<IResult> DeleteAsync(string productId, ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Matches on tenant and product only; zero affected rows means there was no profile, which
        // gives 404.
        const string sql = "DELETE FROM product_bottle_profiles WHERE tenant_id=@TenantId AND product_id=@Id";
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new { scope.TenantId, Id = productId },
            cancellationToken: ct));
        return affected == 0 ? Results.NotFound() : Results.NoContent();
    }

    /// <summary>Miktar (UnitMinor, ölçekli) × şişe hacmi → ML. ADET → hacim × adet/ölçek;
    /// LT → miktar zaten litre (×1000). Birim asla karıştırılmaz.</summary>
    public static long ToMilliliters(long quantityScaled, string unit, long volumeMl) =>
        string.Equals(unit, "LT", StringComparison.OrdinalIgnoreCase)
            ? quantityScaled
            : (long)Math.Round((decimal)quantityScaled * volumeMl / 1000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Target of the counts query. AppliedAt stays untyped and is turned into an instant by
    /// ConsumptionVariance.ToInstant.
    /// </summary>
    private sealed class CountRow
    {
        public string Id { get; set; } = "";
        public string WarehouseId { get; set; } = "";
        public string DocumentNo { get; set; } = "";
        public string Status { get; set; } = "";
        public object? AppliedAt { get; set; }
    }

    /// <summary>
    /// Compares two applied counts of one warehouse in the caller's branch. Checks run in order:
    /// ids present, both found, both applied, same warehouse, then time order.
    /// </summary>
    private static async Task<IResult> BarVarianceAsync(string fromCountId, string toCountId, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fromCountId) || string.IsNullOrWhiteSpace(toCountId))
            return Results.BadRequest(new
            {
                error = "'fromCountId' ve 'toCountId' gerekli.",
                code = "BAR_VARIANCE_COUNTS_REQUIRED",
            });

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Only Postgres gets a transaction. At RepeatableRead the counts, count lines, consumption
        // and profiles all come from one snapshot. Other dialects use a null transaction and read
        // separately.
        using var tx = dialect == SqlDialect.Postgres ? conn.BeginTransaction(IsolationLevel.RepeatableRead) : null;

        // Both counts are fetched in one query, restricted to the caller's tenant and branch;
        // UlidParam adapts each parameter to the dialect.
        var countsSql = $"""
            SELECT c.id AS "Id", c.warehouse_id AS "WarehouseId", c.document_no AS "DocumentNo", c.status AS "Status",
                   c.applied_at AS "AppliedAt"
              FROM stock_counts c
             WHERE c.tenant_id={dialect.UlidParam("@TenantId")} AND c.branch_id={dialect.UlidParam("@BranchId")}
               AND c.id IN ({dialect.UlidParam("@A")}, {dialect.UlidParam("@B")})
            """;
        // Ids are trimmed both for the query and for the matching below.
        var counts = (await conn.QueryListSafeAsync<CountRow>(new CommandDefinition(countsSql,
            new { scope.TenantId, scope.BranchId, A = fromCountId.Trim(), B = toCountId.Trim() }, tx,
            cancellationToken: ct))).ToList();
        // If the same id is passed twice, both variables get the same row, and the firstAt >=
        // secondAt check rejects the request.
        var first = counts.FirstOrDefault(c => c.Id == fromCountId.Trim());
        var second = counts.FirstOrDefault(c => c.Id == toCountId.Trim());
        if (first is null || second is null)
            return Results.NotFound(new { error = "Sayım bulunamadı.", code = "COUNT_NOT_FOUND" });
        // firstAt and secondAt are bound here only when both counts are APPLIED and their times
        // convert; otherwise the response is 400.
        if (first.Status != "APPLIED" || second.Status != "APPLIED" ||
            ConsumptionVariance.ToInstant(first.AppliedAt) is not { } firstAt
            || ConsumptionVariance.ToInstant(second.AppliedAt) is not { } secondAt)
            return Results.BadRequest(new { error = "İki sayım da uygulanmış olmalı.", code = "BAR_VARIANCE_COUNT_NOT_APPLIED" });
        if (first.WarehouseId != second.WarehouseId)
            return Results.BadRequest(new { error = "İki sayım aynı depoya ait olmalı.", code = "BAR_VARIANCE_WAREHOUSE_MISMATCH" });
        // The first count must be applied strictly earlier; equal times are rejected.
        if (firstAt >= secondAt)
            return Results.BadRequest(new { error = "İlk sayım ikinciden önce uygulanmış olmalı.", code = "BAR_VARIANCE_ORDER" });

        // The distinct products on the closing count's lines are handed to ComputeAsync.
        var linesSql = "SELECT DISTINCT l.product_id FROM stock_count_lines l WHERE l.count_id=" + dialect.UlidParam("@Id");
        var countedDuringApply = (await conn.QueryAsync<string>(new CommandDefinition(linesSql,
            new { Id = second.Id }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        // Both window bounds are moved 1 ms past the applied times. For example, a count applied
        // at 10:00:00.000 gives a bound of 10:00:00.001.
        var bufferedApplySlice = TimeSpan.FromMilliseconds(1);
        var report = await ConsumptionVariance.ComputeAsync(
            conn, tx, dialect, scope.TenantId, scope.BranchId, firstAt + bufferedApplySlice, secondAt + bufferedApplySlice,
            first.WarehouseId, null, ct, countedDuringApply);

        // Profiles whose product unit is not ADET or LT are dropped, so those items report null ml
        // values.
        var profiles = (await LoadAsync(conn, tx, scope.TenantId, ct))
            .Where(p => IsSupportedUnit(p.Unit)).ToDictionary(p => p.ProductId, StringComparer.Ordinal);
        // Commits only after every read; with a null transaction nothing happens.
        tx?.Commit();

        return Results.Ok(new
        {
            warehouseId = first.WarehouseId,
            fromCount = new { id = first.Id, documentNo = first.DocumentNo, appliedAt = firstAt },
            toCount = new { id = second.Id, documentNo = second.DocumentNo, appliedAt = secondAt },
            totals = new
            {
                actualCostMinor = report.ActualCostMinor,
                theoreticalCostMinor = report.TheoreticalCostMinor,
                wasteCostMinor = report.WasteCostMinor,
                varianceCostMinor = report.VarianceCostMinor,
            },
            missingCostCount = report.MissingCostCount,
            itemsTruncated = report.ItemsTruncated,
            items = report.Items.Select(i =>
            {
                // A product without a profile leaves profile null, so all of its ml fields are
                // null.
                profiles.TryGetValue(i.ProductId, out var profile);
                // Delegates to ToMilliliters. With ADET, a quantity of 1500 and a 700 ml bottle
                // give 1500 × 700 / 1000 = 1050 ml. With LT, 1500 is returned unchanged as 1500
                // ml.
                long? ml(long quantity) =>
                    profile is null ? null : BottleProfiles.ToMilliliters(quantity, i.Unit, profile.VolumeMl);
                var varianceMl = ml(i.VarianceQuantity);
                var servingMl = profile?.ServingMl;
                // varianceServings is in tenths of a serving: -120 ml at a 40 ml serving gives
                // -1200 / 40 = -30, that is -3.0 servings. Both the purchased and the theoretical
                // figures fold in several ComputeAsync quantities. priceBasisEffectPermille is
                // |variance| × 10 000 / theoretical, so 30 over 1000 gives 300, and it is null
                // when the theoretical quantity is zero or less.
                return new
                {
                    productId = i.ProductId,
                    productName = i.ProductName,
                    unit = i.Unit,
                    openingQuantity = i.OpeningQuantity,
                    closingQuantity = i.ClosingQuantity,
                    purchasedOrProducedQuantity = i.PurchasedQuantity + i.TransferredQuantity + i.ProducedQuantity,
                    actualQuantity = i.ActualQuantity,
                    theoreticalQuantity = i.TheoreticalQuantity + i.ProductionUsedQuantity,
                    wasteQuantity = i.WasteQuantity,
                    varianceQuantity = i.VarianceQuantity,
                    actualMl = ml(i.ActualQuantity),
                    theoreticalMl = ml(i.TheoreticalQuantity + i.ProductionUsedQuantity),
                    varianceMl,
                    // Kadeh ölçüsü (profilde) tanımlıysa fark tam şu kadar kadeh satışına denk.
                    varianceServings = varianceMl is { } v && profile?.ServingMl is > 0 and { } s
                        ? (long?)Math.Round((decimal)v * 10 / s, MidpointRounding.AwayFromZero) // virgülden 1 hane
                        : null,
                    servingMl,
                    unitCostMinor = i.UnitCostMinor,
                    usesFallbackCost = i.UsesFallbackCost,
                    varianceCostMinor = i.VarianceCostMinor,
                    priceBasisEffectPermille = i.TheoreticalQuantity + i.ProductionUsedQuantity <= 0
                        ? null
                        : (long?)Math.Round(Math.Abs(i.VarianceQuantity) * 10_000m /
                            (i.TheoreticalQuantity + i.ProductionUsedQuantity), MidpointRounding.AwayFromZero),
                };
            }),
        });
    }
}
