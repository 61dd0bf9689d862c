/*
 * Turns a WhatsApp order payload into the shared normalized order shape and builds the outbound
 * command for each order action. `Normalize` deserializes the raw JSON into `WhatsAppOrderPayload`
 * and maps its items and modifiers one to one. It clears delivery data for pickup orders. The
 * Build methods emit command names and camelCase payload keys that
 * `WhatsAppOrderNotifier.MessageFor` reads later to choose the customer reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Online.Providers;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary><see cref="RawProviderOrder.RawJson"/> gövdesini (<see cref="WhatsAppOrderPayload"/>)
/// <see cref="NormalizedOnlineOrder"/>'a çevirir ve WhatsApp kanalı için sipariş komutlarını kurar.</summary>
public sealed class WhatsAppMarketplaceProvider : IOnlineMarketplaceProvider
{
    /// <summary>
    /// Serves as `ProviderCode` and as the `provider_code` filter in the notifier's order lookup.
    /// Orders stored under a different value are not matched there.
    /// </summary>
    public const string Code = "whatsapp";

    /// <summary>
    /// Web defaults bind JSON names case-insensitively (`draftId` binds to `DraftId`). Serialized
    /// command payloads use camelCase keys such as `prepMinutes`.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public string ProviderCode => Code;

    /// <summary>
    /// The flags are positional, so their order must follow the `ProviderCapabilities` constructor
    /// parameters.
    /// </summary>
    public ProviderCapabilities GetCapabilities() => new(
        true, true, true, true, true, true, true,
        false, false, false, false, false, false, false,
        true,
        false, false, false);

    public NormalizedOnlineOrder Normalize(RawProviderOrder raw)
    {
        // Malformed JSON throws from the serializer. A literal JSON null yields null here and
        // becomes a `FormatException`.
        var payload = JsonSerializer.Deserialize<WhatsAppOrderPayload>(raw.RawJson, JsonOpts)
            ?? throw new FormatException("WhatsApp sipariş gövdesi çözümlenemedi.");
        // The comparison is exact and case-sensitive. Any other value, including the default
        // "DELIVERY" or "pickup" in lower case, is handled as delivery.
        var isPickup = payload.OrderType == "PICKUP";

        // `ProviderSku` is always null. Every modifier gets the fixed quantity 1000, whatever the
        // payload holds, plus its own unit price.
        var items = payload.Items.Select(i => new NormalizedOnlineItem(
            ProviderItemId: i.ProductId,
            ProviderSku: null,
            ProviderName: i.Name,
            Quantity: i.Quantity,
            UnitPriceMinor: i.UnitPriceMinor,
            TotalPriceMinor: i.TotalPriceMinor,
            CustomerNote: i.Note,
            Modifiers: i.Modifiers.Select(m => new NormalizedOnlineModifier(
                ProviderModifierId: m.OptionId, ProviderName: m.Name, Quantity: 1000, UnitPriceMinor: m.UnitPriceMinor)).ToList())).ToList();

        // The subtotal adds the item totals and does not recompute quantity × unit price. For
        // example, item totals of 2500 and 1500 give 4000. `TotalMinor` below comes straight from
        // the payload and is not derived from this subtotal.
        var subtotal = items.Sum(i => i.TotalPriceMinor);

        // `ProviderOrderId` is the draft id, which the notifier joins to
        // `whatsapp_order_drafts.id`. For pickup, the address, region and delivery fee are dropped
        // even if sent. Payment "CARD" maps to `CARD_ON_DELIVERY` and any other value to
        // `CASH_ON_DELIVERY`.
        return new NormalizedOnlineOrder(
            ProviderCode: Code,
            ProviderOrderId: payload.DraftId,
            ProviderStoreId: null,
            ProviderDisplayOrderId: null,
            OrderType: isPickup ? "PICKUP" : "DELIVERY",
            CustomerName: payload.CustomerName,
            CustomerPhoneMasked: payload.CustomerPhone,
            CustomerNote: payload.CustomerNote,
            RestaurantNote: "WhatsApp siparişi",
            DeliveryAddress: isPickup ? null : payload.DeliveryAddress,
            DeliveryLat: null,
            DeliveryLng: null,
            DeliveryRegion: isPickup ? null : payload.DeliveryRegion,
            SubtotalMinor: subtotal,
            DiscountMinor: 0,
            // PICKUP'ta teslimat ücreti yok.
            DeliveryFeeMinor: isPickup ? 0 : payload.DeliveryFeeMinor,
            ServiceFeeMinor: 0,
            TipMinor: 0,
            TotalMinor: payload.TotalMinor,
            Currency: "TRY",
            PaymentStatus: payload.PaymentMethod == "CARD" ? "CARD_ON_DELIVERY" : "CASH_ON_DELIVERY",
            PaymentMethodRaw: payload.PaymentMethod,
            PaymentOwner: "CUSTOMER",
            DeliveryOwner: isPickup ? "PICKUP" : "RESTAURANT",
            ProviderStatusRaw: "NEW",
            RequestedDeliveryAt: null,
            ScheduledAt: null,
            ProviderEventTs: null,
            Items: items);
    }

    /// <summary>
    /// The notifier turns `prepMinutes` above 0 into an estimated-time reply. A missing value or 0
    /// gives the plain acceptance text.
    /// </summary>
    public ProviderCommand BuildAccept(OnlineOrderRow order, int prepMinutes)
        => new("ORDER_ACCEPT", JsonSerializer.Serialize(new { prepMinutes }, JsonOpts));

    public ProviderCommand BuildReject(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", JsonSerializer.Serialize(new { reasonCode }, JsonOpts));

    /// <summary>
    /// Cancellation reuses `ORDER_REJECT`. The `status = CANCELLED` marker is what makes
    /// `MessageFor` pick the cancellation text instead of the rejection text.
    /// </summary>
    public ProviderCommand BuildCancel(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", JsonSerializer.Serialize(new { reasonCode, status = "CANCELLED" }, JsonOpts));

    /// <summary>
    /// Every status change is sent as `ORDER_READY`, and the notifier chooses the text from the
    /// status value. A status outside its list produces no message.
    /// </summary>
    public ProviderCommand BuildStatusUpdate(OnlineOrderRow order, string normalizedStatus)
        => new("ORDER_READY", JsonSerializer.Serialize(new { status = normalizedStatus }, JsonOpts));

    /// <summary>
    /// The notifier sends a reply only when `minutes` is above 0.
    /// </summary>
    public ProviderCommand BuildPrepTime(OnlineOrderRow order, int minutes)
        => new("PREP_TIME", JsonSerializer.Serialize(new { minutes }, JsonOpts));

    /// <summary>WhatsApp kanalındaki sipariş almayı açar ya da duraklatır.</summary>
    public ProviderCommand BuildStoreStatus(string status, int? pauseMinutes)
        => new(status == "ONLINE" ? "STORE_OPEN" : "STORE_PAUSE",
            JsonSerializer.Serialize(new { status, pauseMinutes }, JsonOpts));

    /// <summary>WhatsApp'ta ürün stok işaretlemesi yok; komut yüksüz kurulur.</summary>
    public ProviderCommand? BuildItemAvailability(
        IReadOnlyList<string> providerItemIds, bool available, DateTimeOffset? until, string? posProductId)
        => new("ITEM_AVAILABILITY", null);
}
