/*
 * Records restaurant stock effects and keeps recipe costing: reading a product's active recipe
 * with cost and margin, publishing or deactivating recipe versions through RecipeVersionCore,
 * listing products by recipe status, deducting stock for online-mapped sale lines, writing manual
 * and cancellation waste, and running production. Public methods that take only a scope open their
 * own connection and call RestaurantGuard.EnsureAsync before any work. Methods that take a
 * connection and transaction write inside the caller's transaction and leave commit or rollback to
 * it. LoadStockInfoAsync supplies product data and per-product unit bridges to every path.
 * BuildSaleContextAsync builds the SaleRecipeContext used to split a sold or cancelled line into
 * components. Each stock write inserts a stock_movements row, emits it through StockMovementEvents
 * and applies the same delta through UpsertSnapshotAsync, guarded by a source_event_id looked up
 * before the insert.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Warehouses;
using Drabeno.Primitives;
using System.Data;
using static Dapper.SqlMapper;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Restoran reçete, maliyet, üretim ve fire servisi. Reçetesi olan ürünün tüketimi
/// bileşenlerinden düşülür; reçetesi olmayan ürün kendi stokundan düşer.
/// </summary>
public sealed class RecipeService
{
    /// <summary>
    /// Each scope-based public method creates and opens its own connection from this factory. The
    /// online-mapping and cancel-waste methods use the connection they are given instead.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Read once per operation through GetUtcNow. One value then stamps every row written in that
    /// operation.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional, because the constructor defaults it to null. It is only passed through to the
    /// RestaurantGuard calls.
    /// </summary>
    private readonly TenantCapabilityCache? _capabilities;

    public RecipeService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        TenantCapabilityCache? capabilities = null)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _capabilities = capabilities;
    }

    // =================== ONLINE SİPARİŞ EŞLEMESİ ===================

    /// <summary>Online siparişten eşlenen satış satırları için stok düşümünü yazar.
    /// Firma reçete modülü açıksa ve ürünün aktif reçetesi varsa bileşenler düşülür;
    /// yoksa stok takipli ürünün kendisi düşülür. Her satır yalnız bir kez işlenir
    /// (sale_lines.online_stock_product_id işaretiyle); işlenen satır sayısı döner.</summary>
    public async Task<int> RecordOnlineMappedSaleStockAsync(
        IDbConnection conn, IDbTransaction tx, string userId, string terminalId,
        IReadOnlyList<OnlineMappedSaleLine> lines, DateTimeOffset nowOffset,
        CancellationToken ct)
    {
        // Counts sale lines whose marker update succeeded. A line is counted even when it then
        // writes no movement, for example because its quantity is zero or its product has no
        // recipe and no stock tracking.
        var done = 0;
        // Round-trip "O" text of the caller's timestamp, used for occurred_at and created_at. The
        // DateTimeOffset itself goes to the event emitter.
        var now = nowOffset.ToString("O");
        // Lines are grouped by tenant so that the module check, recipe context and stock lookup
        // run once per tenant. They never run once per line.
        foreach (var tenantGroup in lines.GroupBy(l => l.TenantId, StringComparer.Ordinal))
        {
            var productIds = tenantGroup.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray();
            // The recipe module is checked per tenant. When it is off, recipes are not loaded and
            // the empty context is used.
            var recipeEnabled = await RestaurantGuard.IsRecipeModuleEnabledAsync(
                conn, tenantGroup.Key, tx, ct, _capabilities);
            var recipeCtx = recipeEnabled
                ? await BuildSaleContextAsync(conn, tx, tenantGroup.Key, productIds, ct)
                : SaleRecipeContext.Empty;
            // Holds only the sold products, not their components. Components are resolved inside
            // the recipe context.
            var stock = await LoadStockInfoAsync(conn, tx, tenantGroup.Key, productIds, ct);

            foreach (var line in tenantGroup)
            {
                // Products missing from the lookup, because they are deleted or belong to another
                // tenant, are skipped before the marker is written, so the line stays unmarked.
                if (!stock.TryGetValue(line.ProductId, out var product)) continue;
                // Satır daha önce işlendiyse işaret dolu olduğundan güncelleme etkisiz kalır.
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE sale_lines SET online_stock_product_id=@ProductId WHERE id=@Id AND online_stock_product_id IS NULL",
                    new { line.ProductId, Id = line.SaleLineId }, tx, cancellationToken: ct));
                // Zero rows means the marker was already set or the sale line id does not exist.
                // Either way nothing more is written for that line.
                if (affected == 0) continue;
                done++;
                // A zero or negative quantity still leaves the line marked and counted, but
                // produces no movement.
                if (line.QuantityScaled <= 0) continue;
                if (recipeCtx.HasRecipe(line.ProductId))
                {
                    // Numbers the component movements of one line. The counter is incremented only
                    // after the zero check, so components with quantities 5, 0 and 3 get the ids
                    // "-C1" and "-C2".
                    var seq = 0;
                    // Resolved in the product's own stock unit with an empty modifier list. Online
                    // lines carry no option effects here.
                    foreach (var c in recipeCtx.Resolve(
                        line.ProductId, product.Unit, line.QuantityScaled, [])
                        .Components)
                    {
                        if (c.BaseQtyScaled <= 0) continue;
                        await WriteMappedSaleMovementAsync(conn, tx, line, userId, terminalId,
                            Ulid.Derive("OMAP", $"{line.SaleLineId}-C{++seq}"),
                            c.ComponentProductId, -c.BaseQtyScaled, c.Unit, c.UnitCostMinor,
                            c.CostMinor, now, nowOffset, ct);
                    }
                    // A product with a recipe is never deducted itself, even when it tracks stock.
                    continue;
                }

                // Without a recipe, only stock-tracked products produce a movement.
                if (!product.TrackStock) continue;
                // The cost is the purchase price multiplied by the scaled quantity, rounded
                // half-up. The same purchase price is stored as the unit cost.
                var costTotal = MoneyMath.MultiplyByQuantity(
                    new MoneyMinor(product.PurchasePrice),
                    new QuantityScaled(line.QuantityScaled),
                    RoundingMode.HalfUp).Minor;
                // The whole-product movement uses the sale line id alone as the derive input.
                // Component movements append "-C{n}", so the two kinds do not share an id.
                await WriteMappedSaleMovementAsync(conn, tx, line, userId, terminalId,
                    Ulid.Derive("OMAP", line.SaleLineId), line.ProductId, -line.QuantityScaled,
                    product.Unit, product.PurchasePrice, costTotal, now, nowOffset, ct);
            }
        }

        return done;
    }

    /// <summary>Eşlenen satış için tek stok hareketini yazar; aynı kaynak olay kimliği
    /// zaten varsa hiçbir şey yapmaz.</summary>
    private async Task WriteMappedSaleMovementAsync(IDbConnection conn, IDbTransaction tx,
        OnlineMappedSaleLine line, string userId, string terminalId, string sourceEventId,
        string productId, long signedQty, string unit, long unitCost, long totalCost,
        string now, DateTimeOffset nowOffset, CancellationToken ct)
    {
        // This is a second guard after the sale_lines marker. A movement with this source id that
        // already exists is left as it is, and no event or snapshot change follows.
        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM stock_movements WHERE source_event_id=@Sid",
            new { Sid = sourceEventId }, tx, cancellationToken: ct));
        if (existing is not null) return;
        // The row id is new on each call. Duplicate detection relies only on source_event_id.
        var movementId = Ulid.NewUlid();
        // The row has an empty variant_id, movement and document type SALE, the sale id as
        // document_id and reason ONLINE_MAPPING. occurred_at and created_at get the same
        // timestamp.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO stock_movements
             (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
              unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id, reason_code, occurred_at, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, '', 'SALE', @Quantity, @Unit,
              @UnitCost, @TotalCost, @SaleId, 'SALE', @UserId, @TerminalId, @Sid, 'ONLINE_MAPPING', @Now, @Now)
            """,
            new
            {
                Id = movementId, line.TenantId, line.BranchId, line.WarehouseId, ProductId = productId,
                Quantity = signedQty, Unit = unit, UnitCost = unitCost, TotalCost = totalCost,
                line.SaleId, UserId = userId, TerminalId = terminalId, Sid = sourceEventId,
                Now = now
            }, tx, cancellationToken: ct));
        // Emits the same movement data in the same transaction, so the event is kept or discarded
        // together with the row.
        await StockMovementEvents.EmitAsync(conn, tx, _dialect, line.TenantId, line.BranchId,
            terminalId,
            new StockMovementEvents.Movement(movementId, line.WarehouseId, productId, "",
                null, MovementType: "SALE", signedQty, unit,
                unitCost, totalCost, line.SaleId,
                DocumentType: "SALE", null, null,
                null, null, sourceEventId,
                null, "ONLINE_MAPPING", null, userId),
            nowOffset, ct);
        // The snapshot delta equals the signed quantity, which is negative for these deductions.
        await UpsertSnapshotAsync(conn, tx, line.TenantId, line.BranchId, line.WarehouseId,
            productId, signedQty, movementId, now, ct);
    }

    // =================== REÇETE ===================

    /// <summary>Ürünün aktif reçetesi + kalem ve maliyet özeti. Ürün tenant'a ait değilse null.</summary>
    public async Task<RecipeView?> GetRecipeAsync(AuthenticatedScope scope, string productId,
        CancellationToken ct)
    {
        // A read-only path. It uses its own connection and no transaction.
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);

        // Returns null when the product is deleted, not found, or belongs to another tenant.
        var product = (await LoadStockInfoAsync(conn, null, scope.TenantId,
            [productId], ct)).GetValueOrDefault(productId);
        if (product is null) return null;
        // A null or missing sale price is treated as 0.
        var salePrice = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT sale_price FROM products WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = productId, scope.TenantId }, cancellationToken: ct)) ?? 0L;
        var (header, items) = await LoadRecipeAsync(conn, null, scope.TenantId, productId, ct);
        var branchId = scope.BranchId;
        // The target comes from the scope's branch settings and defaults to 3000 bp when there is
        // none.
        var targetBp = await TargetFoodCostBpAsync(conn, null, branchId, ct);

        // When there is no active recipe, a placeholder view is returned: yield 1000 in the
        // product's unit, one portion, zero cost, and a margin equal to the full sale price.
        if (header is null)
        {
            return new RecipeView(null, productId, product.Name, product.Name, 1, false,
                1000, product.Unit, 1, 0, 0, null,
                SalePriceMinor: salePrice, RecipeCostMinor: 0, 0, MarginMinor: salePrice,
                GrossMarginBp: 0, TargetFoodCostBp: targetBp, SuggestedPriceMinor: 0,
                [], []);
        }

        // Only components are loaded here. The host product was already read above.
        var componentIds = items.Select(i => i.ComponentProductId).Distinct().ToArray();
        var stock = await LoadStockInfoAsync(conn, null, scope.TenantId, componentIds, ct);
        // Tek sorguyla hangi bileşenlerin satılık ürün olarak kayıtlı olduğu okunur; N+1 yok.
        var recipeProductIds = componentIds.Length == 0
            ? new HashSet<string>(StringComparer.Ordinal)
            : (await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT id FROM products
                WHERE tenant_id=@TenantId AND id IN @Ids AND product_role='SALE' AND is_semi_finished=0
                """, new { scope.TenantId, Ids = componentIds }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        // Converts 1000 of the product's stock unit into the recipe's yield unit. Item costs are
        // then scaled to that amount. When no conversion exists, 1000 is used unchanged.
        var yieldInRecipeBase = UnitConversion.TryConvert(1000, product.Unit, header.YieldUnit, product.Bridges) ?? 1000;
        var views = new List<RecipeItemView>();
        var warnings = new List<string>();
        long totalCost = 0;
        foreach (var item in items)
        {
            // A component that is deleted or missing gets a warning and a zero-cost placeholder
            // row. It adds nothing to the total.
            if (!stock.TryGetValue(item.ComponentProductId, out var comp))
            {
                warnings.Add("Bir malzeme bulunamadı; reçete güncellenmeli.");
                views.Add(new RecipeItemView(item.ComponentProductId, "(silinmiş malzeme)", "", item.Quantity,
                    item.Unit, item.WasteBp, false, 0, 0, false));
                continue;
            }

            // The consumed quantity is not used in this view. Only the unit cost, the cost and the
            // conversion flag are shown.
            var (consume, unitCost, cost, converted) =
                RecipeConsumptionEngine.ComputeItem(item, comp,
                    yieldInRecipeBase, header.YieldQty, header.PrepLossBp, header.CookLossBp);
            // Items whose unit could not be converted still add whatever cost ComputeItem
            // returned. The warning only reports the gap.
            if (!converted)
                warnings.Add($"'{comp.Name}' için {item.Unit} → {comp.Unit} dönüşümü tanımlı değil.");
            // Warns when a component is also registered as a sellable, non-semi-finished product.
            if (recipeProductIds.Contains(item.ComponentProductId))
                warnings.Add($"'{comp.Name}' satılık ürün olarak kayıtlı. Malzemeyse Hammaddeler ve Malzemeler ekranından malzemeye taşıyın.");

            totalCost += cost;
            views.Add(new RecipeItemView(item.ComponentProductId, comp.Name, comp.Unit, item.Quantity,
                item.Unit, item.WasteBp, comp.IsSemiFinished, unitCost, cost, converted));
        }

        // Food cost, margin and gross margin all come from the summed item costs against the sale
        // price.
        var summary = RecipeCostCalculator.Summarize(totalCost, salePrice);
        var suggested = RecipeCostCalculator.SuggestedPriceMinor(totalCost, targetBp);

        // Notes are always returned as null in this view.
        return new RecipeView(header.Id, productId, product.Name, header.Name, header.Version,
            header.IsActive, header.YieldQty, header.YieldUnit, header.PortionCount,
            header.PrepLossBp, header.CookLossBp, null,
            SalePriceMinor: salePrice, RecipeCostMinor: totalCost,
            FoodCostBp: summary.FoodCostBp, MarginMinor: summary.MarginMinor,
            GrossMarginBp: summary.GrossMarginBp, TargetFoodCostBp: targetBp,
            SuggestedPriceMinor: suggested, views, warnings);
    }

    /// <summary>Reçeteyi kaydeder (ekler veya yeni versiyonla değiştirir).</summary>
    public Task SaveRecipeAsync(AuthenticatedScope scope, string productId,
        SaveRecipeRequest req, CancellationToken ct)
        => PublishRecipeVersionAsync(scope, productId, new PublishRecipeVersionRequest(
            req.Name, req.YieldQty, req.YieldUnit, req.PortionCount,
            req.PrepLossBp, req.CookLossBp, req.Notes, req.Items ?? [], null),
            null, null, ct);

    /// <summary>
    /// Publishes one recipe version in its own transaction. The guard runs before the transaction
    /// opens. RecipeVersionCore.PublishAsync does the writes, and expectedVersion and commandId are
    /// passed through unchanged; SaveRecipeAsync passes null for both. A thrown exception rolls
    /// back and rethrows. A failure result rolls back and becomes a RecipeValidationException
    /// carrying the failure code. Otherwise the transaction commits and Value is returned.
    /// </summary>
    public async Task<RecipeVersionPublished> PublishRecipeVersionAsync(
        AuthenticatedScope scope,
        string productId,
        PublishRecipeVersionRequest req,
        long? expectedVersion,
        string? commandId,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);
        // The timestamp is taken once, before the transaction, and passed into the core call.
        var now = _clock.GetUtcNow();

        using var tx = conn.BeginTransaction();
        InventoryCoreResult<RecipeVersionPublished> result;
        try
        {
            result = await RecipeVersionCore.PublishAsync(conn, tx, _dialect, scope, productId,
                req, expectedVersion, commandId, now, ct);
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        // Rolling back discards anything the core wrote before it reported the failure.
        if (result.Failure is { } failure)
        {
            tx.Rollback();
            throw new RecipeValidationException(failure.Message, failure.Code);
        }

        tx.Commit();
        // A result without a failure is taken to carry a value.
        return result.Value!;
    }

    /// <summary>Kaynak ürünün reçetesini hedef ürüne kopyalar (hedef reçete alanları da kopyadan alınır).</summary>
    public async Task CloneRecipeAsync(AuthenticatedScope scope, string targetProductId,
        string sourceProductId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);
        // The source recipe is read on this connection. The save then opens a separate connection
        // through SaveRecipeAsync, so the copy reflects the source as it was read at this moment.
        var (header, items) = await LoadRecipeAsync(conn, null, scope.TenantId, sourceProductId, ct);
        // Fails when the source has no active recipe, and also when that recipe has no items.
        if (header is null || items.Count == 0)
            throw new RecipeValidationException("Kaynak üründe kopyalanacak reçete yok.",
                                                "SOURCE_RECIPE_EMPTY");

        // Name and notes are passed as null. Yield, portions, losses and items are copied from the
        // source.
        var req = new SaveRecipeRequest(null, header.YieldQty, header.YieldUnit, header.PortionCount,
            header.PrepLossBp, header.CookLossBp, null,
            items.Select(i => new RecipeItemInput(i.ComponentProductId, i.Quantity, i.Unit, i.WasteBp)).ToList());
        await SaveRecipeAsync(scope, targetProductId, req, ct);
    }

    /// <summary>
    /// Deactivates a product's active recipe in its own transaction through RecipeVersionCore.
    /// RECIPE_NOT_FOUND is treated as nothing to do: it rolls back and returns without an error.
    /// Any other failure throws RecipeValidationException.
    /// </summary>
    public async Task DeactivateRecipeAsync(AuthenticatedScope scope, string productId,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);
        var now = _clock.GetUtcNow();

        using var tx = conn.BeginTransaction();
        InventoryCoreResult<RecipeDeactivated> result;
        try
        {
            result = await RecipeVersionCore.DeactivateAsync(conn, tx, _dialect, scope,
                productId, null, now, ct);
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        if (result.Failure is { } failure)
        {
            tx.Rollback();
            if (failure.Code == "RECIPE_NOT_FOUND")
                return;
            throw new RecipeValidationException(failure.Message, failure.Code);
        }
        tx.Commit();
    }

    /// <summary>Reçete durumuna göre ürün listesi.</summary>
    public async Task<IReadOnlyList<RecipeListRow>> ListAsync(AuthenticatedScope scope,
        string filter, CancellationToken ct)
    {
        // Lists products with their recipe status. The filter "missing" keeps stock-tracked
        // products without a recipe, "has" keeps products with a recipe, "high_cost" keeps
        // products whose food cost is strictly above the branch target, and any other value keeps
        // all rows.
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);
        var targetBp = await TargetFoodCostBpAsync(conn, null, scope.BranchId, ct);

        // Yarı mamul ve malzeme ürünleri listede yer almaz.
        var products = await conn.QueryListSafeAsync<ProductRow>(new CommandDefinition("""
            SELECT p.id, p.name, p.unit, p.purchase_price, p.sale_price, p.is_semi_finished, p.track_stock,
                   COALESCE((SELECT c.name FROM categories c WHERE c.id=p.category_id AND c.tenant_id=p.tenant_id), '') AS category_name
            FROM products p
            WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1 AND p.is_semi_finished=0
              AND p.product_role<>'INGREDIENT'
            ORDER BY p.name
            """, new { scope.TenantId }, cancellationToken: ct));

        // Collects every product with an active recipe in the tenant. This can include products
        // that the query above filtered out.
        var recipeProductIds = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT product_id FROM restaurant_recipes WHERE tenant_id=@TenantId AND is_active=1 AND deleted_at IS NULL",
            new { scope.TenantId }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        var rows = new List<RecipeListRow>(products.Count);
        // Costs are computed for all of those recipe products in a few batched queries.
        var costs = await ComputeCostsAsync(conn, scope.TenantId, recipeProductIds, ct);
        foreach (var p in products)
        {
            var has = recipeProductIds.Contains(p.id);
            // Products without a recipe get cost 0. A recipe product whose own record is not found
            // also gets 0, through GetValueOrDefault.
            var cost = has ? costs.GetValueOrDefault(p.id) : 0L;
            // Food cost in basis points is cost × 10000 / sale price, rounded half-even. For
            // example, cost 2500 against price 10000 gives 2500 bp. A zero or negative sale price
            // gives 0.
            var foodCostBp = p.sale_price > 0 ? (int)MoneyMath.DivideRounded(cost * 10000L, p.sale_price, RoundingMode.HalfEven) : 0;
            var row = new RecipeListRow(p.id, p.name, p.category_name, has, p.track_stock != 0,
                p.is_semi_finished != 0, p.sale_price, cost, foodCostBp);

            var include = filter switch
            {
                "missing" => !has && p.track_stock != 0,
                "has" => has,
                "high_cost" => has && foodCostBp > targetBp,
                _ => true
            };
            if (include) rows.Add(row);
        }

        return rows;
    }

    /// <summary>Reçetesi eksik olan stok takipli ürünleri döndürür.</summary>
    public async Task<IReadOnlyList<RecipeListRow>> MissingAsync(AuthenticatedScope scope,
        CancellationToken ct)
        => await ListAsync(scope, "missing", ct);

    // Ürün maliyetleri tek sorguda toplanır (list için, N+1 yok).
    private async Task<Dictionary<string, long>> ComputeCostsAsync(IDbConnection conn,
        string tenantId, IReadOnlyCollection<string> productIds, CancellationToken ct)
    {
        // Returns one summed item cost for each recipe product. The sum uses the same ComputeItem
        // arithmetic as GetRecipeAsync, scaled to 1000 of the product's stock unit.
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        // An empty input returns an empty map without querying.
        if (productIds.Count == 0) return result;

        var headers = (await conn.QueryAsync<RecipeHeaderRow>(new CommandDefinition("""
            SELECT id, product_id, name, version, is_active, yield_qty, yield_unit, portion_count, prep_loss_bp, cook_loss_bp, notes FROM restaurant_recipes
            WHERE tenant_id=@TenantId AND is_active=1 AND deleted_at IS NULL AND product_id IN @Ids
            """, new { TenantId = tenantId, Ids = productIds }, cancellationToken: ct))).ToList();
        var recipeIds = headers.Select(h => h.id).ToArray();
        if (recipeIds.Length == 0) return result;

        // Item order does not matter here because the costs are only summed.
        var itemRows = (await conn.QueryAsync<RecipeItemRow>(new CommandDefinition(
            "SELECT id, recipe_id, component_product_id, quantity, unit, waste_bp, sort_order FROM restaurant_recipe_items WHERE recipe_id IN @Ids AND deleted_at IS NULL",
            new { Ids = recipeIds }, cancellationToken: ct))).ToList();
        var itemsByRecipe = itemRows.GroupBy(i => i.recipe_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // Host products are loaded together with components, because the host's unit and bridges
        // are needed for the yield conversion.
        var componentIds = itemRows.Select(i => i.component_product_id)
            .Concat(headers.Select(h => h.product_id)).Distinct().ToArray();
        var stock = await LoadStockInfoAsync(conn, null, tenantId, componentIds, ct);

        foreach (var h in headers)
        {
            // A recipe whose host product is missing gets no entry. ListAsync then reads it as
            // cost 0.
            if (!stock.TryGetValue(h.product_id, out var hostInfo)) continue;
            var yieldInRecipeBase = UnitConversion.TryConvert(1000, hostInfo.Unit, h.yield_unit, hostInfo.Bridges) ?? 1000;
            long totalCost = 0;
            if (itemsByRecipe.TryGetValue(h.id, out var recipeItems))
            {
                foreach (var row in recipeItems)
                {
                    // Missing components are skipped silently here. GetRecipeAsync reports them as
                    // warnings instead.
                    if (!stock.TryGetValue(row.component_product_id, out var comp)) continue;
                    var item = new RecipeItem(row.id, row.recipe_id, row.component_product_id,
                        row.quantity, row.unit, (int)row.waste_bp, (int)row.sort_order);
                    totalCost += RecipeConsumptionEngine.ComputeItem(item, comp, yieldInRecipeBase,
                        h.yield_qty, (int)h.prep_loss_bp, (int)h.cook_loss_bp).CompCost;
                }
            }

            // If two active headers exist for one product, the later one in query order overwrites
            // the earlier one.
            result[h.product_id] = totalCost;
        }

        return result;
    }

    // =================== YARDIMCILAR ===================

    /// <summary>Ürün + stok yardımcı bilgisi (silinmemiş ürünler).</summary>
    internal static async Task<Dictionary<string, StockItemInfo>> LoadStockInfoAsync(IDbConnection conn,
        IDbTransaction? tx, string tenantId, IReadOnlyCollection<string> productIds, CancellationToken ct)
    {
        // An empty id list returns an empty map and runs no query.
        if (productIds.Count == 0) return new Dictionary<string, StockItemInfo>(StringComparer.Ordinal);

        // Only non-deleted products of this tenant are returned. Ids outside the tenant are simply
        // absent from the result.
        var rows = await conn.QueryAsync<StockRow>(new CommandDefinition("""
            SELECT id, name, unit, purchase_price, is_semi_finished, track_stock
            FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL
            """, new { TenantId = tenantId, Ids = productIds }, tx, cancellationToken: ct));

        // Ürüne özel birim dönüşümleri tek sorguda okunur.
        var bridgeRows = await conn.QueryAsync<BridgeRow>(new CommandDefinition("""
            SELECT product_id, from_unit, from_qty, to_unit, to_qty
            FROM product_unit_conversions
            WHERE tenant_id=@TenantId AND product_id IN @Ids AND deleted_at IS NULL
            """, new { TenantId = tenantId, Ids = productIds }, tx, cancellationToken: ct));
        // Groups each product's conversions into a list of UnitBridge values for
        // UnitConversion.TryConvert.
        var bridges = bridgeRows.GroupBy(b => b.product_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<UnitBridge>)g.Select(b =>
                new UnitBridge(b.from_unit, b.from_qty, b.to_unit, b.to_qty)).ToList(), StringComparer.Ordinal);

        // Keys use ordinal comparison. A product without conversions gets an empty bridge array,
        // not null.
        return rows.ToDictionary(r => r.id, r =>
            new StockItemInfo(r.id, r.name, r.unit, r.purchase_price, r.is_semi_finished != 0,
                r.track_stock != 0,
                bridges.TryGetValue(r.id, out var list) ? list : Array.Empty<UnitBridge>()),
            StringComparer.Ordinal);
    }

    /// <summary>Ürünün aktif reçetesi ve kalemleri (kayıt sırasına göre).</summary>
    private async Task<(RecipeHeader? Header, List<RecipeItem> Items)> LoadRecipeAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string productId, CancellationToken ct)
    {
        // QuerySingleOrDefault throws when more than one row matches. The code therefore expects
        // at most one active, non-deleted recipe per product and tenant.
        var headerRow = await conn.QuerySingleOrDefaultAsync<RecipeHeaderRow>(new CommandDefinition("""
            SELECT id, product_id, name, version, is_active, yield_qty, yield_unit,
                   portion_count, prep_loss_bp, cook_loss_bp, notes
            FROM restaurant_recipes
            WHERE tenant_id=@TenantId AND product_id=@ProductId AND is_active=1 AND deleted_at IS NULL
            """, new { TenantId = tenantId, ProductId = productId }, tx, cancellationToken: ct));
        // Without an active recipe, the header is null and the item list is empty.
        if (headerRow is null) return (null, []);

        // Items are ordered by sort_order and then id, so the order is stable when sort values
        // tie.
        var itemRows = await conn.QueryAsync<RecipeItemRow>(new CommandDefinition("""
            SELECT id, recipe_id, component_product_id, quantity, unit, waste_bp, sort_order
            FROM restaurant_recipe_items WHERE recipe_id=@RecipeId AND deleted_at IS NULL
            ORDER BY sort_order, id
            """, new { RecipeId = headerRow.id }, tx, cancellationToken: ct));
        var items = itemRows.Select(r => new RecipeItem(r.id, r.recipe_id, r.component_product_id,
            r.quantity, r.unit, (int)r.waste_bp, (int)r.sort_order)).ToList();

        // The stored long columns are narrowed to int for the version, portion count and loss
        // rates.
        var header = new RecipeHeader(headerRow.id, headerRow.product_id, headerRow.name,
            (int)headerRow.version, headerRow.is_active != 0, headerRow.yield_qty, headerRow.yield_unit,
            (int)headerRow.portion_count, (int)headerRow.prep_loss_bp, (int)headerRow.cook_loss_bp);
        return (header, items);
    }

    /// <summary>
    /// Reads the branch's target food cost in basis points. It returns 3000 (30%) when the branch
    /// has no settings row or the column is null.
    /// </summary>
    private async Task<int> TargetFoodCostBpAsync(IDbConnection conn, IDbTransaction? tx,
        string branchId, CancellationToken ct)
    {
        var value = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT target_food_cost_bp FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        return (int)(value ?? 3000L);
    }

    /// <summary>
    /// Writes one audit row inside the given transaction. entity_type is always 'recipe', including
    /// for the stock.waste and production.create entries written by this class.
    /// </summary>
    private async Task AuditAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string action, string entityId, string detail, string now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
            VALUES (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'recipe', @EntityId, @Detail, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityId = entityId, Detail = detail, Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>Satış fişi için reçete bağlamı kurar (o fişteki ürünlerin reçeteleri + stok
    /// bilgisi), opsiyon etkisi olmadan.</summary>
    public static Task<SaleRecipeContext> BuildSaleContextAsync(IDbConnection conn,
        IDbTransaction? tx, string tenantId, IReadOnlyCollection<string> productIds, CancellationToken ct)
        => BuildSaleContextAsync(conn, tx, tenantId, productIds, Array.Empty<string>(), ct);

    /// <summary>Satış fişi için reçete + opsiyon reçete-etkisi bağlamı
    /// (restaurant_modifier_recipe_effects). Reçete de opsiyon etkisi de yoksa boş bağlam döner.</summary>
    public static async Task<SaleRecipeContext> BuildSaleContextAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, IReadOnlyCollection<string> productIds,
        IReadOnlyCollection<string> optionIds, CancellationToken ct)
    {
        // Collects option effects per option id. effectComponentIds gathers their components so
        // that stock info is loaded for them too.
        var effectsByOption = new Dictionary<string, List<ModifierRecipeEffect>>(StringComparer.Ordinal);
        var effectComponentIds = new HashSet<string>(StringComparer.Ordinal);
        // No option ids means no effect query.
        if (optionIds.Count > 0)
        {
            var effectRows = await conn.QueryAsync<ModifierEffectRow>(new CommandDefinition("""
                SELECT option_id, component_product_id, quantity, unit FROM restaurant_modifier_recipe_effects
                WHERE tenant_id=@TenantId AND option_id IN @Ids AND deleted_at IS NULL
                """, new { TenantId = tenantId, Ids = optionIds }, tx, cancellationToken: ct));
            foreach (var r in effectRows)
            {
                if (!effectsByOption.TryGetValue(r.option_id, out var list))
                    effectsByOption[r.option_id] = list = new List<ModifierRecipeEffect>();
                // Every effect is created with 1 as its fourth argument.
                list.Add(new ModifierRecipeEffect(r.component_product_id, r.quantity, r.unit, 1));
                effectComponentIds.Add(r.component_product_id);
            }
        }

        // Headers are queried only when product ids are given. Otherwise an empty list is used.
        var headers = productIds.Count == 0
            ? new List<RecipeHeaderRow>()
            : (await conn.QueryAsync<RecipeHeaderRow>(new CommandDefinition("""
                SELECT id, product_id, name, version, is_active, yield_qty, yield_unit, portion_count, prep_loss_bp, cook_loss_bp, notes
                FROM restaurant_recipes
                WHERE tenant_id=@TenantId AND is_active=1 AND deleted_at IS NULL AND product_id IN @Ids
                """, new { TenantId = tenantId, Ids = productIds }, tx, cancellationToken: ct))).ToList();
        // Returns the shared empty context when neither recipes nor option effects exist.
        if (headers.Count == 0 && effectsByOption.Count == 0)
            return SaleRecipeContext.Empty;

        var itemsByRecipe = new Dictionary<string, List<RecipeItemRow>>(StringComparer.Ordinal);
        List<string> componentIds = new();
        if (headers.Count > 0)
        {
            var headerIds = headers.Select(h => h.id).ToArray();
            var rows = (await conn.QueryAsync<RecipeItemRow>(new CommandDefinition("""
                SELECT id, recipe_id, component_product_id, quantity, unit, waste_bp, sort_order FROM restaurant_recipe_items
                WHERE recipe_id IN @Ids AND deleted_at IS NULL ORDER BY sort_order, id
                """, new { Ids = headerIds }, tx, cancellationToken: ct))).ToList();
            // Rows are grouped by recipe id and keep the query's sort_order, id ordering within
            // each group.
            itemsByRecipe = rows.GroupBy(r => r.recipe_id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            componentIds = rows.Select(r => r.component_product_id).ToList();
        }

        // A single stock lookup covers recipe components, host products and option-effect
        // components, and the engine is built from it.
        var ids = componentIds.Concat(headers.Select(h => h.product_id))
            .Concat(effectComponentIds).Distinct().ToArray();
        var stock = await LoadStockInfoAsync(conn, tx, tenantId, ids, ct);

        // Keyed by host product id. If two active headers exist for one product, the last one
        // wins.
        var map = new Dictionary<string, (RecipeHeader Header, List<RecipeItem> Items)>(StringComparer.Ordinal);
        foreach (var h in headers)
        {
            var header = new RecipeHeader(h.id, h.product_id, h.name, (int)h.version, h.is_active != 0,
                h.yield_qty, h.yield_unit, (int)h.portion_count, (int)h.prep_loss_bp, (int)h.cook_loss_bp);
            // A recipe with no item rows gets an empty item list, but it is still registered in
            // the map.
            var items = itemsByRecipe.TryGetValue(h.id, out var rows)
                ? rows.Select(r => new RecipeItem(r.id, r.recipe_id, r.component_product_id,
                    r.quantity, r.unit, (int)r.waste_bp, (int)r.sort_order)).ToList()
                : new List<RecipeItem>();
            map[h.product_id] = (header, items);
        }

        return new SaleRecipeContext(new RecipeConsumptionEngine(stock), map, effectsByOption);
    }

    /// <summary>Stok anlık görüntüsünü hareket miktarı kadar günceller ve yeni miktarı döndürür.</summary>
    private async Task<long> UpsertSnapshotAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string warehouseId, string productId, long delta,
        string movementId, string now, CancellationToken ct, string variantId = "")
    {
        // Varyantsız ürün '' ile saklanır.
        await conn.ExecuteAsync(new CommandDefinition(_dialect.UpsertStockSnapshot,
            new
            {
                TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId,
                ProductId = productId, VariantId = variantId, Delta = delta,
                MovementId = movementId, Now = now
            }, tx, cancellationToken: ct));
        // Re-reads the quantity by tenant, branch, warehouse and product without a variant filter.
        // The callers in this class discard the value.
        var qty = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT quantity FROM stock_snapshots WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId",
            new { TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId, ProductId = productId },
            tx, cancellationToken: ct));
        return qty;
    }

    private async Task<string> ResolveWarehouseAsync(IDbConnection conn, IDbTransaction? tx,
        AuthenticatedScope scope, CancellationToken ct)
    {
        // The branch's default recipe warehouse is used when it is set. A null, empty or
        // whitespace value falls back to the scope's warehouse.
        var wh = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT recipe_default_warehouse_id FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, tx, cancellationToken: ct));
        return string.IsNullOrWhiteSpace(wh) ? scope.WarehouseId : wh;
    }

    // =================== FİRE ===================

    /// <summary>Ürün için elle fire kaydı yazar; aynı istek kimliği tekrar gelirse yeniden yazılmaz.</summary>
    public async Task RecordWasteAsync(AuthenticatedScope scope, WasteRequest req, CancellationToken ct)
    {
        // Validation runs before any connection is opened.
        if (req.Quantity <= 0)
            throw new RecipeValidationException("Miktar sıfırdan büyük olmalıdır.", "WASTE_QTY_INVALID");
        if (string.IsNullOrWhiteSpace(req.ReasonCode))
            throw new RecipeValidationException("Sebep zorunludur.", "WASTE_REASON_REQUIRED");
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);

        // The product must exist in the tenant and not be deleted.
        var product = (await LoadStockInfoAsync(conn, null, scope.TenantId, [req.ProductId], ct))
            .GetValueOrDefault(req.ProductId)
            ?? throw new RecipeValidationException("Ürün bulunamadı.", "PRODUCT_NOT_FOUND");
        // The requested quantity is converted into the product's stock unit. A missing conversion
        // rejects the request.
        var qtyInStock = UnitConversion.TryConvert(req.Quantity, req.Unit, product.Unit, product.Bridges)
            ?? throw new RecipeValidationException($"{req.Unit} → {product.Unit} dönüşümü tanımlı değil.",
                                                   "UNIT_CONVERSION_UNSUPPORTED");
        // Rejects a quantity that converts to zero or less even though the input was positive.
        if (qtyInStock <= 0)
            throw new RecipeValidationException("Miktar çok küçük.", "WASTE_QTY_INVALID");

        // Warehouse, product and time are read before the transaction opens. Only the writes run
        // inside it.
        var warehouse = await ResolveWarehouseAsync(conn, null, scope, ct);
        var nowOffset = _clock.GetUtcNow();
        var now = nowOffset.ToString("O");
        // Derived from the client request id so that the existence check below can recognise a
        // repeated request.
        var sourceEventId = Ulid.Derive("WASTE", req.ClientRequestId);
        // The movement and its event store the reason trimmed and upper-cased. The audit detail
        // keeps the raw text.
        var reason = req.ReasonCode.Trim().ToUpperInvariant();

        using var tx = conn.BeginTransaction();
        try
        {
            // A repeated request commits the still-empty transaction and returns without an error
            // or any new rows.
            var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM stock_movements WHERE source_event_id=@Sid",
                new { Sid = sourceEventId }, tx, cancellationToken: ct));
            if (existing is not null)
            {
                tx.Commit();
                return;
            }

            var movementId = Ulid.NewUlid();
            // Waste is costed at the product's current purchase price. The total is price ×
            // converted quantity, rounded half-up.
            var unitCost = product.PurchasePrice;
            var totalCost = MoneyMath.MultiplyByQuantity(
                new MoneyMinor(unitCost),
                new QuantityScaled(qtyInStock),
                RoundingMode.HalfUp).Minor;
            // document_id is left out of this insert. The document type is RECIPE_WASTE.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO stock_movements
                 (id, tenant_id, branch_id, warehouse_id, product_id, movement_type, quantity, unit,
                  unit_cost, total_cost, document_type, user_id, terminal_id, source_event_id, reason_code, note, occurred_at, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, 'WASTE', @Quantity, @Unit,
                  @UnitCost, @TotalCost, 'RECIPE_WASTE', @UserId, @TerminalId, @Sid, @Reason, @Note, @Now, @Now)
                """,
                new
                {
                    Id = movementId, scope.TenantId, scope.BranchId, WarehouseId = warehouse,
                    req.ProductId, Quantity = -qtyInStock, Unit = product.Unit,
                    UnitCost = unitCost, TotalCost = totalCost, UserId = scope.UserId,
                    TerminalId = scope.TerminalId, Sid = sourceEventId, Reason = reason,
                    req.Note, Now = now
                }, tx, cancellationToken: ct));
            await StockMovementEvents.EmitAsync(conn, tx, _dialect, scope.TenantId, scope.BranchId,
                scope.TerminalId, new StockMovementEvents.Movement(movementId, warehouse, req.ProductId, "",
                    product.Name, MovementType: "WASTE", -qtyInStock, product.Unit, unitCost, totalCost,
                    null, DocumentType: "RECIPE_WASTE", null, null, null, null,
                    sourceEventId, null, reason, req.Note, scope.UserId), nowOffset, ct);
            // The snapshot decreases by the converted quantity.
            await UpsertSnapshotAsync(conn, tx, scope.TenantId, scope.BranchId, warehouse,
                req.ProductId, -qtyInStock, movementId, now, ct);
            // The audit detail shows the quantity and unit as entered, not the converted stock
            // quantity.
            await AuditAsync(conn, tx, scope, "stock.waste", req.ProductId,
                $"{req.ReasonCode}: {req.Quantity} {req.Unit}", now, ct);

            tx.Commit();
        }
        catch
        {
            // Any failure undoes the movement, the event, the snapshot change and the audit row
            // together.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>İptal edilen satırlar için fire hareketlerini çağıranın işlemi içinde yazar:
    /// reçeteli ürünün bileşenleri, reçetesizse stok takipli ürünün kendisi ve seçili
    /// opsiyonların reçete etkileri.</summary>
    public async Task RecordCancelWasteAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, IReadOnlyList<CancelWasteLine> lines, string documentType,
        string reasonCode, DateTimeOffset nowOffset, CancellationToken ct, string? note = null)
    {
        // An empty line list returns before any query.
        if (lines.Count == 0) return;
        // A blank note becomes null. Otherwise it is trimmed and cut to 500 characters.
        var movementNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (movementNote is not null && movementNote.Length > 500)
            movementNote = movementNote[..500];

        // The warehouse lookup runs inside the caller's transaction.
        var warehouse = await ResolveWarehouseAsync(conn, tx, scope, ct);
        var productIds = lines.Select(l => l.ProductId).Distinct().ToArray();
        // Option ids from all lines are gathered so their recipe effects load in the same context.
        var optionIds = lines.Where(l => l.Modifiers is { Count: > 0 })
            .SelectMany(l => l.Modifiers!)
            .Select(m => m.OptionId)
            .Distinct(StringComparer.Ordinal).ToArray();
        var recipeCtx = await BuildSaleContextAsync(conn, tx, scope.TenantId, productIds, optionIds, ct);
        // Loads only the sold products. It is used for the non-recipe path.
        var stock = await LoadStockInfoAsync(conn, tx, scope.TenantId, productIds, ct);

        foreach (var line in lines)
        {
            // Lines with zero or negative quantity write nothing.
            if (line.QuantityScaled <= 0) continue;
            IReadOnlyList<SelectedModifierLine> mods = line.Modifiers ?? Array.Empty<SelectedModifierLine>();
            // One counter per line feeds the "-C{n}" suffixes in both the recipe branch and the
            // modifier branch.
            var seq = 0;
            // For recipe products, Resolve receives the modifiers as well. The continue after the
            // loop then skips the separate modifier branch.
            if (recipeCtx.HasRecipe(line.ProductId))
            {
                var resolution = recipeCtx.Resolve(line.ProductId, line.Unit, line.QuantityScaled, mods);
                foreach (var c in resolution.Components)
                {
                    if (c.BaseQtyScaled <= 0) continue;
                    await WriteWasteMovementAsync(conn, tx, scope, warehouse,
                        Ulid.Derive("CWASTE", $"{line.LineId}-C{++seq}"),
                        c.ComponentProductId, -c.BaseQtyScaled, c.Unit, c.UnitCostMinor, c.CostMinor,
                        documentType, reasonCode, movementNote, nowOffset, ct);
                }
                continue;
            }

            // Without a recipe, the product itself is wasted only when it exists and tracks stock.
            // The movement uses the line's unit, not the product's stock unit.
            var product = stock.GetValueOrDefault(line.ProductId);
            if (product is not null && product.TrackStock)
            {
                var costTotal = MoneyMath.MultiplyByQuantity(
                    new MoneyMinor(product.PurchasePrice),
                    new QuantityScaled(line.QuantityScaled),
                    RoundingMode.HalfUp).Minor;
                await WriteWasteMovementAsync(conn, tx, scope, warehouse,
                    Ulid.Derive("CWASTE", line.LineId), line.ProductId, -line.QuantityScaled,
                    line.Unit, product.PurchasePrice, costTotal, documentType, reasonCode,
                    movementNote, nowOffset, ct);
            }

            // For lines without a recipe, option effects are resolved separately. A tracked
            // product with two effects yields the ids CWASTE of the line id, then of "LineId-C1"
            // and "LineId-C2".
            if (mods.Count > 0)
            {
                var resolution = recipeCtx.Resolve(line.ProductId, line.Unit, line.QuantityScaled, mods);
                foreach (var c in resolution.Components)
                {
                    if (c.BaseQtyScaled <= 0) continue;
                    await WriteWasteMovementAsync(conn, tx, scope, warehouse,
                        Ulid.Derive("CWASTE", $"{line.LineId}-C{++seq}"),
                        c.ComponentProductId, -c.BaseQtyScaled, c.Unit, c.UnitCostMinor, c.CostMinor,
                        documentType, reasonCode, movementNote, nowOffset, ct);
                }
            }
        }
    }

    /// <summary>
    /// Passes the values to WasteMovementWriter with an empty variant, no product name and no
    /// document id.
    /// </summary>
    private Task WriteWasteMovementAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string warehouse, string sourceEventId, string productId,
        long signedQty, string unit, long unitCost, long totalCost, string documentType,
        string reasonCode, string? note, DateTimeOffset nowOffset, CancellationToken ct)
        => WasteMovementWriter.WriteAsync(conn, tx, _dialect, scope,
            new WasteMovementWriter.Input(warehouse, sourceEventId, productId, "", null,
                signedQty, unit, unitCost, totalCost, null, documentType, reasonCode, note),
            nowOffset, ct);

    // =================== ÜRETİM ===================

    /// <summary>
    /// Reçeteye göre üretim yapar: bileşenleri depodan düşer, üretilen ürünü depoya ekler,
    /// birim maliyeti günceller ve üretim olayını senkron kuyruğuna yazar. Aynı istek
    /// kimliği tekrar gelirse mevcut üretim döndürülür.
    /// </summary>
    public async Task<ProductionResultView> ProduceAsync(AuthenticatedScope scope,
        ProductionRequest req, CancellationToken ct)
    {
        // Produces an output from its active recipe in one transaction. Components leave stock as
        // PRODUCTION_OUT, the output enters as PRODUCTION_IN, the output's purchase price is
        // replaced by the new unit cost, and a ProductionCompleted outbox envelope and an audit
        // row are written.
        if (req.OutputQty <= 0)
            throw new RecipeValidationException("Üretim miktarı sıfırdan büyük olmalıdır.",
                                                 "PRODUCTION_QTY_INVALID");
        using var conn = _factory.Create();
        conn.Open();
        await RestaurantGuard.EnsureAsync(conn, scope.TenantId, tx: null, ct, _capabilities);

        // The recipe must exist and have at least one item.
        var (header, items) = await LoadRecipeAsync(conn, null, scope.TenantId, req.OutputProductId, ct);
        if (header is null || items.Count == 0)
            throw new RecipeValidationException("Üretilecek ürünün reçetesi yok.",
                                                 "PRODUCTION_RECIPE_MISSING");

        // Components and the output product are loaded together.
        var stock = await LoadStockInfoAsync(conn, null, scope.TenantId,
            items.Select(i => i.ComponentProductId).Distinct().Concat([req.OutputProductId]).ToArray(), ct);
        var outputInfo = stock.GetValueOrDefault(req.OutputProductId)
            ?? throw new RecipeValidationException("Üretilen ürün bulunamadı.", "PRODUCT_NOT_FOUND");

        // Two conversions are needed. The yield-unit amount scales component consumption, and the
        // stock-unit amount is what enters the warehouse.
        var outputInYield = UnitConversion.TryConvert(req.OutputQty, req.Unit, header.YieldUnit, outputInfo.Bridges)
            ?? throw new RecipeValidationException($"{req.Unit} → {header.YieldUnit} dönüşümü tanımlı değil.",
                                                   "UNIT_CONVERSION_UNSUPPORTED");
        var outputInStock = UnitConversion.TryConvert(req.OutputQty, req.Unit, outputInfo.Unit, outputInfo.Bridges)
            ?? throw new RecipeValidationException($"{req.Unit} → {outputInfo.Unit} dönüşümü tanımlı değil.",
                                                   "UNIT_CONVERSION_UNSUPPORTED");

        var warehouse = await ResolveWarehouseAsync(conn, null, scope, ct);
        var nowOffset = _clock.GetUtcNow();
        var now = nowOffset.ToString("O");
        // The production id is new on each call. The output movement's source id is derived from
        // the client request id and serves as the duplicate check.
        var productionId = Ulid.NewUlid();
        var productionEventId = Ulid.Derive("PRODIN", req.ClientRequestId);

        var consumedViews = new List<RecipeItemView>();
        using var tx = conn.BeginTransaction();
        try
        {
            // İdempotans: aynı istek daha önce işlendiyse mevcut üretim döndürülür.
            var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT document_id FROM stock_movements WHERE source_event_id=@Sid",
                new { Sid = productionEventId }, tx, cancellationToken: ct));
            if (existingId is not null)
            {
                tx.Commit();
                // The empty transaction is committed first. The earlier production is then read
                // without a transaction and returned with no component rows.
                return await GetProductionAsync(conn, existingId, ct);
            }

            // total_cost starts at 0 and is set once the component costs are summed.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO restaurant_productions (id, tenant_id, branch_id, warehouse_id, output_product_id, output_qty, output_unit,
                    recipe_id, recipe_version, total_cost, note, produced_by, occurred_at, created_at)
                VALUES (@Id, @TenantId, @BranchId, @WarehouseId, @OutputProductId, @OutputQty, @OutputUnit,
                    @RecipeId, @RecipeVersion, 0, @Note, @UserId, @Now, @Now)
                """,
                new
                {
                    Id = productionId, scope.TenantId, scope.BranchId, WarehouseId = warehouse,
                    req.OutputProductId, OutputQty = outputInStock, OutputUnit = outputInfo.Unit,
                    RecipeId = header.Id, RecipeVersion = header.Version, Note = req.Note,
                    UserId = scope.UserId, Now = now
                }, tx, cancellationToken: ct));

            long totalCost = 0;
            var seq = 0;
            // Holds the component data for the outbox payload.
            var componentEvents = new List<object>(items.Count);
            foreach (var item in items)
            {
                // A component whose product is missing is skipped without an error.
                if (!stock.TryGetValue(item.ComponentProductId, out var comp)) continue;
                var (consume, unitCost, cost, converted) =
                    RecipeConsumptionEngine.ComputeItem(item, comp,
                        outputInYield, header.YieldQty, header.PrepLossBp, header.CookLossBp);
                // An unconvertible component throws. The catch below then rolls back the whole
                // production.
                if (!converted)
                    throw new RecipeValidationException($"'{comp.Name}' birim dönüşümü tanımlı değil.",
                                                        "UNIT_CONVERSION_UNSUPPORTED");
                // Components that compute to zero consumption write nothing and do not advance the
                // counter.
                if (consume <= 0) continue;

                totalCost += cost;
                seq++;
                var mvId = Ulid.NewUlid();
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO stock_movements
                     (id, tenant_id, branch_id, warehouse_id, product_id, movement_type, quantity, unit,
                      unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id, occurred_at, created_at)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, 'PRODUCTION_OUT', @Quantity, @Unit,
                      @UnitCost, @TotalCost, @ProductionId, 'PRODUCTION', @UserId, @TerminalId, @Sid, @Now, @Now)
                    """,
                    new
                    {
                        Id = mvId, scope.TenantId, scope.BranchId, WarehouseId = warehouse,
                        ProductId = item.ComponentProductId, Quantity = -consume, Unit = comp.Unit,
                        UnitCost = unitCost, TotalCost = cost,
                        ProductionId = productionId, UserId = scope.UserId, TerminalId = scope.TerminalId,
                        Sid = $"{productionId[..20]}P{seq:D5}", Now = now
                    }, tx, cancellationToken: ct));
                await StockMovementEvents.EmitAsync(conn, tx, _dialect, scope.TenantId, scope.BranchId,
                    scope.TerminalId, new StockMovementEvents.Movement(mvId,
                        warehouse, item.ComponentProductId, "", comp.Name, MovementType: "PRODUCTION_OUT",
                        -consume, comp.Unit, unitCost, cost, productionId, DocumentType: "PRODUCTION",
                        null, null, null, null,
                        $"{productionId[..20]}P{seq:D5}", null, null, null, scope.UserId), nowOffset, ct);
                // UnitCost and UnitCostMinor carry the same value, and so do TotalCost and
                // TotalCostMinor.
                componentEvents.Add(new { ProductId = item.ComponentProductId, Quantity = consume,
                    Unit = comp.Unit, UnitCost = unitCost, UnitCostMinor = unitCost, TotalCost = cost,
                    TotalCostMinor = cost, StockMovementId = mvId });
                await UpsertSnapshotAsync(conn, tx, scope.TenantId, scope.BranchId, warehouse,
                    item.ComponentProductId, -consume, mvId, now, ct);
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO restaurant_production_items (id, production_id, component_product_id, quantity, unit, unit_cost, total_cost)
                    VALUES (@Id, @Pid, @Cid, @Qty, @Unit, @UnitCost, @TotalCost)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(), Pid = productionId, Cid = item.ComponentProductId,
                        Qty = consume, Unit = comp.Unit, UnitCost = unitCost, TotalCost = cost
                    }, tx, cancellationToken: ct));
                // The consumed-items view reports waste 0 and conversion true, because unconverted
                // items never reach this point.
                consumedViews.Add(new RecipeItemView(item.ComponentProductId, comp.Name, comp.Unit,
                    consume, comp.Unit, 0, comp.IsSemiFinished, unitCost, cost, true));
            }

            var outMovementId = Ulid.NewUlid();
            // Unit cost = total × 1000 / output stock quantity, rounded half-even. For example,
            // total 4500 and output 3000 give 1500. A zero output gives 0.
            var producedUnitCost = outputInStock > 0 ? MoneyMath.DivideRounded(
                totalCost * 1000L, outputInStock, RoundingMode.HalfEven) : 0;
            // This row's source id is the request-derived id checked at the start of the
            // transaction.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO stock_movements
                 (id, tenant_id, branch_id, warehouse_id, product_id, movement_type, quantity, unit,
                  unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id, occurred_at, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, 'PRODUCTION_IN', @Quantity, @Unit,
                  @UnitCost, @TotalCost, @ProductionId, 'PRODUCTION', @UserId, @TerminalId, @Sid, @Now, @Now)
                """,
                new
                {
                    Id = outMovementId, scope.TenantId, scope.BranchId, WarehouseId = warehouse,
                    ProductId = req.OutputProductId, Quantity = outputInStock, Unit = outputInfo.Unit,
                    UnitCost = producedUnitCost, TotalCost = totalCost, ProductionId = productionId,
                    UserId = scope.UserId, TerminalId = scope.TerminalId, Sid = productionEventId,
                    Now = now
                }, tx, cancellationToken: ct));
            await StockMovementEvents.EmitAsync(conn, tx, _dialect, scope.TenantId, scope.BranchId,
                scope.TerminalId, new StockMovementEvents.Movement(outMovementId, warehouse, req.OutputProductId, "", outputInfo.Name, MovementType: "PRODUCTION_IN", outputInStock, outputInfo.Unit,
                    producedUnitCost, totalCost, productionId, DocumentType: "PRODUCTION", null, null, null, null, productionEventId, null, null, null, scope.UserId), nowOffset, ct);
            await UpsertSnapshotAsync(conn, tx, scope.TenantId, scope.BranchId, warehouse,
                req.OutputProductId, outputInStock, outMovementId, now, ct);

            // Fills in the total left at 0 in the production insert.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_productions SET total_cost=@TotalCost WHERE id=@Id",
                new { Id = productionId, TotalCost = totalCost }, tx, cancellationToken: ct));
            // The output's purchase price is overwritten only when the computed unit cost is
            // positive.
            if (producedUnitCost > 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE products SET purchase_price=@Cost, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId",
                    new { Cost = producedUnitCost, Now = now, Id = req.OutputProductId, scope.TenantId },
                    tx, cancellationToken: ct));
            }

            // The envelope id is derived from the production id, and the payload repeats the
            // output, cost and component data.
            await OutboxWriter.WriteAsync(conn, tx, _dialect,
                new OutboxEnvelope(
                    Ulid.Derive("ProductionCompleted", productionId), scope.TenantId, scope.BranchId,
                    scope.TerminalId, "Production", productionId, "ProductionCompleted", 1, null,
                    OutboxWriter.Serialize(new
                    {
                        ProductionId = productionId, RecipeId = header.Id, RecipeVersion = header.Version,
                        OutputProductId = req.OutputProductId, WarehouseId = warehouse,
                        OutputQty = outputInStock, OutputUnit = outputInfo.Unit,
                        OutputUnitCost = producedUnitCost, OutputUnitCostMinor = producedUnitCost,
                        TotalCost = totalCost, TotalCostMinor = totalCost, OutputMovementId = outMovementId,
                        Components = componentEvents, Note = req.Note, ProducedBy = scope.UserId,
                        OccurredAt = nowOffset, CreatedAt = nowOffset
                    }), nowOffset, null, null, true),
                ct);
            // The audit detail shows the requested quantity and unit with the formatted total
            // cost.
            await AuditAsync(conn, tx, scope, "production.create", req.OutputProductId,
                $"{req.OutputQty} {req.Unit}, maliyet {new MoneyMinor(totalCost)}", now, ct);

            tx.Commit();
            return new ProductionResultView(productionId, outputInStock, outputInfo.Unit, totalCost,
                consumedViews);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the result of an earlier production from its stored header only. QuerySingleAsync
    /// throws when the row does not exist.
    /// </summary>
    private async Task<ProductionResultView> GetProductionAsync(IDbConnection conn, string productionId,
        CancellationToken ct)
    {
        var head = await conn.QuerySingleAsync<ProductionRow>(new CommandDefinition(
            "SELECT output_qty, output_unit, total_cost FROM restaurant_productions WHERE id=@Id",
            new { Id = productionId }, cancellationToken: ct));
        return new ProductionResultView(productionId, head.output_qty, head.output_unit, head.total_cost,
            Array.Empty<RecipeItemView>());
    }

    #region row shapes
    /// <summary>
    /// The row records map query columns by name, so their parameter names match the snake_case
    /// columns. Flag columns are read as long, where 0 means false.
    /// </summary>
    private sealed record ProductRow(string id, string name, string unit, long purchase_price,
        long sale_price, long is_semi_finished, long track_stock, string category_name);
    private sealed record StockRow(string id, string name, string unit, long purchase_price,
        long is_semi_finished, long track_stock);
    /// <summary>
    /// Narrowed to the RecipeHeader domain type after reading. The notes column is nullable and is
    /// not carried over into that type.
    /// </summary>
    private sealed record RecipeHeaderRow(string id, string product_id, string name, long version,
        long is_active, long yield_qty, string yield_unit, long portion_count, long prep_loss_bp,
        long cook_loss_bp, string? notes);
    private sealed record RecipeItemRow(string id, string recipe_id, string component_product_id,
        long quantity, string unit, long waste_bp, long sort_order);
    /// <summary>
    /// One stored conversion for one product, copied unchanged into a UnitBridge.
    /// </summary>
    private sealed record BridgeRow(string product_id, string from_unit, long from_qty, string to_unit, long to_qty);
    private sealed record ModifierEffectRow(string option_id, string component_product_id,
        long quantity, string unit);
    /// <summary>
    /// Holds only what GetProductionAsync needs to rebuild a ProductionResultView.
    /// </summary>
    private sealed record ProductionRow(long output_qty, string output_unit, long total_cost);
    #endregion
}
