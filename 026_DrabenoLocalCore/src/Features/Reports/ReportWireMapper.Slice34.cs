/*
 * Maps the cashier, sales, slow-moving, stock, profitability, profit-loss, ikram, waste and
 * supplier-purchase read models. It also composes the detailed report from the filter, context and
 * reconciliation blocks and the section mappers in the other partial files. Three row kinds share
 * one product-sales row shape: product, top-product and slow-mover rows. Stock cost fields are
 * gated by the caller's canViewCost flag and become null when it is false. Profitability margins
 * are copied from the model, while profit-loss margins are computed here by Bp. Waste quantities
 * carry the class-wide QuantityScale, whereas sales and stock rows carry the scale stored on each
 * item.
 */
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Features.Reports;

internal static partial class ReportWireMapper
{
    // ---- cashier ------------------------------------------------------------

    public static object MapCashier(CashierReadModel c) =>
        new
        {
            cashier_count = Money(c.CashierCount),
            cashiers = c.Cashiers.Select(x => new
            {
                cashier_id = x.CashierId,
                cashier_name = x.CashierName,
                receipt_count = Money(x.ReceiptCount),
                returned_receipt_count = Money(x.ReturnedReceiptCount),
                gross_sales_minor = Money(x.GrossSalesMinor),
                return_total_minor = Money(x.ReturnTotalMinor),
                discount_total_minor = Money(x.DiscountTotalMinor),
                ikram_payment_total_minor = Money(x.IkramPaymentTotalMinor),
                ikram_line_total_minor = Money(x.IkramLineTotalMinor),
                net_sales_minor = Money(x.NetSalesMinor),
                average_basket_minor = Money(x.AverageBasketMinor),
                open_shift_count = Money(x.OpenShiftCount),
                has_open_shift = x.HasOpenShift,
                current_open_shift_id = x.CurrentOpenShiftId,
                current_open_shift_opened_at_utc = Iso(x.CurrentOpenShiftOpenedAtUtc)
            }).ToArray()
        };

    // ---- sales --------------------------------------------------------------

    public static object MapSales(SalesReadModel s) =>
        new
        {
            product_sales = s.ProductSales.Select(MapProductSalesItem).ToArray(),
            category_sales = s.CategorySales.Select(c => new
            {
                category_id = c.CategoryId,
                category_name = c.CategoryName,
                unit_code = c.UnitCode,
                quantity_minor = Money(c.QuantityMinor),
                quantity_scale = Money(c.QuantityScale),
                gross_amount_minor = Money(c.GrossAmountMinor),
                discount_amount_minor = Money(c.DiscountAmountMinor),
                ikram_amount_minor = Money(c.IkramAmountMinor),
                return_amount_minor = Money(c.ReturnAmountMinor),
                net_amount_minor = Money(c.NetAmountMinor),
                vat_amount_minor = Money(c.VatAmountMinor)
            }).ToArray(),
            top_products = s.TopProducts.Select(MapProductSalesItem).ToArray(),
            hourly_sales = s.HourlySales.Select(h => new
            {
                local_hour = Money(h.LocalHour),
                receipt_count = Money(h.ReceiptCount),
                net_sales_minor = Money(h.NetSalesMinor)
            }).ToArray()
        };

    /// <summary>
    /// Product rows, top-product rows and slow-mover rows all use this shape, so a change here
    /// changes all three lists. Each row sends quantity_minor together with its own quantity_scale
    /// from the model. A client divides the first by the second: 2500 with scale 1000 reads as 2.5
    /// units. Money and VAT amounts stay in minor units, and no totals are computed here.
    /// </summary>
    private static object MapProductSalesItem(ProductSalesItem p) =>
        new
        {
            product_id = p.ProductId,
            product_name = p.ProductName,
            category_id = p.CategoryId,
            category_name = p.CategoryName,
            unit_code = p.UnitCode,
            quantity_minor = Money(p.QuantityMinor),
            quantity_scale = Money(p.QuantityScale),
            gross_amount_minor = Money(p.GrossAmountMinor),
            discount_amount_minor = Money(p.DiscountAmountMinor),
            ikram_amount_minor = Money(p.IkramAmountMinor),
            return_amount_minor = Money(p.ReturnAmountMinor),
            net_amount_minor = Money(p.NetAmountMinor),
            vat_amount_minor = Money(p.VatAmountMinor)
        };

    // ---- detailed (composed) ------------------------------------------------

    public static object MapDetailed(DetailedReportReadModel d, bool includeCourierCash = false) =>
        new
        {
            filter = MapFilter(d.Filter),
            context = MapContext(d.Context),
            reconciliation = MapReconciliation(d.Reconciliation),
            end_of_day = MapEndOfDay(d.EndOfDay, includeCourierCash: includeCourierCash),
            cash = MapCash(d.Cash),
            expense = MapExpense(d.Expense),
            cashier = MapCashier(d.Cashier),
            sales = MapSales(d.Sales)
        };

    // ---- slow_moving --------------------------------------------------------

    public static object MapSlowMoving(SlowMovingReadModel s) =>
        new
        {
            slow_movers = s.SlowMovers.Select(MapProductSalesItem).ToArray(),
            never_sold = s.NeverSold.Select(n => new
            {
                product_id = n.ProductId,
                product_name = n.ProductName,
                category_id = n.CategoryId,
                category_name = n.CategoryName,
                unit_code = n.UnitCode,
                last_sold_at_utc = Iso(n.LastSoldAtUtc)
            }).ToArray()
        };

    // ---- stock --------------------------------------------------------------

    public static object MapStock(StockReadModel s, bool canViewCost) =>
        new
        {
            as_of_utc = Iso(s.AsOfUtc),
            items = s.Items.Select(i => new
            {
                product_id = i.ProductId,
                product_name = i.ProductName,
                category_id = i.CategoryId,
                category_name = i.CategoryName,
                unit_code = i.UnitCode,
                quantity_minor = Money(i.QuantityMinor),
                quantity_scale = Money(i.QuantityScale),
                min_stock_minor = Money(i.MinStockMinor),
                critical_stock_minor = Money(i.CriticalStockMinor),
                is_low_stock = i.IsLowStock,
                is_critical = i.IsCritical,
                stock_value_minor = canViewCost ? Money(i.StockValueMinor) : null
            }).ToArray(),
            total_stock_value_minor = canViewCost ? Money(s.TotalStockValueMinor) : null,
            critical_count = Money(s.CriticalCount),
            low_stock_count = Money(s.LowStockCount)
        };

    // ---- profitability ------------------------------------------------------

    public static object MapProfitability(ProfitabilityReadModel p) =>
        new
        {
            items = p.Items.Select(i => new
            {
                product_id = i.ProductId,
                product_name = i.ProductName,
                category_id = i.CategoryId,
                category_name = i.CategoryName,
                quantity_minor = Money(i.QuantityMinor),
                quantity_scale = Money(i.QuantityScale),
                revenue_minor = Money(i.RevenueMinor),
                cost_minor = Money(i.CostMinor),
                profit_minor = Money(i.ProfitMinor),
                margin_bp = Money(i.MarginBasisPoints),
                ikram_amount_minor = Money(i.IkramAmountMinor)
            }).ToArray(),
            total_revenue_minor = Money(p.TotalRevenueMinor),
            total_cost_minor = Money(p.TotalCostMinor),
            total_profit_minor = Money(p.TotalProfitMinor),
            margin_bp = Money(p.MarginBasisPoints),
            total_ikram_minor = Money(p.TotalIkramMinor),
            ikram_line_count = Money(p.IkramLineCount)
        };

    // ---- profit_loss ("Kar Zarar Tablosu") ----------------------------------

    public static object MapProfitLoss(ProfitLossReadModel r) =>
        new
        {
            net_sales_minor = Money(r.NetSalesMinor),
            cost_of_sales_minor = Money(r.CostOfSalesMinor),
            gross_profit_minor = Money(r.GrossProfitMinor),
            gross_margin_bp = Money(Bp(r.GrossProfitMinor, r.NetSalesMinor)),
            waste_cost_minor = Money(r.WasteCostMinor),
            count_shortage_minor = Money(r.CountShortageMinor),
            count_surplus_minor = Money(r.CountSurplusMinor),
            count_adjustment_minor = Money(r.CountAdjustmentMinor),
            expenses_minor = Money(r.ExpensesMinor),
            operating_profit_minor = Money(r.OperatingProfitMinor),
            operating_margin_bp = Money(Bp(r.OperatingProfitMinor, r.NetSalesMinor)),
            discount_minor = Money(r.DiscountMinor),
            ikram_minor = Money(r.IkramMinor),
            current_cost_line_count = Money(r.CurrentCostLineCount),
            missing_cost_product_count = Money(r.MissingCostProductCount),
            waste_zero_cost_count = Money(r.WasteZeroCostCount),
            expense_categories = r.ExpenseCategories.Select(c => new
            {
                category_id = c.CategoryId,
                category_name = c.CategoryName,
                amount_minor = Money(c.AmountMinor),
                item_count = Money(c.ItemCount)
            }).ToArray()
        };

    /// <summary>
    /// Returns 0 when whole is zero or negative, which avoids dividing for empty or negative sales.
    /// Otherwise part is scaled by 10000 before dividing, so the result is in basis points, rounded
    /// by the HalfUp mode passed to MoneyMath.DivideRounded. For example, gross profit 2500 over
    /// net sales 10000 gives 25000000 / 10000 = 2500 bp, which is 25%. Net sales of 0 give 0 bp for
    /// both gross_margin_bp and operating_margin_bp.
    /// </summary>
    private static long Bp(long part, long whole) =>
        whole <= 0 ? 0 : MoneyMath.DivideRounded(part * 10000L, whole, RoundingMode.HalfUp);

    // ---- ikram --------------------------------------------------------------

    public static object MapIkram(IkramReadModel r) =>
        new
        {
            gross_sales_minor = Money(r.GrossSalesMinor),
            net_sales_info_minor = Money(r.NetSalesMinor),
            discount_total_minor = Money(r.DiscountTotalMinor),
            ikram_payment_total_minor = Money(r.IkramPaymentTotalMinor),
            ikram_payment_count = Money(r.IkramPaymentCount),
            ikram_line_total_minor = Money(r.IkramLineTotalMinor),
            ikram_line_count = Money(r.IkramLineCount),
            by_reason = r.ByReason.Select(x => new
            {
                kind = x.Kind,
                reason = x.Reason,
                amount_minor = Money(x.AmountMinor),
                count = Money(x.Count)
            }).ToArray(),
            by_user = r.ByUser.Select(x => new
            {
                user_id = x.UserId,
                user_name = x.UserName,
                payment_total_minor = Money(x.PaymentTotalMinor),
                payment_count = Money(x.PaymentCount),
                line_total_minor = Money(x.LineTotalMinor),
                line_count = Money(x.LineCount)
            }).ToArray(),
            by_product = r.ByProduct.Select(x => new
            {
                product_id = x.ProductId,
                product_name = x.ProductName,
                line_total_minor = Money(x.LineTotalMinor),
                line_count = Money(x.LineCount)
            }).ToArray(),
            items = r.Items.Select(x => new
            {
                occurred_at_utc = Iso(x.OccurredAtUtc),
                kind = x.Kind,
                document_no = x.DocumentNo,
                product_name = x.ProductName,
                reason = x.Reason,
                user_name = x.UserName,
                amount_minor = Money(x.AmountMinor)
            }).ToArray(),
            items_truncated = r.ItemsTruncated
        };

    // ---- waste --------------------------------------------------------------

    public static object MapWaste(WasteReadModel r) =>
        new
        {
            warehouse_id = r.WarehouseId,
            summary = new
            {
                total_cost_minor = Money(r.Summary.TotalCostMinor),
                movement_count = Money(r.Summary.MovementCount),
                zero_cost_count = Money(r.Summary.ZeroCostCount),
                net_sales_minor = Money(r.Summary.NetSalesMinor),
                waste_ratio_bp = Money(r.Summary.WasteRatioBp)
            },
            by_reason = r.ByReason.Select(x => new
            {
                reason_code = x.ReasonCode,
                label = x.Label,
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            by_source = r.BySource.Select(x => new
            {
                source = x.Source,
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            by_product = r.ByProduct.Select(x => new
            {
                product_id = x.ProductId,
                product_name = x.ProductName,
                unit_code = x.UnitCode,
                quantity_minor = Money(x.QuantityMinor),
                quantity_scale = Money(QuantityScale),
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            products_truncated = r.ProductsTruncated,
            by_category = r.ByCategory.Select(x => new
            {
                category_id = x.CategoryId,
                category_name = x.CategoryName,
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            by_day = r.ByDay.Select(x => new
            {
                business_date = x.BusinessDate,
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            by_user = r.ByUser.Select(x => new
            {
                user_id = x.UserId,
                user_name = x.UserName,
                cost_minor = Money(x.CostMinor),
                count = Money(x.Count)
            }).ToArray(),
            items = r.Items.Select(x => new
            {
                occurred_at_utc = Iso(x.OccurredAtUtc),
                product_id = x.ProductId,
                product_name = x.ProductName,
                quantity_minor = Money(x.QuantityMinor),
                quantity_scale = Money(QuantityScale),
                unit_code = x.UnitCode,
                cost_minor = Money(x.CostMinor),
                reason_code = x.ReasonCode,
                reason_label = x.ReasonLabel,
                source = x.Source,
                user_name = x.UserName,
                note = x.Note,
                document_id = x.DocumentId
            }).ToArray(),
            items_truncated = r.ItemsTruncated
        };

    // ---- supplier_purchases -------------------------------------------------

    /// <summary>Map the Alışlar read-model; quantities are raw minor values.</summary>
    public static object MapSupplierPurchases(SupplierPurchaseReadModel s) => new
    {
        items = s.Items.Select(i => new
        {
            supplier_id = i.SupplierId,
            supplier_name = i.SupplierName,
            product_id = i.ProductId,
            product_name = i.ProductName,
            category_id = i.CategoryId,
            category_name = i.CategoryName,
            purchased_quantity_minor = Money(i.PurchasedQuantityMinor),
            purchased_cost_minor = Money(i.PurchasedCostMinor),
            sold_quantity_minor = Money(i.SoldQuantityMinor)
        }).ToArray(),
        total_purchased_cost_minor = Money(s.TotalPurchasedCostMinor)
    };
}
