/*
 * Defines a fixed set of role templates, each pairing a code, a display name, a description and a
 * flat array of permission strings, and collects them in one array for listing. Permissions are
 * plain strings with no hierarchy or inheritance between templates: where one role covers another,
 * it does so only because the same strings are written out again in its list. Nothing here checks
 * or grants permissions; the templates are data that other code reads.
 */
namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Küçük esnaf için hazır rol şablonları. Geliştirici tarafından kod içinde sabittir;
/// runtime override yoktur. Yönetici bu şablonlardan kullanıcı atayıp yetki verebilir.
/// </summary>
public static class RoleTemplates
{
    /// <summary>
    /// No template in All uses this name, so it stands apart from the listed roles rather than
    /// being one of them.
    /// </summary>
    public const string SuperAdminName = "İşletme Sahibi (Tam Yetki)";

    /// <summary>
    /// Every Cashier permission also appears in Operator's list; that stays true only if a
    /// permission added here is also added to Operator.
    /// </summary>
    public static readonly RoleTemplate Cashier = new(
        "CASHIER", "Kasiyer",
        "Satış, iade ve ödeme alır; para çekmecesini açar.",
        new[]
        {
            "product.view", "product.sold_out",
            "sale.create", "sale.park", "sale.refund", "sale.refund.receipt_lookup",
            "discount.apply", "loyalty.redeem",
            "payment.cash", "payment.card", "payment.credit", "payment.gift", "payment.meal_card",
            "cari.view", "pro_cari.view",
            "drawer.open", "day_end.close",
            "online.order.view", "online.order.accept", "online.order.reject",
            "online.order.cancel", "online.store.status.change"
        });

    /// <summary>
    /// Takes payments only by cash and card, unlike Cashier, and adds the restaurant.check
    /// permissions, including restaurant.check.void_sent_line.
    /// </summary>
    public static readonly RoleTemplate Waiter = new(
        "WAITER", "Garson",
        "Masada adisyon açar, sipariş girer ve mutfağa gönderir.",
        new[]
        {
            "product.view", "product.sold_out",
            "restaurant.check.manage", "restaurant.check.close", "restaurant.check.void_sent_line",
            "discount.apply",
            "payment.cash", "payment.card",
            "online.order.view", "online.order.accept", "online.order.reject",
            "online.order.cancel", "online.store.status.change"
        });

    /// <summary>
    /// Can view online orders and change store status, but has none of the accept, reject or cancel
    /// order permissions that Waiter and Cashier hold; its three courier.dispatch entries are also
    /// in Operator, while courier.dispatch.reassign is held only by Operator.
    /// </summary>
    public static readonly RoleTemplate Courier = new(
        "COURIER", "Kurye",
        "Paket siparişi teslim eder, teslimatta tahsilat yapar.",
        new[]
        {
            "product.view",
            "restaurant.check.manage", "restaurant.check.close",
            "payment.cash", "payment.card",
            "online.order.view", "online.store.status.change",
            "courier.dispatch.view", "courier.dispatch.assign", "courier.dispatch.complete"
        });

    /// <summary>
    /// The broadest template: it repeats the Cashier, Waiter, Courier, Kitchen and SalesAssociate
    /// permissions and adds management ones. It has none of the stock.count, stock.transfer,
    /// purchase.order, stock.lot or field_sales permissions, so it does not cover StockKeeper or
    /// the field sales templates.
    /// </summary>
    public static readonly RoleTemplate Operator = new(
        "OPERATOR", "Müdür",
        "Günlük yönetim: ürün, fiyat, stok, kasa ve raporlar; yönetici onayı verir.",
        new[]
        {
            // Yönetici onayı
            "manager.approve",
            // Tüm kasiyer yetkileri dahil
            "product.view", "product.manage", "product.sold_out", "stock.adjust",
            "sale.create", "sale.refund", "sale.refund.receipt_lookup", "sale.refund.receiptless",
            "sale.cancel", "sale.park", "sale.fiscal.recover",
            "product.price.change",
            "discount.apply", "loyalty.redeem", "payment.split_payment.advanced",
            // Müdür cari limit/eksiye şartlarını aşabilir; admin onayı bunun üstüne ayrı.
            "cari.credit_limit.exceed_approve", "stock.negative.exceed_approve",
            "payment.cash", "payment.card", "payment.credit", "payment.gift", "payment.meal_card",
            "payment.ikram", "odenmez.kisi.manage",
            // Denetim & rapor
            "audit.view", "report.view", "report.export", "report.branch.view",
            // Yazıcılar
            "printer.manage", "printer.test",
            // Kasa operasyonları
            "drawer.open", "day_end.close",
            "receipt.template.view",
            "receipt.template.manage",
            // Cari
            "cari.view", "cari.manage", "cari.hareket.create",
            // Pro Cari & Gider & Kasa & Şube
            "pro_cari.view", "pro_cari.assign", "pro_cari.rule_manage", "pro_cari.override_discount", "pro_cari.progress_adjust", "pro_cari.report",
            "gider.view", "gider.manage",
            "kasa.view", "kasa.manage", "kasa.hareket.create",
            "branch.view",
            "payment_method.view", "payment_method.manage",
            "customer_display.manage",
            // Restoran yetkileri
            "restaurant.check.manage", "restaurant.check.close", "restaurant.check.void_sent_line", "restaurant.check.line_price", "restaurant.check.reopen",
            "restaurant.menu.manage", "restaurant.kitchen.operate", "restaurant.table.manage",
            "attendance.view", "attendance.report.view",
            "recipe.view", "recipe.manage", "cost.view",
            "stock.waste.view", "stock.waste.create", "production.create",
            // Online sipariş & pazaryeri & kurye dağıtımı
            "online.order.view", "online.order.accept", "online.order.reject",
            "online.order.cancel", "online.store.status.change",
            "online.provider.config", "online.product.mapping", "online.report.view", "online.settlement.view",
            "courier.dispatch.view", "courier.dispatch.assign", "courier.dispatch.reassign", "courier.dispatch.complete",
            "courier.manage", "courier.settlement.view", "courier.settlement.receive", "courier.settlement.close",
            "courier.adjustment.create", "courier.shortage.writeoff"
        });

    /// <summary>
    /// Holds only field_sales permissions, and every one of them is repeated in FieldSalesManager.
    /// </summary>
    public static readonly RoleTemplate FieldSalesRep = new(
        "FIELD_SALES_REP", "Plasiyer (Saha Satış)",
        "Sahada müşteriden sipariş ve tahsilat alır.",
        new[]
        {
            "field_sales.order.view", "field_sales.order.create", "field_sales.order.edit", "field_sales.order.cancel",
            "field_sales.discount", "field_sales.customer.read", "field_sales.customer.balance_read",
            "field_sales.price.read", "field_sales.stock.read", "field_sales.collection.read",
            "field_sales.collection.create", "field_sales.return.create", "field_sales.route.read"
        });

    /// <summary>
    /// Extends the FieldSalesRep list with view_all, manage, the two overrides, route.manage and
    /// admin; report.view is its only permission outside field_sales.
    /// </summary>
    public static readonly RoleTemplate FieldSalesManager = new(
        "FIELD_SALES_MANAGER", "Saha Satış Yöneticisi",
        "Plasiyerleri, rotaları ve saha siparişlerini yönetir.",
        new[]
        {
            "field_sales.order.view", "field_sales.order.create", "field_sales.order.edit", "field_sales.order.cancel",
            "field_sales.order.view_all", "field_sales.order.manage",
            "field_sales.discount", "field_sales.discount.override",
            "field_sales.customer.read", "field_sales.customer.balance_read", "field_sales.price.read",
            "field_sales.stock.read", "field_sales.price.override",
            "field_sales.collection.read", "field_sales.collection.create", "field_sales.return.create",
            "field_sales.route.read", "field_sales.route.manage", "field_sales.admin",
            "report.view"
        });

    /// <summary>
    /// restaurant.kitchen.operate is otherwise held only by Operator.
    /// </summary>
    public static readonly RoleTemplate Kitchen = new(
        "KITCHEN", "Mutfak Personeli",
        "Mutfak ekranında gelen siparişleri hazırlar.",
        new[]
        {
            "product.view", "product.sold_out",
            "restaurant.kitchen.operate"
        });

    /// <summary>
    /// Its stock.count, stock.transfer, purchase.order and stock.lot permissions appear in no other
    /// template, and stock.adjust is shared only with Operator.
    /// </summary>
    public static readonly RoleTemplate StockKeeper = new(
        "STOCK_KEEPER", "Depo Sorumlusu",
        "Stok sayımı, depolar arası transfer ve mal kabulü yapar.",
        new[]
        {
            "product.view",
            "stock.adjust",
            "stock.count.view", "stock.count.manage",
            "stock.transfer.view", "stock.transfer.manage", "stock.transfer.receive",
            "purchase.order.view", "purchase.order.receive",
            "stock.lot.view", "stock.lot.manage"
        });

    /// <summary>
    /// Can create and park sales but holds no payment, refund or drawer permission; both sale
    /// permissions are also in Cashier and Operator.
    /// </summary>
    public static readonly RoleTemplate SalesAssociate = new(
        "SALES_ASSOCIATE", "Satış Danışmanı",
        "Müşteriye ürün bulur, sepeti hazırlayıp kasaya bırakır.",
        new[]
        {
            "product.view",
            "sale.create", "sale.park"
        });

    /// <summary>
    /// Static readonly fields are initialized in textual order, so this array must stay below the
    /// templates it lists; placed above them, it would hold nulls. Its order puts Operator first
    /// rather than following declaration order, and a new template is listed only once it is added
    /// here.
    /// </summary>
    public static readonly RoleTemplate[] All =
    {
        Operator, Cashier, SalesAssociate, StockKeeper,
        Waiter, Kitchen, Courier,
        FieldSalesRep, FieldSalesManager
    };

    /// <summary>
    /// As a record, equality compares Permissions by array reference rather than by content, so two
    /// templates with identical permission strings in separate arrays are not equal.
    /// </summary>
    public sealed record RoleTemplate(string Code, string Name, string Description, string[] Permissions);
}
