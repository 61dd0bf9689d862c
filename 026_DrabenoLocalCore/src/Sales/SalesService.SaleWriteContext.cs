/*
 * Holds the helpers a sale write uses: static functions that total, check and group a sale's
 * payments, and a mutable per-sale context that the write steps share. The context carries the
 * command, the open connection and transaction, and accumulators filled as lines are processed.
 * For each recipe component it either writes a reservation (when the sale waits for fiscal
 * approval) or inserts a SALE stock movement and updates the snapshot. In both cases it then
 * checks the resulting quantity against the configured negative-stock mode. It also chooses a cost
 * source for each line and builds the line and payment wire records from arrays indexed by line or
 * payment position, so those arrays must be filled and aligned with Cmd.Lines and Cmd.Payments
 * before the builders run.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    // --- Ödeme toplamları ------------------------------------------------
    private static MoneyMinor SumPaymentAmounts(IEnumerable<CreateSalePayment> payments) =>
        payments.Aggregate(default(MoneyMinor), (a, p) => a + p.Amount);

    private static MoneyMinor SumChangeGiven(IEnumerable<CreateSalePayment> payments) =>
        payments.Aggregate(default(MoneyMinor), (a, p) => a + p.ChangeGiven);

    /// <summary>
    /// Works on raw minor units, so each payment adds Amount minus ChangeGiven, for example 100
    /// paid with 20 change adds 80.
    /// </summary>
    private static long SumNetPayments(IEnumerable<CreateSalePayment> payments) =>
        payments.Aggregate(0L, (sum, p) => sum + p.Amount.Minor - p.ChangeGiven.Minor);

    /// <summary>
    /// Lines whose VariantId is null or empty are dropped, so the result can be shorter than the
    /// line list.
    /// </summary>
    private static IEnumerable<string> NonEmptyVariantIds(IEnumerable<CreateSaleLine> lines) =>
        lines.Select(l => l.VariantId).Where(v => !string.IsNullOrEmpty(v));

    // İkram ödemeleri ödenmez kişi bazında (net tutar) toplanır.
    private static Dictionary<string, long> IkramTotalsByOdenmezKisi(IEnumerable<CreateSalePayment> payments) =>
        payments
            .Where(p => p.Method == "IKRAM" && !string.IsNullOrWhiteSpace(p.OdenmezKisiId))
            .GroupBy(p => p.OdenmezKisiId!.Trim())
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount.Minor - p.ChangeGiven.Minor));

    /// <summary>
    /// Produces one summary per distinct method, each holding the net (amount minus change) of that
    /// method's payments.
    /// </summary>
    private static List<PaymentSummaryV2Wire> BuildPaymentSummaries(IEnumerable<CreateSalePayment> payments) =>
        payments
            .GroupBy(p => p.Method)
            .Select(g => new PaymentSummaryV2Wire(g.Key, g.Sum(p => p.Amount.Minor - p.ChangeGiven.Minor)))
            .ToList();

    // --- Ödeme geçerlilik kontrolü ----------------------------------------
    // allocations YOKSA (null) ödeme geçerli sayılır; varsa her biri kontrol edilir.
    private static bool HasInvalidPayment(CreateSaleCommand cmd) =>
        cmd.Payments.Any(payment =>
            payment.Amount.Minor <= 0
            || payment.ChangeGiven.Minor < 0
            || payment.ChangeGiven > payment.Amount
            || !IsSupportedPaymentMethod(payment.Method)
            || (payment.Allocations is not null
                && payment.Allocations.Any(a =>
                    a.LineIndex < 0
                    || a.LineIndex >= cmd.Lines.Count
                    || a.Amount.Minor <= 0
                    || a.Quantity is { Scaled: <= 0 })));

    // Ödenecek cari → ödemenin kendi cari'si öncelikli; yoksa satış-geneli cari.
    private static string? ResolvePaymentCustomerId(CreateSaleCommand cmd, CreateSalePayment p) =>
        p.CustomerId ?? cmd.CustomerId;

    /// <summary>
    /// Uses the same customer fallback as ResolvePaymentCustomerId, so a null customerId matches
    /// CREDIT payments that have no customer on either the payment or the sale.
    /// </summary>
    private static bool IsCreditPaymentOf(CreateSaleCommand cmd, CreateSalePayment p, string? customerId) =>
        p.Method == "CREDIT" && (p.CustomerId ?? cmd.CustomerId) == customerId;

    // Satır başına ikram tutarı, satırın iskontosunu aşamaz.
    private static long[] ComputeLineIkramMinor(CreateSaleCommand cmd, IEnumerable<ComputedLine> lines) =>
        lines.Select((l, i) => Math.Min(cmd.Lines[i].IkramAmount?.Minor ?? 0L, l.DiscountAmount.Minor)).ToArray();

    /// <summary>
    /// Mutable state for a single sale write; the null! fields must be assigned by the caller
    /// before any method runs.
    /// </summary>
    private sealed class SaleWriteContext
    {
        /// <summary>
        /// The command, connection, transaction, clock and token are passed into every SQL and
        /// ledger call, so all writes share one transaction.
        /// </summary>
        public CreateSaleCommand Cmd = null!;
        public IDbConnection Conn = null!;
        public IDbTransaction Tx = null!;
        public DateTimeOffset Now;
        public CancellationToken Ct;
        public SalesService Service = null!;

        public HashSet<string> PlaceholderIds = null!;
        public string SaleId = null!;
        /// <summary>
        /// Keyed "warehouse|product|variant", it holds the quantity this sale has reserved so far
        /// for that key.
        /// </summary>
        public Dictionary<string, long> PlannedInThisSale = null!;
        public string NegativeStockMode = null!;
        /// <summary>
        /// Set by CheckNegativeStock when the MANAGER_PIN mode lets a shortfall through.
        /// </summary>
        public bool NegativeStockApprovalUsed;
        /// <summary>
        /// Set by CheckNegativeStock when the WARN mode lets a shortfall through.
        /// </summary>
        public bool NegativeStockWarning;
        /// <summary>
        /// When non-null, every applied component is appended here, which lets the caller collect
        /// one line's components.
        /// </summary>
        public List<StockComponentV2Wire>? LineStockSink;
        /// <summary>
        /// Runs across the whole sale, so each component gets a distinct sequence number for its
        /// deterministic event id.
        /// </summary>
        public int ComponentSeq;
        public SaleRecipeContext RecipeContext = null!;
        /// <summary>
        /// Keyed by (productId, variantId); an empty variant string marks the product-level cost.
        /// </summary>
        public Dictionary<(string, string), (long Last, long WeightedAverage)> CostByProductVariant = null!;
        public List<string> LineIds = null!;
        /// <summary>
        /// Holds (unit cost, cost source) per line, as returned by ResolveLineCost.
        /// </summary>
        public List<(long, string)> LineCosts = null!;
        public long[] LineIkramMinor = null!;
        public List<StockComponentV2Wire>[] LineStockComponents = null!;
        /// <summary>
        /// Indexed by payment position; Item1 and Item2 fill the two Odenmez fields of the payment
        /// detail.
        /// </summary>
        public (string, string)?[] OdenmezByPayment = null!;
        public bool[] OkcDisiByPayment = null!;

        public bool IsNotPlaceholder(string id) => !PlaceholderIds.Contains(id);

        // Fiskal onay bekleyen satış: stok düşülmez, rezervasyon yazılır.
        public async Task<long> ReserveDeferredAsync(
            string productId,
            string variantId,
            long quantityScaled,
            string unit,
            long unitCost,
            long totalCost,
            string sourceEventId)
        {
            // In the deferred path stock is not reduced; only a reservation row is written for
            // this sale.
            await StockReservationLedger.ReserveAsync(
                Conn, Tx, Cmd.TenantId, Cmd.BranchId, Cmd.WarehouseId,
                productId, variantId, SaleId, quantityScaled, Now, Ct,
                unit, unitCost, totalCost, sourceEventId);

            string key = Cmd.WarehouseId + "|" + productId + "|" + variantId;
            // Repeated reservations of the same key add up, for example 300 and then 200 leave 500
            // planned.
            PlannedInThisSale[key] = PlannedInThisSale.TryGetValue(key, out long planned)
                ? planned + quantityScaled
                : quantityScaled;

            // Returns null when no snapshot row exists, and the null is then treated as zero.
            long? snapshot = await Conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                @"SELECT quantity FROM stock_snapshots
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
   AND product_id=@ProductId AND variant_id=@VariantId",
                new { Cmd.TenantId, Cmd.BranchId, Cmd.WarehouseId, ProductId = productId, VariantId = variantId },
                Tx,
                cancellationToken: Ct));
            // Snapshot minus everything planned in this sale, for example 1000 - 500 = 500; the
            // result can be negative.
            return snapshot.GetValueOrDefault() - PlannedInThisSale[key];
        }

        public async Task<long> AvailableAfterReservationsAsync(long snapshotQty, string productId, string variantId)
        {
            // Passes SaleId along with the stock key to the ledger query.
            long reserved = await StockReservationLedger.ReservedQuantityAsync(
                Conn, Tx, Service._dialect, Cmd.TenantId, Cmd.BranchId, Cmd.WarehouseId,
                productId, variantId, SaleId, Now, Ct);
            // The caller passes this value to CheckNegativeStock, so it is the quantity actually
            // tested.
            return snapshotQty - reserved;
        }

        public void CheckNegativeStock(long newQty, string productName)
        {
            // A result of exactly zero counts as enough stock.
            if (newQty >= 0) return;

            switch (NegativeStockMode)
            {
                case "BLOCK":
                    throw new SaleValidationException(
                        "'" + productName + "' için yeterli stok yok.",
                        "INSUFFICIENT_STOCK");
                case "MANAGER_PIN":
                    // Throws only when no approver id is given; with one, the shortfall is
                    // accepted and the approval is recorded.
                    if (string.IsNullOrWhiteSpace(Cmd.NegativeStockApprovedByUserId))
                        throw new SaleValidationException(
                            "'" + productName + "' için yeterli stok yok. Yönetici onayı gerekir.",
                            "INSUFFICIENT_STOCK_APPROVAL_REQUIRED");
                    NegativeStockApprovalUsed = true;
                    break;
                case "WARN":
                    NegativeStockWarning = true;
                    break;
                case "ALLOW":
                // An unknown mode falls through here and behaves like ALLOW.
                default:
                    break;
            }
        }

        public async Task ApplyRecipeComponentsAsync(IReadOnlyList<ResolvedComponent> comps)
        {
            foreach (var comp in comps)
            {
                // Components with zero or negative quantity are skipped before the sequence number
                // increments.
                if (comp.BaseQtyScaled <= 0) continue;

                // Added before the branch, so deferred and direct components both reach the sink;
                // the variant is always null.
                LineStockSink?.Add(new StockComponentV2Wire(
                    comp.ComponentProductId, null, comp.BaseQtyScaled, Cmd.WarehouseId));
                long probe = SalePhaseProbe.Start();
                // Incremented before use, so the first component of a sale gets sequence 1.
                ComponentSeq++;

                // A deferred sale reserves instead of moving stock, then checks availability and
                // skips the movement insert.
                if (Cmd.DeferUntilFiscal)
                {
                    long reservedSnapshot = await ReserveDeferredAsync(
                        comp.ComponentProductId,
                        string.Empty,
                        comp.BaseQtyScaled,
                        comp.Unit,
                        comp.UnitCostMinor,
                        comp.CostMinor,
                        DeterministicComponentMovementEventId(SaleId, ComponentSeq));
                    SalePhaseProbe.Record("stock", probe);
                    long availableDeferred = await AvailableAfterReservationsAsync(
                        reservedSnapshot, comp.ComponentProductId, string.Empty);
                    CheckNegativeStock(availableDeferred, comp.ComponentName);
                    continue;
                }

                // A fresh id is used both as the movement row id and as the reference passed to
                // the snapshot update.
                string movementId = Ulid.NewUlid();
                // Quantity is stored negated, since a sale takes stock out.
                await Conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO stock_movements
 (id, tenant_id, branch_id, warehouse_id, product_id, movement_type, quantity, unit,
  unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
  source_event_id, occurred_at, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, 'SALE', @Quantity, @Unit,
  @UnitCost, @TotalCost, @SaleId, 'SALE', @UserId, @TerminalId, @SourceEventId, @Now, @Now)",
                    new
                    {
                        Id = movementId,
                        Cmd.TenantId,
                        Cmd.BranchId,
                        Cmd.WarehouseId,
                        ProductId = comp.ComponentProductId,
                        Quantity = -comp.BaseQtyScaled,
                        comp.Unit,
                        UnitCost = comp.UnitCostMinor,
                        TotalCost = comp.CostMinor,
                        SaleId,
                        Cmd.UserId,
                        Cmd.TerminalId,
                        SourceEventId = DeterministicComponentMovementEventId(SaleId, ComponentSeq),
                        Now,
                    },
                    Tx,
                    cancellationToken: Ct));

                // Applies the same negative delta to the product-level snapshot (empty variant)
                // and returns the new quantity.
                long newQty = await Service.UpsertSnapshotAsync(
                    Conn, Tx, Cmd.TenantId, Cmd.BranchId, Cmd.WarehouseId,
                    comp.ComponentProductId, -comp.BaseQtyScaled, movementId, Now, Ct, "");
                SalePhaseProbe.Record("stock", probe);
                long available = await AvailableAfterReservationsAsync(
                    newQty, comp.ComponentProductId, string.Empty);
                // Checks the quantity left after other reservations, not the raw snapshot.
                CheckNegativeStock(available, comp.ComponentName);
            }
        }

        // Satır maliyeti: reçete > varyant ortalama > ürün ortalama/alış fiyatı.
        public (long, string) ResolveLineCost(
            ComputedLine line,
            string variantId,
            IReadOnlyList<SelectedModifierLine>? modifiers)
        {
            // A recipe takes priority over any stored cost.
            if (RecipeContext.HasRecipe(line.ProductId))
            {
                RecipeResolution resolution = RecipeContext.Resolve(
                    line.ProductId,
                    line.Unit,
                    line.Quantity.Scaled,
                    modifiers ?? Array.Empty<SelectedModifierLine>());
                long totalCost = resolution.Components.Sum(c => c.CostMinor);
                long quantity = line.Quantity.Scaled;
                // Cost is multiplied by 1000 and rounded half up, for example total 1000 and
                // quantity 2000 give (1000000 + 1000) / 2000 = 500; a quantity of zero or less
                // gives 0.
                long unitCost = quantity > 0 ? (totalCost * 1000L + quantity / 2) / quantity : 0L;
                return (unitCost, "RECIPE");
            }

            // A variant average of zero or less is ignored, and the lookup moves on to the product
            // level.
            if (CostByProductVariant.TryGetValue((line.ProductId, variantId), out var variantCost)
                && variantCost.WeightedAverage > 0)
            {
                return (variantCost.WeightedAverage, "AVG_COST");
            }

            if (CostByProductVariant.TryGetValue((line.ProductId, ""), out var productCost))
            {
                // A product-level entry is used even when both values are zero; the source name
                // tells whether the average or the last purchase price was taken.
                return (
                    productCost.WeightedAverage > 0 ? productCost.WeightedAverage : productCost.Last,
                    productCost.WeightedAverage > 0 ? "AVG_COST" : "PURCHASE_PRICE");
            }

            // Reached when there is no recipe and no cost entry at all.
            return (0L, "UNKNOWN");
        }

        public SaleLineV2Wire ToLineWire(ComputedLine l, int i)
        {
            // A modifier count below 1 is raised to 1.
            var modifiers = (Cmd.Lines[i].Modifiers ?? Array.Empty<SelectedModifierLine>())
                .Select(m => new SaleLineModifierV2Wire(m.OptionId, Math.Max(1, m.Count)))
                .ToList();

            // The line number is 1-based; an ikram amount of zero or less is sent as null.
            return new SaleLineV2Wire(
                l.ProductId,
                l.Quantity.Scaled,
                l.UnitPrice.Minor,
                l.LineTotal.Minor,
                i + 1,
                LineIds[i],
                l.ProductName,
                l.CategoryName,
                Cmd.Lines[i].VariantId,
                l.Unit,
                l.VatRate.BasisPoints,
                l.TaxMode,
                l.DiscountAmount.Minor,
                l.LineNet.Minor,
                l.VatAmount.Minor,
                l.SourceBarcode,
                LineCosts[i].Item1,
                LineCosts[i].Item2,
                RecipeContext.RecipeVersion(l.ProductId),
                modifiers,
                l.CategoryId,
                LineIkramMinor[i] <= 0 ? null : LineIkramMinor[i],
                LineStockComponents[i]);
        }

        public PaymentDetailV2Wire ToPaymentDetailWire(CreateSalePayment p, int i)
        {
            // A customer is set only for CREDIT payments, taken from the payment first and then
            // from the sale.
            return new PaymentDetailV2Wire(
                p.Method,
                p.Amount.Minor,
                p.ChangeGiven.Minor,
                p.Reference,
                p.Method == "CREDIT" ? p.CustomerId ?? Cmd.CustomerId : null,
                p.ExternallyCollected,
                OdenmezByPayment[i]?.Item1,
                OdenmezByPayment[i]?.Item2,
                p.PaymentMethodKod,
                OkcDisiByPayment[i]);
        }
    }
}
