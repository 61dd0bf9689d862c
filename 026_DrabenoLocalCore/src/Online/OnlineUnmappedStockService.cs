/*
 * Applies product mappings retroactively to online marketplace lines that were recorded against a
 * placeholder product, in two passes run by ApplyAsync. The first pass rewrites open check lines
 * to the mapped product with a fresh VAT split, then recalculates each affected check's totals.
 * The second pass collects sale lines from closed sales, nets out restocked returns, and hands
 * them to RecipeService to record stock. Each pass opens its own connection and serializable
 * transaction, so a failure in the second pass leaves the first pass's committed changes in place.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online pazaryeri eşlemesinin geriye dönük uygulanması.
///
/// Eşlemesiz kalemler gizli sanal ürüne düşer. Bu servis, sonradan eşlemesi tanımlanan kalemleri düzeltir:
///  • AÇIK adisyon satırı (Open, satış yok): satır ürün, birim ve KDV bilgisiyle gerçek ürüne çevrilir; platform adı
///    mutfak adı boşsa oraya yazılır; adisyon toplamları yeniden hesaplanır.
///  • Satışa dönmüş sipariş (Completed/PartiallyRefunded/Refunded): satış satırının stoğu güncel eşlemeyle düşülür;
///    eşlemeden önce stoğa iade edilen miktar düşülmez. Deposu çözülemeyen satırlar atlanır.
/// Tekrar çalıştırmak güvenlidir: düzeltilen açık satır artık sanal ürünü taşımaz; satış satırları yalnız online stok
/// ürünü boşken işlenir.
/// </summary>
public sealed class OnlineUnmappedStockService
{
    /// <summary>
    /// The factory is called once per pass, so the two passes never share a connection or a
    /// transaction.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly RecipeService _recipes;
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineUnmappedStockService> _log;

    public OnlineUnmappedStockService(IDbConnectionFactory factory, SqlDialect dialect, RecipeService recipes, TimeProvider clock,
        ILogger<OnlineUnmappedStockService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _recipes = recipes;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// SwappedLines is the number of open check lines rewritten; CorrectedSaleLines is whatever
    /// count RecipeService reports for the sale lines it processed.
    /// </summary>
    public sealed record Result(int SwappedLines, int CorrectedSaleLines);

    /// <summary>
    /// A null tenantId or providerCode removes that filter in both queries, so passing both as null
    /// covers every tenant and provider. userId and terminalId are used only by the closed-sale
    /// pass.
    /// </summary>
    public async Task<Result> ApplyAsync(string? tenantId, string? providerCode, string? userId, string? terminalId, CancellationToken ct)
    {
        var swapped = await SwapOpenCheckLinesAsync(tenantId, providerCode, ct);
        var corrected = await CorrectClosedSalesAsync(tenantId, providerCode, userId, terminalId, ct);
        // Logs only when at least one line changed, so repeated runs with nothing to fix stay
        // quiet.
        if (swapped + corrected > 0)
            _log.LogInformation("Eşlenmemiş online kalem eşlendi: {Swapped} açık adisyon satırı gerçek ürüne çevrildi, {Corrected} satış satırının stoğu düşüldü.",
                swapped, corrected);
        return new Result(swapped, corrected);
    }

    /// <summary>
    /// Filled by Dapper through the quoted column aliases in the open-line query. VatRateBp is read
    /// as long and narrowed to int before use.
    /// </summary>
    private sealed class OpenLineRow
    {
        public string LineId { get; set; } = "";
        public string CheckId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string PlatformName { get; set; } = "";
        public long LineTotal { get; set; }
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public long VatRateBp { get; set; }
    }

    /// <summary>Açık adisyon satırları: gizli sanal ürüne düşmüş, ŞİMDİ eşlemesi olan satırlar gerçek ürüne çevrilir.</summary>
    private async Task<int> SwapOpenCheckLinesAsync(string? tenantId, string? providerCode, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation keeps the selected lines and their mappings from changing between
        // the read and the updates that depend on it.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A line qualifies only if it still points at a placeholder product, its check is Open
            // with no sale and the line is not voided. It also needs a mapping for its external
            // ref to an active, non-deleted product. A mapping to a deleted or inactive product
            // leaves the line untouched until that product is restored.
            var rows = (await conn.QueryAsync<OpenLineRow>(new CommandDefinition(
                """
                SELECT l.id AS "LineId", l.check_id AS "CheckId", o.tenant_id AS "TenantId", o.branch_id AS "BranchId",
                       l.product_name AS "PlatformName", l.line_total AS "LineTotal",
                       p.id AS "ProductId", p.name AS "ProductName", p.unit AS "Unit", p.vat_rate_bp AS "VatRateBp"
                  FROM restaurant_check_lines l
                  JOIN restaurant_checks c ON c.id = l.check_id
                  JOIN online_marketplace_orders o ON o.check_id = c.id
                  JOIN products ph ON ph.id = l.product_id AND ph.is_online_placeholder = 1
                  JOIN online_marketplace_product_mappings m
                    ON m.tenant_id = o.tenant_id AND m.provider_code = o.provider_code AND m.provider_item_id = l.external_item_ref
                  JOIN products p ON p.id = m.product_id AND p.deleted_at IS NULL AND p.is_active = 1
                 WHERE (@TenantId IS NULL OR o.tenant_id = @TenantId) AND (@ProviderCode IS NULL OR o.provider_code = @ProviderCode)
                   AND c.lifecycle_status = 'Open' AND c.sale_id IS NULL AND NOT l.is_voided
                """,
                new { TenantId = tenantId, ProviderCode = providerCode }, tx, cancellationToken: ct))).ToList();
            // Commits the empty read-only transaction so nothing is left pending.
            if (rows.Count == 0) { tx.Commit(); return 0; }

            foreach (var r in rows)
            {
                // The line total is treated as VAT-inclusive gross. For example, 11800 minor units
                // at 1800 bp gives about 1800 VAT and 10000 net.
                var vat = new VatRateBp((int)r.VatRateBp);
                var split = MoneyMath.ExtractVatFromGross(new MoneyMinor(r.LineTotal), vat);
                // Net is computed as total minus VAT, so net plus VAT always equals the original
                // line total. COALESCE fills kitchen_name with the platform name only when it is
                // null. The row_version increment marks the line as changed.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_check_lines
                       SET product_id=@ProductId, product_name=@ProductName, unit=@Unit, vat_rate_bp=@VatRateBp, tax_mode='inclusive',
                           vat_amount=@Vat, line_net=@Net, kitchen_name=COALESCE(kitchen_name, @PlatformName), row_version=row_version+1
                     WHERE id=@LineId
                    """, new
                    {
                        LineId = r.LineId, ProductId = r.ProductId, ProductName = r.ProductName, Unit = r.Unit, VatRateBp = vat.BasisPoints,
                        Vat = split.Minor, Net = r.LineTotal - split.Minor, PlatformName = r.PlatformName
                    }, tx, cancellationToken: ct));
            }

            // Each affected check is recalculated once, summing every non-voided line on it,
            // including lines this pass did not touch. AsLong lets the dialect cast the SUM to an
            // integer type.
            foreach (var checkId in rows.Select(r => r.CheckId).Distinct(StringComparer.Ordinal))
                await conn.ExecuteAsync(new CommandDefinition(
                    $"""
                    UPDATE restaurant_checks
                       SET subtotal_net=(SELECT COALESCE({_dialect.AsLong("SUM(line_net)")},0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
                           tax_total=(SELECT COALESCE({_dialect.AsLong("SUM(vat_amount)")},0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
                           row_version=row_version+1
                     WHERE id=@Id
                    """, new { Id = checkId }, tx, cancellationToken: ct));

            tx.Commit();
            return rows.Count;
        }
        catch
        {
            // Rolls back every line and check update made in this pass, then rethrows to the
            // caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Satışa dönmüş siparişlerde gizli sanal ürüne düşmüş, ŞİMDİ eşlemesi olan satış satırlarının stoğu
    /// güncel eşlemeyle düşülür.</summary>
    private async Task<int> CorrectClosedSalesAsync(string? tenantId, string? providerCode, string? userId, string? terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Only sale lines with no online stock product recorded yet are picked up. The
            // warehouse comes from the sale terminal's active warehouse, or else the branch's
            // default warehouse, then the lowest id. Quantity is reduced by restocked returns, so
            // a sale of 3 with 1 restocked yields 2.
            var lines = await SafeListQuery.QueryListSafeAsync<OnlineMappedSaleLine>(conn, new CommandDefinition(
                """
                SELECT s.id AS "SaleId", sl.id AS "SaleLineId", s.tenant_id AS "TenantId", s.branch_id AS "BranchId",
                       -- Satışın deposu (SalesService ile aynı kural): kasanın bağlı etkin deposu, yoksa şubenin varsayılanı.
                       COALESCE(
                         (SELECT w.id FROM terminals t JOIN warehouses w ON w.id = t.warehouse_id AND w.is_active = 1 AND w.deleted_at IS NULL
                           WHERE t.id = s.terminal_id),
                         (SELECT w.id FROM warehouses w WHERE w.tenant_id = s.tenant_id AND w.branch_id = s.branch_id AND w.deleted_at IS NULL
                           ORDER BY w.is_default DESC, w.id LIMIT 1)) AS "WarehouseId",
                       m.product_id AS "ProductId",
                       -- Eşlemeden ÖNCE stoğa-geri iade edilen miktar fiziksel olarak döndü → düşülmez; zayi iade tüketilmiştir.
                       sl.quantity - COALESCE((SELECT SUM(rl.returned_quantity) FROM return_lines rl
                                                WHERE rl.original_sale_line_id = sl.id AND rl.disposition = 'restock'), 0) AS "QuantityScaled"
                  FROM sale_lines sl
                  JOIN sales s ON s.id = sl.sale_id
                  JOIN products ph ON ph.id = sl.product_id AND ph.is_online_placeholder = 1
                  JOIN online_marketplace_orders o ON o.sale_id = s.id
                  JOIN online_marketplace_product_mappings m
                    ON m.tenant_id = s.tenant_id AND m.provider_code = o.provider_code AND m.provider_item_id = sl.external_item_ref
                 WHERE sl.online_stock_product_id IS NULL AND sl.external_item_ref IS NOT NULL
                   AND s.status IN ('Completed','PartiallyRefunded','Refunded')
                   AND (@TenantId IS NULL OR s.tenant_id = @TenantId) AND (@ProviderCode IS NULL OR o.provider_code = @ProviderCode)
                """,
                new { TenantId = tenantId, ProviderCode = providerCode }, tx, cancellationToken: ct));
            // Deposu çözülemeyen satırlar atlanır.
            var rows = lines.Where(l => !string.IsNullOrEmpty(l.WarehouseId)).ToList();
            // Commits the read-only transaction when no line has a resolvable warehouse.
            if (rows.Count == 0) { tx.Commit(); return 0; }

            // RecipeService shares this connection and transaction, so its stock writes commit or
            // roll back with this pass. The current UTC time from the injected clock is passed in
            // as the timestamp.
            var corrected = await _recipes.RecordOnlineMappedSaleStockAsync(conn, tx, userId, terminalId, rows, _clock.GetUtcNow(), ct);
            tx.Commit();
            return corrected;
        }
        catch
        {
            // Discards any stock writes made by RecipeService in this transaction, then rethrows.
            tx.Rollback();
            throw;
        }
    }
}
