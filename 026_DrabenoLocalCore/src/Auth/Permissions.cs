/*
 * Defines the permission codes as string constants and groups them into sets: the full vocabulary,
 * retired codes, service-only codes, implicit grants and the codes a role may be given. It also
 * offers claim helpers. ForStoredRole turns a stored role's permission list into the permission
 * claim values to issue. Has and IsManager read those "permission" claims, plus "role" claims,
 * from a ClaimsPrincipal, and a "*" permission value satisfies any check. ForPaymentMethod maps a
 * payment method name to the code that guards it. ClaimValue.Required and AuthenticatedScope.From
 * read identity claims that must be present and throw when one is missing.
 */
using System.Security.Claims;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// All codes are lowercase, dot-separated strings. They are matched case-sensitively everywhere in
/// this class, so "Sale.Create" never satisfies SaleCreate. The single value "*" is the wildcard
/// that Has treats as granting every code.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// These string values are what stored role lists and issued "permission" claims hold. Renaming
    /// a constant is harmless, but changing its value stops existing stored roles and
    /// already-issued claims from matching it.
    /// </summary>
    public const string ProductView = "product.view";
    public const string ProductManage = "product.manage";
    public const string StockAdjust = "stock.adjust";
    public const string WarehouseManage = "warehouse.manage";
    public const string StockTransferView = "stock.transfer.view";
    public const string StockTransferManage = "stock.transfer.manage";
    public const string StockTransferReceive = "stock.transfer.receive";
    public const string StockCountView = "stock.count.view";
    public const string StockCountManage = "stock.count.manage";
    public const string StockCountApprove = "stock.count.approve";
    public const string StockLotView = "stock.lot.view";
    public const string StockLotManage = "stock.lot.manage";
    public const string PurchaseOrderView = "purchase.order.view";
    public const string PurchaseOrderManage = "purchase.order.manage";
    public const string PurchaseOrderReceive = "purchase.order.receive";
    public const string SaleCreate = "sale.create";
    public const string SaleRefund = "sale.refund";
    public const string SaleCancel = "sale.cancel";
    public const string SaleRefundReceiptLookup = "sale.refund.receipt_lookup";
    public const string SaleRefundReceiptless = "sale.refund.receiptless";
    public const string SalePark = "sale.park";
    public const string SaleFiscalRecover = "sale.fiscal.recover";
    public const string PriceChange = "product.price.change";
    /// <summary>
    /// Although its name starts with Product, this code is listed in All right after ProductManage.
    /// Like the others, it is assignable only because it appears in All.
    /// </summary>
    public const string ProductSoldOut = "product.sold_out";
    public const string DiscountApply = "discount.apply";
    public const string LoyaltyRedeem = "loyalty.redeem";
    public const string SplitPaymentAdvanced = "payment.split_payment.advanced";
    public const string CreditLimitExceedApprove = "cari.credit_limit.exceed_approve";
    public const string NegativeStockExceedApprove = "stock.negative.exceed_approve";
    public const string PaymentCash = "payment.cash";
    public const string PaymentCard = "payment.card";
    public const string PaymentCredit = "payment.credit";
    public const string PaymentGift = "payment.gift";
    public const string PaymentMealCard = "payment.meal_card";
    /// <summary>
    /// ForPaymentMethod maps the method name "IKRAM" to this code. Each payment code here pairs
    /// with exactly one method name there.
    /// </summary>
    public const string PaymentIkram = "payment.ikram";
    public const string OdenmezKisiManage = "odenmez.kisi.manage";
    public const string SyncStatusView = "sync.status.view";
    public const string UserView = "user.view";
    public const string UserManage = "user.manage";
    public const string RoleView = "role.view";
    public const string RoleManage = "role.manage";
    public const string AuditView = "audit.view";
    public const string ReportView = "report.view";
    public const string PrinterManage = "printer.manage";
    public const string PrinterTest = "printer.test";
    public const string DrawerOpen = "drawer.open";
    public const string SystemDiagnosticsView = "system.diagnostics.view";
    public const string TenantManage = "tenant.manage";
    public const string ReceiptTemplateView = "receipt.template.view";
    public const string ReceiptTemplateManage = "receipt.template.manage";
    public const string ReportExport = "report.export";
    public const string ReportBranchView = "report.branch.view";
    public const string CariView = "cari.view";
    public const string CariManage = "cari.manage";
    public const string CariHareketCreate = "cari.hareket.create";
    public const string ProCariView = "pro_cari.view";
    public const string ProCariAssign = "pro_cari.assign";
    public const string ProCariRuleManage = "pro_cari.rule_manage";
    public const string ProCariOverrideDiscount = "pro_cari.override_discount";
    public const string ProCariProgressAdjust = "pro_cari.progress_adjust";
    public const string ProCariReport = "pro_cari.report";
    public const string GiderView = "gider.view";
    public const string GiderManage = "gider.manage";
    public const string KasaView = "kasa.view";
    public const string KasaManage = "kasa.manage";
    public const string KasaHareketCreate = "kasa.hareket.create";
    public const string DayEndClose = "day_end.close";
    public const string BranchView = "branch.view";
    public const string BranchManage = "branch.manage";
    public const string PaymentMethodView = "payment_method.view";
    public const string PaymentMethodManage = "payment_method.manage";
    public const string CustomerDisplayManage = "customer_display.manage";
    public const string FiscalDeviceManage = "fiscal_device.manage";
    public const string FiscalDeviceTest = "fiscal_device.test";
    public const string RestaurantCheckManage = "restaurant.check.manage";
    public const string RestaurantCheckClose = "restaurant.check.close";
    public const string RestaurantCheckVoidSentLine = "restaurant.check.void_sent_line";
    public const string RestaurantCheckLinePrice = "restaurant.check.line_price";
    public const string RestaurantCheckReopen = "restaurant.check.reopen";
    public const string RestaurantMenuManage = "restaurant.menu.manage";
    public const string RestaurantKitchenOperate = "restaurant.kitchen.operate";
    public const string RestaurantTableManage = "restaurant.table.manage";
    public const string AttendanceView = "attendance.view";
    public const string AttendanceKioskUse = "attendance.kiosk.use";
    public const string AttendanceManage = "attendance.manage";
    public const string AttendanceShiftManage = "attendance.shift.manage";
    public const string AttendanceAdjust = "attendance.adjust";
    public const string AttendanceLeaveManage = "attendance.leave.manage";
    public const string AttendanceReportView = "attendance.report.view";
    public const string AttendanceExport = "attendance.export";
    public const string AttendanceSalaryView = "attendance.salary.view";
    public const string AttendanceSettings = "attendance.settings";
    public const string RecipeView = "recipe.view";
    public const string RecipeManage = "recipe.manage";
    public const string CostView = "cost.view";
    public const string StockWasteView = "stock.waste.view";
    public const string StockWasteCreate = "stock.waste.create";
    public const string ProductionCreate = "production.create";
    public const string OnlineOrderView = "online.order.view";
    public const string OnlineOrderAccept = "online.order.accept";
    public const string OnlineOrderReject = "online.order.reject";
    public const string OnlineOrderCancel = "online.order.cancel";
    public const string OnlineStoreStatusChange = "online.store.status.change";
    public const string OnlineProviderConfig = "online.provider.config";
    public const string OnlineProductMapping = "online.product.mapping";
    public const string OnlineReportView = "online.report.view";
    public const string OnlineSettlementView = "online.settlement.view";
    public const string FieldSalesOrderView = "field_sales.order.view";
    public const string FieldSalesOrderCreate = "field_sales.order.create";
    public const string FieldSalesOrderEdit = "field_sales.order.edit";
    public const string FieldSalesOrderCancel = "field_sales.order.cancel";
    public const string FieldSalesOrderViewAll = "field_sales.order.view_all";
    public const string FieldSalesOrderManage = "field_sales.order.manage";
    public const string FieldSalesDiscount = "field_sales.discount";
    public const string FieldSalesDiscountOverride = "field_sales.discount.override";
    public const string FieldSalesCustomerRead = "field_sales.customer.read";
    public const string FieldSalesCustomerBalanceRead = "field_sales.customer.balance_read";
    public const string FieldSalesPriceRead = "field_sales.price.read";
    public const string FieldSalesStockRead = "field_sales.stock.read";
    public const string FieldSalesCollectionRead = "field_sales.collection.read";
    public const string FieldSalesCollectionCreate = "field_sales.collection.create";
    public const string FieldSalesRouteRead = "field_sales.route.read";
    public const string FieldSalesRouteManage = "field_sales.route.manage";
    public const string FieldSalesAdmin = "field_sales.admin";
    public const string FieldSalesPriceOverride = "field_sales.price.override";
    public const string FieldSalesReturnCreate = "field_sales.return.create";
    public const string CourierDispatchView = "courier.dispatch.view";
    public const string CourierDispatchAssign = "courier.dispatch.assign";
    public const string CourierDispatchReassign = "courier.dispatch.reassign";
    public const string CourierDispatchComplete = "courier.dispatch.complete";
    public const string CourierManage = "courier.manage";
    public const string CourierSettlementView = "courier.settlement.view";
    public const string CourierSettlementReceive = "courier.settlement.receive";
    public const string CourierSettlementClose = "courier.settlement.close";
    public const string CourierAdjustmentCreate = "courier.adjustment.create";
    public const string CourierShortageWriteOff = "courier.shortage.writeoff";
    /// <summary>
    /// Four of the five kiosk codes are listed in ServiceOnly and so are hidden from the role
    /// editor. KioskConfigManage is not, so it stays in Assignable and can be granted to a store
    /// role.
    /// </summary>
    public const string KioskCatalogRead = "kiosk.catalog.read";
    public const string KioskSessionManage = "kiosk.session.manage";
    public const string KioskCheckout = "kiosk.checkout";
    public const string KioskPayment = "kiosk.payment";
    public const string KioskConfigManage = "kiosk.config.manage";
    /// <summary>
    /// MenuScreenCatalogRead is service-only, while MenuScreenConfigManage below it is not, so only
    /// the config code reaches Assignable.
    /// </summary>
    public const string MenuScreenCatalogRead = "menu_screen.catalog.read";
    public const string MenuScreenConfigManage = "menu_screen.config.manage";
    /// <summary>
    /// Holding this code, directly or through "*", makes IsManager return true even without a
    /// MANAGER or SUPER_ADMIN role claim.
    /// </summary>
    public const string ManagerApprove = "manager.approve";

    /// <summary>
    /// A new constant must also be added here, or it never reaches Assignable, because Assignable
    /// is derived only from All. Static field initializers run in textual order, so All,
    /// ServiceOnly and Implicit must stay above Assignable. If they were moved below it, Except
    /// would receive null and type initialization would fail. Assignable keeps this list's order,
    /// which is grouped by area rather than sorted.
    /// </summary>
    public static readonly string[] All =
    [
        ProductView, ProductManage, ProductSoldOut, StockAdjust, WarehouseManage, StockTransferView, StockTransferManage, StockTransferReceive, StockCountView, StockCountManage, StockCountApprove,
        StockLotView, StockLotManage, PurchaseOrderView, PurchaseOrderManage, PurchaseOrderReceive,
        SaleCreate, SaleRefund, SaleRefundReceiptLookup, SaleRefundReceiptless, SaleCancel, SalePark, SaleFiscalRecover, PriceChange, DiscountApply, LoyaltyRedeem, SplitPaymentAdvanced, CreditLimitExceedApprove, NegativeStockExceedApprove, PaymentCash, PaymentCard, PaymentCredit, PaymentGift, PaymentMealCard, PaymentIkram,
        OdenmezKisiManage,
        SyncStatusView,
        UserView, UserManage, RoleView, RoleManage, AuditView, ReportView,
        PrinterManage, PrinterTest, DrawerOpen, SystemDiagnosticsView, TenantManage,
        ReceiptTemplateView, ReceiptTemplateManage, ReportExport, ReportBranchView,
        CariView, CariManage, CariHareketCreate,
        ProCariView, ProCariAssign, ProCariRuleManage, ProCariOverrideDiscount, ProCariProgressAdjust, ProCariReport,
        GiderView, GiderManage, KasaView, KasaManage, KasaHareketCreate,
        DayEndClose, BranchView, BranchManage, PaymentMethodView, PaymentMethodManage,
        CustomerDisplayManage, FiscalDeviceManage, FiscalDeviceTest,
        RestaurantCheckManage, RestaurantCheckClose, RestaurantCheckVoidSentLine, RestaurantCheckLinePrice, RestaurantCheckReopen, RestaurantMenuManage, RestaurantKitchenOperate, RestaurantTableManage,
        AttendanceView, AttendanceKioskUse, AttendanceManage, AttendanceShiftManage, AttendanceAdjust, AttendanceLeaveManage, AttendanceReportView, AttendanceExport, AttendanceSalaryView, AttendanceSettings,
        RecipeView, RecipeManage, CostView, StockWasteView, StockWasteCreate, ProductionCreate,
        OnlineOrderView, OnlineOrderAccept, OnlineOrderReject, OnlineOrderCancel, OnlineStoreStatusChange,
        OnlineProviderConfig, OnlineProductMapping, OnlineReportView, OnlineSettlementView,
        FieldSalesOrderView, FieldSalesOrderCreate, FieldSalesOrderEdit, FieldSalesOrderCancel, FieldSalesOrderViewAll, FieldSalesOrderManage,
        FieldSalesDiscount, FieldSalesDiscountOverride, FieldSalesCustomerRead, FieldSalesCustomerBalanceRead, FieldSalesPriceRead, FieldSalesStockRead,
        FieldSalesCollectionRead, FieldSalesCollectionCreate, FieldSalesRouteRead, FieldSalesRouteManage, FieldSalesAdmin, FieldSalesPriceOverride, FieldSalesReturnCreate,
        CourierDispatchView, CourierDispatchAssign, CourierDispatchReassign, CourierDispatchComplete, CourierManage,
        CourierSettlementView, CourierSettlementReceive, CourierSettlementClose, CourierAdjustmentCreate, CourierShortageWriteOff,
        KioskCatalogRead, KioskSessionManage, KioskCheckout, KioskPayment, KioskConfigManage,
        MenuScreenCatalogRead, MenuScreenConfigManage,
        ManagerApprove
    ];

    /// <summary>
    /// Retired codes with no replacement. Kept out of <see cref="All"/> so seed / owner-creation
    /// grants never include a dead structural flag.
    /// </summary>
    public static readonly string[] Retired =
    [
        "production.view", "stock.variance.view", "kiosk.admin"
    ];

    /// <summary>
    /// Codes that exist only for off-box services (kiosk, menu screen) and must never be granted to a
    /// store role through the role editor. Kept in <see cref="All"/> because the endpoints still
    /// enforce them; excluded from <see cref="Assignable"/> so the role editor hides them.
    /// </summary>
    public static readonly string[] ServiceOnly =
    [
        KioskCatalogRead, KioskSessionManage, KioskCheckout, KioskPayment, MenuScreenCatalogRead,
    ];

    /// <summary>
    /// Grants every authenticated user needs regardless of stored role, so they are not a
    /// role-editor pick.
    /// </summary>
    public static readonly string[] Implicit =
    [
        SyncStatusView
    ];

    /// <summary>
    /// <see cref="All"/> minus <see cref="ServiceOnly"/> and <see cref="Implicit"/> — the codes the role
    /// editor lets you grant.
    /// </summary>
    public static readonly string[] Assignable =
        All.Except(ServiceOnly, StringComparer.Ordinal).Except(Implicit, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Maps a stored-role permission blob to the claim values the server issues: no duplicates,
    /// ordinal order, <see cref="Implicit"/> codes added unless the blob holds the "*" wildcard.
    /// </summary>
    public static string[] ForStoredRole(IEnumerable<string> permissions)
    {
        // The input is copied to an array once, because both Contains and Concat read it. Reading
        // it only once keeps a lazy or single-pass sequence from being evaluated twice. A null
        // argument throws at this call.
        var raw = permissions.ToArray();
        // A list that holds "*" is returned as is, because Has already accepts "*" for every code,
        // including the implicit ones. Any other list gets Implicit appended. For example, an
        // empty list becomes ["sync.status.view"].
        var stored = raw.Contains("*", StringComparer.Ordinal) ? raw : raw.Concat(Implicit);
        // Duplicates are removed ordinally, so "user.view" and "User.View" both survive. The
        // result is then sorted ordinally. For example, ["user.view", "sale.create", "user.view"]
        // yields ["sale.create", "sync.status.view", "user.view"]. For ["sale.create", "*"], the
        // result is ["*", "sale.create"], because '*' sorts before any lowercase letter.
        return stored.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// True when a stored permission code is no longer part of the staff vocabulary.
    /// </summary>
    public static bool IsDroppedFromStaffRoles(string code) =>
        Retired.Contains(code, StringComparer.Ordinal) ||
        ServiceOnly.Contains(code, StringComparer.Ordinal) ||
        Implicit.Contains(code, StringComparer.Ordinal);

    /// <summary>
    /// Scans every claim on the principal, across all its identities, for the exact type
    /// "permission". The value must equal the requested code or "*", compared case-sensitively. A
    /// principal with no such claim gets false. IsManager reuses this check but matches role names
    /// ignoring case, so a "manager" role claim counts while a "Manager.Approve" permission does
    /// not.
    /// </summary>
    public static bool Has(ClaimsPrincipal user, string permission) =>
        user.Claims.Any(c => c.Type == "permission" && (c.Value == "*" || c.Value == permission));

    /// <summary>True for a user holding <see cref="ManagerApprove"/> or a MANAGER / SUPER_ADMIN role claim.</summary>
    public static bool IsManager(ClaimsPrincipal user) =>
        Has(user, ManagerApprove) ||
        user.Claims.Any(c => c.Type == "role" &&
            (string.Equals(c.Value, "MANAGER", StringComparison.OrdinalIgnoreCase)
             || string.Equals(c.Value, "SUPER_ADMIN", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Matching is exact and case-sensitive, so "cash" or " CASH" falls to the default arm. Any
    /// method name not listed returns null rather than a code, so callers must handle the null
    /// result themselves.
    /// </summary>
    public static string? ForPaymentMethod(string method) => method switch
    {
        "CASH" => PaymentCash,
        "CARD" => PaymentCard,
        "CREDIT" => PaymentCredit,
        "GIFT" => PaymentGift,
        "MEAL_CARD" => PaymentMealCard,
        "IKRAM" => PaymentIkram,
        _ => null
    };
}

/// <summary>
/// Used by AuthenticatedScope.From to read each claim it needs, so one missing claim stops the
/// whole scope from being built.
/// </summary>
public static class ClaimValue
{
    /// <summary>
    /// FindFirst returns the first claim of the given type, so later duplicates of that type are
    /// ignored. Only a missing claim throws an InvalidOperationException, whose message names the
    /// type. A claim that is present is returned whatever its value.
    /// </summary>
    public static string Required(ClaimsPrincipal user, string type)
        => user.FindFirst(type)?.Value
           ?? throw new InvalidOperationException($"Kimlik belirtecinde '{type}' talebi yok.");
}

/// <summary>
/// As a record, two scopes are equal when all five ids match, compared as strings.
/// </summary>
public sealed record AuthenticatedScope(string TenantId, string BranchId, string TerminalId, string WarehouseId, string UserId)
{
    /// <summary>
    /// Reads the claims in this order: tenant, branch, terminal, warehouse, then user. The first
    /// missing claim throws, so callers never receive a partly filled scope. The first four use
    /// short custom claim names, but the user id comes from the framework's
    /// ClaimTypes.NameIdentifier type. A token that carries the user id under a different claim
    /// type therefore fails here.
    /// </summary>
    public static AuthenticatedScope From(ClaimsPrincipal user) => new(
        ClaimValue.Required(user, "tenant_id"),
        ClaimValue.Required(user, "branch_id"),
        ClaimValue.Required(user, "terminal_id"),
        ClaimValue.Required(user, "warehouse_id"),
        ClaimValue.Required(user, ClaimTypes.NameIdentifier));
}
