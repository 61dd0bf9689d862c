/*
 * A demo marketplace provider that reports every capability as supported, turns a raw order JSON
 * into a normalized order, and builds outgoing commands as a command name plus a serialized JSON
 * payload. Normalize is the inbound path: it deserializes the payload, fills defaults for missing
 * fields and computes line totals, subtotal and grand total in minor units. The Build methods are
 * the outbound path and read only the provider order id from the stored order row, so that id must
 * be the one Normalize put into ProviderOrderId. All reading and writing shares one set of
 * web-default JSON options.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Online.Providers;

/// <summary>Entegratörlerin DESTEKLEDİĞİ operasyonlar (set = destekler).</summary>
public sealed record ProviderCapabilities(
    bool ReceiveOrders = true,
    bool AcceptOrder = false,
    bool RejectOrder = false,
    bool CancelOrder = false,
    bool UpdatePrepTime = false,
    bool MarkReady = false,
    bool UpdateDeliveryStatus = false,
    bool StoreStatus = false,
    bool StoreHours = false,
    bool MenuSync = false,
    bool PartialMenuSync = false,
    bool ItemAvailability = false,
    bool PriceSync = false,
    bool CourierTracking = false,
    bool MerchantDelivery = false,
    bool Reports = false,
    bool SettlementReports = false,
    bool Promotions = false);

/// <summary>Provider'a gönderilecek komut ve JSON payload'u.</summary>
public sealed record ProviderCommand(string Command, string PayloadJson);

/// <summary>Provider'dan gelen ham sipariş payload'u — normalize edilmemiş hâl.</summary>
public sealed record RawProviderOrder(string ProviderCode, string RawJson);

/// <summary>Sadece test/demo realizasyonu.</summary>
public sealed class MockFoodProvider : IOnlineMarketplaceProvider
{
    public const string Code = "mock";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so a payload key like
    /// "orderId" binds to OrderId when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Money fields are long minor units, and a missing numeric key binds to 0, so an absent fee,
    /// tip or discount simply drops out of the total.
    /// </summary>
    public sealed class MockOrderPayload
    {
        public string OrderId { get; set; } = string.Empty;
        public string? DisplayOrderId { get; set; }
        public string? StoreId { get; set; }
        public string? OrderType { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? CustomerNote { get; set; }
        public string? RestaurantNote { get; set; }
        public string? DeliveryAddress { get; set; }
        public double? DeliveryLat { get; set; }
        public double? DeliveryLng { get; set; }
        public string? DeliveryRegion { get; set; }
        public long DiscountMinor { get; set; }
        public long DeliveryFeeMinor { get; set; }
        public long ServiceFeeMinor { get; set; }
        public long TipMinor { get; set; }
        public string? Currency { get; set; }
        public string? PaymentStatus { get; set; }
        public string? PaymentMethod { get; set; }
        public string? PaymentOwner { get; set; }
        public string? DeliveryOwner { get; set; }
        public List<MockItem>? Items { get; set; }
    }

    public sealed class MockItem
    {
        public string? ProductCode { get; set; }
        public string? Sku { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Normalize reads this as thousandths of a unit, so 1000 means one unit.
        /// </summary>
        public long Quantity { get; set; }
        public long UnitPriceMinor { get; set; }
        /// <summary>
        /// When present this replaces the computed line total. Normalize never adds modifier prices
        /// itself, so this value is the only way they reach the subtotal.
        /// </summary>
        public long? TotalPriceMinor { get; set; }
        public string? Note { get; set; }
        public List<MockModifier>? Modifiers { get; set; }
    }

    public sealed class MockModifier
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public long Quantity { get; set; }
        public long UnitPriceMinor { get; set; }
    }

    public string ProviderCode => Code;

    /// <summary>
    /// Every flag is set, so any capability check lets all operations through for this provider.
    /// </summary>
    public ProviderCapabilities GetCapabilities() => new(
        ReceiveOrders: true, AcceptOrder: true, RejectOrder: true, CancelOrder: true,
        UpdatePrepTime: true, MarkReady: true, UpdateDeliveryStatus: true, StoreStatus: true,
        StoreHours: true, MenuSync: true, PartialMenuSync: true, ItemAvailability: true,
        PriceSync: true, CourierTracking: true, MerchantDelivery: true, Reports: true,
        SettlementReports: true, Promotions: true);

    public NormalizedOnlineOrder Normalize(RawProviderOrder raw)
    {
        // A JSON literal null deserializes to null and becomes a FormatException here. Malformed
        // JSON throws the serializer's JsonException instead.
        var p = JsonSerializer.Deserialize<MockOrderPayload>(raw.RawJson, JsonOpts)
            ?? throw new FormatException("Mock sipariş payload'ı çözümlenemedi.");

        var items = (p.Items ?? new List<MockItem>()).Select(i =>
        {
            // A zero or negative quantity falls back to 1000, which is one unit.
            var qty = i.Quantity <= 0 ? 1000 : i.Quantity;
            // Example: unit price 2500 and quantity 2000 (two units) give 2500 * 2000 / 1000 =
            // 5000. Integer division truncates, so price 333 and quantity 1500 give 499.
            var total = i.TotalPriceMinor ?? (i.UnitPriceMinor * qty / 1000);
            // The name falls back to the product code, then to a fixed label. Modifier quantities
            // use the same 1000 default.
            return new NormalizedOnlineItem(
                i.ProductCode, i.Sku, i.Name ?? i.ProductCode ?? "Ürün",
                qty, i.UnitPriceMinor, total, i.Note,
                (i.Modifiers ?? new List<MockModifier>()).Select(m => new NormalizedOnlineModifier(
                    m.Code, m.Name ?? m.Code ?? "Ek", m.Quantity <= 0 ? 1000 : m.Quantity, m.UnitPriceMinor)).ToList());
        }).ToList();

        // The subtotal is only the sum of line totals. Modifier unit prices are carried on the
        // items but are not added here.
        var subtotal = items.Sum(i => i.TotalPriceMinor);
        // Example: subtotal 5000, delivery 1000, service 200, tip 0 and discount 500 give 5700. A
        // discount larger than the rest yields a negative total.
        var grand = subtotal + p.DeliveryFeeMinor + p.ServiceFeeMinor + p.TipMinor - p.DiscountMinor;

        // Blank text fields get fixed defaults: DELIVERY, TRY, PLATFORM_PREPAID and PLATFORM. The
        // display id falls back to the order id, and the phone is copied as given into
        // CustomerPhoneMasked. The status always starts as NEW and every timestamp is null.
        return new NormalizedOnlineOrder(
            ProviderCode: Code,
            ProviderOrderId: p.OrderId,
            ProviderStoreId: p.StoreId,
            ProviderDisplayOrderId: p.DisplayOrderId ?? p.OrderId,
            OrderType: string.IsNullOrWhiteSpace(p.OrderType) ? "DELIVERY" : p.OrderType!,
            CustomerName: p.CustomerName,
            CustomerPhoneMasked: p.CustomerPhone,
            CustomerNote: p.CustomerNote,
            RestaurantNote: p.RestaurantNote,
            DeliveryAddress: p.DeliveryAddress,
            DeliveryLat: p.DeliveryLat,
            DeliveryLng: p.DeliveryLng,
            DeliveryRegion: p.DeliveryRegion,
            SubtotalMinor: subtotal,
            DiscountMinor: p.DiscountMinor,
            DeliveryFeeMinor: p.DeliveryFeeMinor,
            ServiceFeeMinor: p.ServiceFeeMinor,
            TipMinor: p.TipMinor,
            TotalMinor: grand,
            Currency: string.IsNullOrWhiteSpace(p.Currency) ? "TRY" : p.Currency!,
            PaymentStatus: string.IsNullOrWhiteSpace(p.PaymentStatus) ? "PLATFORM_PREPAID" : p.PaymentStatus!,
            PaymentMethodRaw: p.PaymentMethod,
            PaymentOwner: string.IsNullOrWhiteSpace(p.PaymentOwner) ? "PLATFORM" : p.PaymentOwner!,
            DeliveryOwner: string.IsNullOrWhiteSpace(p.DeliveryOwner) ? "PLATFORM" : p.DeliveryOwner!,
            ProviderStatusRaw: "NEW",
            RequestedDeliveryAt: null, ScheduledAt: null, ProviderEventTs: null,
            Items: items);
    }

    /// <summary>
    /// Only ProviderOrderId is read from the row; prepMinutes is sent as given.
    /// </summary>
    public ProviderCommand BuildAccept(OnlineOrderRow order, int prepMinutes)
        => new("ORDER_ACCEPT", JsonSerializer.Serialize(new { orderId = order.ProviderOrderId, prepMinutes }, JsonOpts));

    public ProviderCommand BuildReject(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", JsonSerializer.Serialize(new { orderId = order.ProviderOrderId, reasonCode }, JsonOpts));

    /// <summary>
    /// This uses the same command name as a reject. The two are told apart only by the payload's
    /// status field, CANCELLED.
    /// </summary>
    public ProviderCommand BuildCancel(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", JsonSerializer.Serialize(new { orderId = order.ProviderOrderId, status = "CANCELLED", reasonCode }, JsonOpts));

    /// <summary>
    /// The command name is fixed, and the normalized status is carried in the payload's status
    /// field.
    /// </summary>
    public ProviderCommand BuildStatusUpdate(OnlineOrderRow order, string normalizedStatus)
        => new("ORDER_READY", JsonSerializer.Serialize(new { orderId = order.ProviderOrderId, status = normalizedStatus }, JsonOpts));

    public ProviderCommand BuildPrepTime(OnlineOrderRow order, int minutes)
        => new("PREP_TIME", JsonSerializer.Serialize(new { orderId = order.ProviderOrderId, minutes }, JsonOpts));

    /// <summary>
    /// A null until or posProductId is written as a JSON null, because these options do not skip
    /// nulls.
    /// </summary>
    public ProviderCommand BuildItemAvailability(IReadOnlyList<string> providerItemIds, bool available, DateTimeOffset? until, string? posProductId)
        => new("ITEM_AVAILABILITY", JsonSerializer.Serialize(new { providerItemIds, available, until, posProductId }, JsonOpts));

    /// <summary>
    /// Only the exact string "ONLINE" opens the store. Any other value, including other casing,
    /// maps to STORE_PAUSE, and the raw status is echoed in the payload.
    /// </summary>
    public ProviderCommand BuildStoreStatus(string status, int? pauseMinutes)
        => new(status == "ONLINE" ? "STORE_OPEN" : "STORE_PAUSE",
            JsonSerializer.Serialize(new { status, pauseMinutes }, JsonOpts));
}
