using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Pos.ParkedSales;

/// <summary>
/// Bekletilmis satir fiyatlarinin guvenilirlik kurallari.
/// <list type="bullet">
/// <item><description><see cref="NormalizeVariants"/> — eksik VariantId → "".</description></item>
/// <item><description><see cref="OverridesMatchParkedPricesAsync"/> — fiyat overridelarini referans verilen bekletilmis satislarla karsilastirir.</description></item>
/// <item><description><see cref="UntrustedLinesAsync"/> — katalog fiyatina ya da onceki geri yuklemeye uymayan satirlari bulur.</description></item>
/// </list>
/// </summary>
public static class ParkedSalePriceGuard
{
    /// <summary>Tek istekte referans verilebilecek en fazla bekletilmis satis sayisi.</summary>
    private const int MaxReferencedSales = 20;

    /// <summary>
    /// Kapanmis bekletilmis satislarin fiyat referansi olarak kabul edildigi pencere.
    /// </summary>
    public static readonly TimeSpan ClosedGrace = TimeSpan.FromHours(24);

    /// <summary>
    /// Eksik VariantId → "" olarak normalize eder; diger satirlar oldugu gibi kalir.
    /// </summary>
    public static IReadOnlyList<ParkedSaleLine> NormalizeVariants(IReadOnlyList<ParkedSaleLine> lines)
        => lines.Select(l => l.VariantId is null ? l with { VariantId = "" } : l).ToList();

    /// <summary>
    /// Fiyat overridelari yalniz cagiran terminalde geri yuklenmis (ya da pencere icinde kapanmis)
    /// bekletilmis satislarin satirlarina uyduklarinda kabul edilir. Id'ler suzulur; bos ya da
    /// <see cref="MaxReferencedSales"/> ustu liste → false (fail-closed).
    /// </summary>
    public static async Task<bool> OverridesMatchParkedPricesAsync(
        System.Data.IDbConnection conn,
        AuthenticatedScope scope,
        IReadOnlyCollection<string>? parkedSaleIds,
        IEnumerable<(string ProductId, string? VariantId, long Price)> overrides,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Blank ids are dropped and duplicates collapse before counting, so 25 entries naming 20
        // distinct sales still pass the limit below.
        var ids = (parkedSaleIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        // An empty list or more than 20 distinct ids rejects every override at once, without
        // querying.
        if (ids.Count == 0 || ids.Count > MaxReferencedSales) return false;
        var cmd = new CommandDefinition(
            """
            SELECT lines_json FROM parked_sales
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id IN @Ids AND restored_terminal_id=@TerminalId
               AND (status='Restored' OR (status='Closed' AND closed_at >= @ClosedSince))
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId, Ids = ids, ClosedSince = now - ClosedGrace },
            cancellationToken: ct);
        // Only sales restored on this terminal, or closed within the last 24 hours, supply allowed
        // prices. Ids from other terminals or branches add nothing.
        var lines = await conn.QueryAsync<string>(cmd);
        var allowed = new AllowedPrices();
        foreach (var json in lines) allowed.AddFromJson(json);
        // An empty override list returns true once the ids pass the checks above, since All is
        // true on an empty sequence. A null VariantId is compared as "".
        return overrides.All(o => allowed.Contains(o.ProductId, o.VariantId ?? string.Empty, o.Price));
    }

    private sealed class CatalogPriceRow
    {
        public string Id { get; set; } = "";
        public long EffectivePrice { get; set; }
        public long? SecondSalePrice { get; set; }
    }

    /// <summary>
    /// Geri yuklemede satirin taban fiyati ya katalog/sube/varyant fiyatina ya da ikinci satis fiyatina
    /// uymali ya da ayni terminalde onceden geri yuklenmis satirlardaki degere esit olmali; aksi halde
    /// satir guvensiz sayilir. Negatif ya da tutarsiz degistiricili satirlar dogrudan guvensizdir.
    /// </summary>
    public static async Task<IReadOnlyList<ParkedSaleLine>> UntrustedLinesAsync(
        System.Data.IDbConnection conn,
        SqlDialect dialect,
        AuthenticatedScope scope,
        IReadOnlyList<ParkedSaleLine> lines,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var untrusted = new List<ParkedSaleLine>();
        var priced = new List<ParkedSaleLine>();
        foreach (var line in lines)
        {
            // Lines with no ProductId are neither priced nor reported, so they never appear in the
            // result.
            if (string.IsNullOrEmpty(line.ProductId)) continue;
            var modifiers = line.Modifiers ?? Array.Empty<ParkedSaleLineModifier>();
            // Without BasePriceMinor the unit price is its own base, so the modifiers must sum to
            // zero. Example: base 1000 with deltas 150 and 50 requires UnitPriceMinor 1200.
            var baseMinor = line.BasePriceMinor ?? line.UnitPriceMinor;
            // Negatif degistirici ya da fiyat != taban + degistiriciler: satir reddedilir.
            if (modifiers.Any(m => m.PriceDelta < 0) || baseMinor + modifiers.Sum(m => m.PriceDelta) != line.UnitPriceMinor)
            {
                untrusted.Add(line);
                continue;
            }
            priced.Add(line);
        }
        // With nothing left to price, all queries are skipped and only the lines rejected above
        // are returned.
        if (priced.Count == 0) return untrusted;
        var productIds = priced.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        var cmd = new CommandDefinition(
            $"""
            SELECT p.id AS Id, {dialect.Coalesce}(bp.sale_price, p.sale_price) AS EffectivePrice,
                   p.second_sale_price AS SecondSalePrice
              FROM products p
              LEFT JOIN branch_prices bp
                ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
             WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.deleted_at IS NULL
            """, new { scope.TenantId, scope.BranchId, Ids = productIds }, cancellationToken: ct);
        var catalog = (await conn.QueryAsync<CatalogPriceRow>(cmd)).ToDictionary(r => r.Id, StringComparer.Ordinal);
        var variantPrices = await VariantLinePricing.LoadOwnPricesAsync(
            conn, null, scope.TenantId, priced.Select(l => l.VariantId), ct);
        // Bu terminalde geri yuklenmis (ya da pencere icinde kapanmis) satislarin satirlari.
        var restored = new AllowedPrices();
        var restoredCmd = new CommandDefinition(
            """
            SELECT lines_json FROM parked_sales
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND restored_terminal_id=@TerminalId
               AND (status='Restored' OR (status='Closed' AND closed_at >= @ClosedSince))
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId, ClosedSince = now - ClosedGrace },
            cancellationToken: ct);
        var restoredLines = await conn.QueryAsync<string>(restoredCmd);
        foreach (var json in restoredLines) restored.AddFromJson(json);
        foreach (var line in priced)
        {
            var productId = line.ProductId;
            var variantId = line.VariantId ?? string.Empty;
            // The base price is compared, not the unit price. The modifiers were already checked
            // above to add up to the unit price.
            var unit = line.BasePriceMinor ?? line.UnitPriceMinor;
            var trusted = false;
            if (catalog.TryGetValue(productId, out var row))
            {
                // Varyant ayni urune aitse varyantin kendi fiyati, degilse katalog fiyati esas alinir.
                var catalogPrice = variantId.Length > 0 && variantPrices.TryGetValue(variantId, out var vp)
                    && string.Equals(vp.Item1, productId, StringComparison.Ordinal)
                        ? vp.Item2
                        : row.EffectivePrice;
                // A null SecondSalePrice never equals unit, so then only the effective or variant
                // price can match.
                if (unit == catalogPrice || unit == row.SecondSalePrice) trusted = true;
            }
            // Katalog eslesmediyse ayni fiyatla onceden geri yuklenmis satir dogrulanmis sayilir.
            if (!trusted && !restored.Contains(productId, variantId, unit))
                untrusted.Add(line);
        }
        return untrusted;
    }

    /// <summary>
    /// Gecerli fiyat kumesi: variant'siz satirlar her variant icin taban fiyati saymaya devam eder.
    /// </summary>
    private sealed class AllowedPrices
    {
        private readonly HashSet<(string ProductId, string? VariantId, long Price)> _exact = new();
        private readonly HashSet<(string ProductId, long Price)> _legacy = new();

        public void Add(ParkedSaleLine line)
        {
            if (string.IsNullOrEmpty(line.ProductId)) return;
            var unit = line.BasePriceMinor ?? line.UnitPriceMinor;
            // A null VariantId goes to the legacy set and matches any variant of the product. ""
            // is exact and matches only lines without a variant.
            if (line.VariantId is null) _legacy.Add((line.ProductId, unit));
            else _exact.Add((line.ProductId, line.VariantId, unit));
        }

        public bool Contains(string productId, string variantId, long price)
            => _exact.Contains((productId, variantId, price)) || _legacy.Contains((productId, price));

        public void AddFromJson(string json)
        {
            try
            {
                // A "null" document yields no lines. A malformed row adds nothing, but the other
                // rows still count.
                var lines = JsonSerializer.Deserialize<List<ParkedSaleLine>>(json, JsonOptions) ?? new();
                foreach (var line in lines) Add(line);
            }
            catch (JsonException)
            {
                // Bozuk JSON: izin sayilmaz, cagiran guvenilmeyene duser.
            }
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
