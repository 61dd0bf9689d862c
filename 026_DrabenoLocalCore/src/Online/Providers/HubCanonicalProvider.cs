/*
 * Reads Hub JSON envelopes into core types and builds the JSON commands sent back to the Hub.
 * TryReadEvent and TryReadStoreEvent only recognize an envelope and lift its header fields,
 * returning false for an unrecognized schema or malformed JSON. Normalize turns a full order
 * envelope into a NormalizedOnlineOrder and throws when required parts are absent. All parsing
 * goes through the Str, Obj, Arr, Long, Minor and Time helpers. These give null, an empty sequence
 * or zero instead of throwing when a field is missing or has the wrong JSON kind. The Build
 * methods serialize anonymous objects keyed by the order's ProviderOrderId or by ProviderCode,
 * which is the only per-instance state.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Online.Providers;

/// <summary>
/// API DOCUMENTEN cocuk firmalarindan ayri tek kanonik Hub saglayicisi
/// (v1 beyaz-etiket). <c>IngestService.DispatchHubEventAsync</c> normalize
/// eder; burada yalnizca ham olay okuyucu + komut kurucular.
/// </summary>
public sealed class HubCanonicalProvider : IOnlineMarketplaceProvider, IHubEventProvider
{
    /// <summary>
    /// Order envelopes must carry exactly this schema string. TryReadEvent, Normalize and
    /// ReadPreparationMinutes all compare it with ordinal equality, so any other version is
    /// refused.
    /// </summary>
    public const string Schema = "drabeno.hub.order.v1";
    public const string StoreEventSchema = "drabeno.hub.store-event.v1";
    /// <summary>
    /// Store events are matched by this prefix rather than by StoreEventSchema. Any schema
    /// beginning with it is accepted, and the full string is kept on the resulting HubStoreEvent.
    /// </summary>
    public const string StoreEventSchemaPrefix = "drabeno.hub.store-event.";

    // Hub, uygulanan hazirlik suresini kanonik siparis metadata'sinda,
    // kur anindaki Hub snapshot'i olarak tasir; sayi/string latin-ondalik
    // kabul edilir, eksik/anlamsiz deger null = yok sayilir (v1.6.5).
    internal const int MaxPreparationMinutes = 240;

    /// <summary>
    /// The code is stored unchanged. It becomes ProviderCode on every normalized order and the
    /// partner field of availability and store-status commands.
    /// </summary>
    public HubCanonicalProvider(string providerCode)
    {
        ProviderCode = providerCode;
    }

    /// <summary>
    /// Dinlenen ve menüsü eşitlenen pazaryeri kod listesini yapilandirma
    /// degerinden cozer (Configuration = oncelik; yoksa yalnizca gateway
    /// acik runtime'larda dort kodlu varsayilan, degilse bos liste).
    /// </summary>
    public static IReadOnlyList<string> ResolveProviderCodes(string? configured, bool gatewayEnabled)
    {
        // A configured value always wins, even an empty or all-comma one, and in that case yields
        // an empty list rather than the defaults.
        if (configured is not null)
        {
            // Entries are trimmed, blanks are dropped, and the rest are lower-cased and
            // de-duplicated in first-seen order: " Yemeksepeti, ,uber_eats,yemeksepeti" gives
            // [yemeksepeti, uber_eats].
            return configured.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToList();
        }

        // With nothing configured and the gateway on, the shared static default list instance is
        // returned.
        return gatewayEnabled
            ? DefaultHubProviderCodes
            : Array.Empty<string>();
    }

    // Hub canli sozlesmesindeki beyaz-etiket pazaryeri kodlari (ref:
    // restaurant-connect.v1 partner-connectivity.md §2.1.1); gateway acik
    // runtime'larda ProviderCodes yapilandirilmamissa varsayilan olarak
    // dinlenir + menüsü eşitlenir (Configuration her zaman onceklidir).
    public static readonly IReadOnlyList<string> DefaultHubProviderCodes =
        ["yemeksepeti", "trendyol_go", "uber_eats", "migros_yemek"];

    public string ProviderCode { get; }

    /// <summary>
    /// Eighteen positional flags whose meaning follows the parameter order of ProviderCapabilities,
    /// so a change to that order shifts every value here.
    /// </summary>
    public ProviderCapabilities GetCapabilities() => new(
        true,
        true,
        true,
        true,
        false,        // Hub ready→end courier lifecycle'a eşler
        true,
        true,
        true,
        false, false, false, true,
        false, false, false, false, false, false);

    /// <summary>
    /// Hub zarfını (<c>order.created/updated/cancelled</c>) cekirdek tipine
    /// okur. true = kanonik Hub saglayicisi olay turu.
    /// </summary>
    public bool TryReadEvent(string rawJson, out HubOrderEvent? ev)
    {
        ev = null;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;
            // Str returns null for a non-object root or for a missing or non-string schema, so
            // such input returns false here before GetProperty can throw.
            if (Str(root, "schema") != Schema) return false;
            // A missing order property throws KeyNotFoundException, which is caught below as a
            // false result. An order that is present but not an object still reads, giving an
            // empty HubOrderId and a null CanonicalStatus.
            var order = root.GetProperty("order");
            ev = new HubOrderEvent(
                EventType: Str(root, "eventType") ?? "",
                HubOrderId: Str(order, "id") ?? "",
                CanonicalStatus: Str(order, "status"),
                ReasonCode: Str(root, "reasonCode"));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Only parse and lookup failures become false; any other exception propagates to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Hub <c>drabeno.hub.store-event.v1</c> zarfini (schema.md §28)
    /// cekirdek tipine okur: kanallarin sunucular arasi duyurulari.
    /// true = kanonik Hub saglayicisi
    /// platform-mesaji zarfi; ortak uc nokta olay kimligi/hash akisini
    /// <c>order.*</c> akisiyla ayni kurallarla (§2.5, §11) yurutur.
    /// </summary>
    public static bool TryReadStoreEvent(string rawJson, out HubStoreEvent? ev)
    {
        ev = null;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;
            var schema = Str(root, "schema");
            // Only an ordinal prefix match is done, so an envelope with any version suffix is read
            // with this same field layout.
            if (schema is null || !schema.StartsWith(StoreEventSchemaPrefix, StringComparison.Ordinal))
                return false;
            // Available is tri-state. A JSON true or false gives the bool, while a missing field
            // or any other kind, such as the string "true", gives null.
            ev = new HubStoreEvent(
                Schema: schema,
                EventType: Str(root, "eventType") ?? "",
                EventId: Str(root, "eventId"),
                ReasonCode: Str(root, "reasonCode"),
                ProviderCode: Str(root, "providerCode"),
                ProductId: Str(root, "productId"),
                SentProductId: Str(root, "sentProductId"),
                Available: root.TryGetProperty("available", out var avail) &&
                           avail.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? avail.GetBoolean() : null,
                Message: Str(root, "message"),
                OccurredAt: Time(root, "occurredAt"));
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, because the helpers above return null rather than
            // throw on missing or mistyped fields.
            return false;
        }
    }

    public NormalizedOnlineOrder Normalize(RawProviderOrder raw)
    {
        // Unlike the TryRead methods, failures here are exceptions. Malformed JSON throws
        // JsonException, a wrong schema or missing order id throws InvalidOperationException, and
        // a missing order or totals property throws KeyNotFoundException.
        using var doc = JsonDocument.Parse(raw.RawJson);
        var root = doc.RootElement;
        if (Str(root, "schema") != Schema)
            throw new InvalidOperationException("Hub şeması bekleniyordu (drabeno.hub.order.v1).");

        var order = root.GetProperty("order");
        var totals = order.GetProperty("totals");
        // Currency comes only from grandTotal.currency; a missing grandTotal object or currency
        // string falls back to TRY.
        var currency = Obj(totals, "grandTotal") is { } gt ? Str(gt, "currency") ?? "TRY" : "TRY";

        // Item identity prefers canonicalProductId, then externalCode, then providerItemId.
        // Quantities stay in thousandths and missing money fields read as 0. The ToList calls
        // force the lazy Select and Flatten while the JsonDocument is still alive, since
        // JsonElement values cannot be read after it is disposed.
        var items = Arr(order, "items").Select(i => new NormalizedOnlineItem(
            ProviderItemId: Str(i, "canonicalProductId") ?? Str(i, "externalCode") ?? Str(i, "providerItemId"),
            ProviderSku: Str(i, "externalCode"),
            ProviderName: Str(i, "name") ?? "",
            Quantity: Long(i, "quantityMilli"),
            UnitPriceMinor: Minor(i, "unitPrice"),
            TotalPriceMinor: Minor(i, "totalPrice"),
            CustomerNote: Str(i, "note"),
            Modifiers: Flatten(Arr(i, "modifiers"), "").ToList(),
            ProviderLineId: Str(i, "lineId"))).ToList();

        // Only the first payment entry is read. With no payments, FirstOrDefault yields a default
        // JsonElement of kind Undefined, which the ValueKind checks turn into a null collection.
        var payment = Arr(order, "payments").FirstOrDefault();
        var collection = payment.ValueKind == JsonValueKind.Object ? Str(payment, "collection") : null;
        // Only the three known collection values pass through. Anything else, including a missing
        // payment, becomes UNKNOWN, which in turn makes PaymentOwner CUSTOMER.
        var paymentKind = collection switch
        {
            "PLATFORM_PREPAID" => "PLATFORM_PREPAID",
            "CASH_ON_DELIVERY" => "CASH_ON_DELIVERY",
            "CARD_ON_DELIVERY" => "CARD_ON_DELIVERY",
            _ => "UNKNOWN"
        };

        var delivery = Obj(order, "delivery");
        var owner = delivery is { } d ? Str(d, "owner") : null;
        // A missing delivery object or an unrecognized owner defaults to PLATFORM.
        var ownerKind = owner switch
        {
            "RESTAURANT" => "RESTAURANT",
            "THIRD_PARTY" => "THIRD_PARTY",
            "PICKUP" => "PICKUP",
            _ => "PLATFORM"
        };

        var customer = Obj(order, "customer");
        var address = Obj(order, "deliveryAddress");
        // metadata feeds ProviderOrderCode, ProviderShortCode, PreparationMinutes and PromisedAt,
        // so when it is absent all four are null.
        var metadata = Obj(order, "metadata");

        // Address parts line1, line2, district and city are joined with ", " and blank ones are
        // skipped. Coordinates arrive as integer millionths, so a latitudeE6 of 41015137 becomes
        // 41.015137. Discounts with a zero or missing amount are dropped, and an unknown
        // fulfillmentType becomes DELIVERY.
        return new NormalizedOnlineOrder(
            ProviderCode: ProviderCode,
            ProviderOrderId: Str(order, "id") ?? throw new InvalidOperationException("Hub sipariş kimliği yok."),
            ProviderStoreId: Str(order, "providerStoreId"),
            ProviderDisplayOrderId: Str(order, "displayId"),
            OrderType: Str(order, "fulfillmentType") switch
            {
                "PICKUP" => "PICKUP",
                "DINE_IN" => "DINE_IN",
                _ => "DELIVERY"
            },
            CustomerName: customer is { } c1 ? Str(c1, "name") : null,
            CustomerPhoneMasked: MaskPhone(customer is { } c2 ? Str(c2, "phone") : null),
            CustomerNote: Str(order, "customerNote"),
            RestaurantNote: Str(order, "restaurantNote"),
            DeliveryAddress: address is { } a
                ? string.Join(", ", new[] { Str(a, "line1"), Str(a, "line2"), Str(a, "district"), Str(a, "city") }
                    .Where(s => !string.IsNullOrWhiteSpace(s)))
                : null,
            DeliveryLat: address is { } l1 && l1.TryGetProperty("latitudeE6", out var la) && la.ValueKind == JsonValueKind.Number
                ? la.GetInt64() / 1_000_000.0 : null,
            DeliveryLng: address is { } l2 && l2.TryGetProperty("longitudeE6", out var lo) && lo.ValueKind == JsonValueKind.Number
                ? lo.GetInt64() / 1_000_000.0 : null,
            DeliveryRegion: address is { } l3 ? Str(l3, "district") : null,
            SubtotalMinor: Minor(totals, "subtotal"),
            DiscountMinor: Minor(totals, "discountTotal"),
            DeliveryFeeMinor: Minor(totals, "deliveryFee"),
            ServiceFeeMinor: Minor(totals, "serviceFee"),
            TipMinor: Minor(totals, "tip"),
            TotalMinor: Minor(totals, "grandTotal"),
            Currency: currency,
            PaymentStatus: paymentKind,
            PaymentMethodRaw: payment.ValueKind == JsonValueKind.Object ? Str(payment, "methodRaw") : null,
            PaymentOwner: paymentKind == "PLATFORM_PREPAID" ? "PLATFORM" : "CUSTOMER",
            DeliveryOwner: ownerKind,
            ProviderStatusRaw: Str(order, "providerStatus"),
            RequestedDeliveryAt: delivery is { } d2 ? Time(d2, "estimatedDeliveryAt") : null,
            ScheduledAt: Time(order, "scheduledAt"),
            ProviderEventTs: Time(root, "occurredAt"),
            Items: items,
            InitialStatus: InitialStatusOf(Str(order, "status")),
            IsTest: order.TryGetProperty("isTestOrder", out var tst) && tst.ValueKind == JsonValueKind.True,
            ProviderOrderCode: metadata is { } m3 ? Str(m3, "code") : null,
            DeliveryInstructions: address is { } a2 && Str(a2, "instructions") is { } ins
                                         && !string.IsNullOrWhiteSpace(ins) ? ins.Trim() : null,
            ProviderShortCode: metadata is { } m4 && Str(m4, "shortCode") is { } sc
                          && !string.IsNullOrWhiteSpace(sc) ? sc.Trim() : null,
            Discounts: Arr(order, "discounts")
                .Select(d => new NormalizedOnlineDiscount(
                    Name: Str(d, "name") ?? "",
                    AmountMinor: Minor(d, "amount"),
                    SponsoredBy: Str(d, "sponsoredBy"),
                    ProviderReference: Str(d, "providerReference")))
                .Where(d => d.AmountMinor != 0)
                .ToList(),
            PreparationMinutes: PreparationMinutesOf(metadata),
            PromisedAt: metadata is { } m5 ? Time(m5, "promisedAt") : null);
    }

    /// <summary>
    /// Reads only the preparation time from a raw order envelope, without full normalization.
    /// Malformed JSON, another schema or a non-object order all give null instead of throwing.
    /// </summary>
    public static int? ReadPreparationMinutes(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;
            if (Str(root, "schema") != Schema) return null;
            return Obj(root, "order") is { } order ? PreparationMinutesOf(Obj(order, "metadata")) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// <c>metadata.preparationMinutes</c> (v1.6.5, §17.1): pozitif tam sayi
    /// (sayi ya da latin ondalik string), buyuk degerler
    /// MaxPreparationMinutes'a sabitlenir. Hurda okuma patlatmaz:
    /// null = yok say, zarf kendisi gecerli kalir.
    /// </summary>
    private static int? PreparationMinutesOf(JsonElement? metadata)
    {
        // An absent metadata object or preparationMinutes field means no value.
        if (metadata is not { } mm || !mm.TryGetProperty("preparationMinutes", out var raw)) return null;

        long value;
        // Accepts an integral JSON number or a trimmed invariant-culture integer string. A
        // fractional number like 12.5, a boolean, or text such as "abc" gives null.
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt64(out var n)) value = n;
        else if (raw.ValueKind == JsonValueKind.String
                 && long.TryParse(raw.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
            value = s;
        else return null;

        // Zero and negatives mean no value, and large values are capped: 45 stays 45 while 300
        // becomes 240. The cap also keeps the int cast in range.
        return value <= 0 ? null : (int)Math.Min(value, MaxPreparationMinutes);
    }

    // Yalnizca kabul edilmis asamadaki durumlar baslangic durumu olarak
    // verilir; bilinmeyen sağlayıcı durumu kasıtlı olarak null kalır.
    private static string? InitialStatusOf(string? canonical)
    {
        // MapStatus gives null for an unknown or null canonical status. A mapped status is kept
        // only if OnlineOrderStateMachine.IsAcceptedStage approves it.
        var initial = MapStatus(canonical);
        return initial is not null && OnlineOrderStateMachine.IsAcceptedStage(initial) ? initial : null;
    }

    /// <summary>
    /// Recursively flattens nested modifiers depth-first, emitting each child right after its
    /// parent and prefixing it with the ancestor path. A child "Drink" under "Menu" becomes "Menu ›
    /// Drink", and its own child "Ice" becomes "Menu › Drink › Ice".
    /// </summary>
    private static IEnumerable<NormalizedOnlineModifier> Flatten(IEnumerable<JsonElement> mods, string prefix)
    {
        foreach (var m in mods)
        {
            // A missing name appends nothing, so that node carries only its parent's prefix, and
            // its children get that prefix plus the separator.
            var name = prefix + Str(m, "name");
            yield return new NormalizedOnlineModifier(
                ProviderModifierId: Str(m, "canonicalOptionId") ?? Str(m, "externalCode") ?? Str(m, "providerModifierId"),
                ProviderName: name,
                Quantity: Long(m, "quantityMilli"),
                UnitPriceMinor: Minor(m, "unitPrice"));
            foreach (var child in Flatten(Arr(m, "children"), name + " › "))
                yield return child;
        }
    }

    /// <summary>
    /// Each order command sends the order's ProviderOrderId as eventId in its JSON body.
    /// </summary>
    public ProviderCommand BuildAccept(OnlineOrderRow order, int prepMinutes)
        => new("ORDER_ACCEPT", Json(new { eventId = order.ProviderOrderId, action = "accept", preparationMinutes = prepMinutes }));

    public ProviderCommand BuildReject(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", Json(new { eventId = order.ProviderOrderId, action = "reject", reasonCode }));

    /// <summary>
    /// Cancellation is sent as a status action with CANCELLED and the given reason code, under the
    /// ORDER_REJECT command name.
    /// </summary>
    public ProviderCommand BuildCancel(OnlineOrderRow order, string reasonCode)
        => new("ORDER_REJECT", Json(new { eventId = order.ProviderOrderId, action = "status", status = "CANCELLED", reasonCode }));

    /// <summary>
    /// READY_FOR_PICKUP is folded into READY. Every other status, known or not, is sent unchanged,
    /// and all of them go under the ORDER_READY command name.
    /// </summary>
    public ProviderCommand BuildStatusUpdate(OnlineOrderRow order, string normalizedStatus)
    {
        // Hub → kanonik durum sözlüğü.
        var status = normalizedStatus switch
        {
            "READY" or "READY_FOR_PICKUP" => "READY",
            "PICKED_UP" => "PICKED_UP",
            "DELIVERED" => "DELIVERED",
            "PREPARING" => "PREPARING",
            _ => normalizedStatus
        };
        return new ProviderCommand("ORDER_READY", Json(new { eventId = order.ProviderOrderId, action = "status", status }));
    }

    /// <summary>
    /// Quantities are passed straight into quantityMilli, so callers supply thousandths. requestId
    /// and reasonCode are copied verbatim.
    /// </summary>
    public ProviderCommand BuildItemsChange(OnlineOrderRow order, IReadOnlyList<(string ProductId, long Quantity)> lines, string reasonCode, string requestId)
        => new("ITEMS_CHANGE", Json(new
        {
            eventId = order.ProviderOrderId,
            action = "modify_items",
            requestId,
            reasonCode,
            items = lines.Select(l => new { productId = l.ProductId, quantityMilli = l.Quantity })
        }));

    public ProviderCommand BuildPrepTime(OnlineOrderRow order, int minutes)
        => new("PREP_TIME", Json(new { eventId = order.ProviderOrderId, action = "prep_time", preparationMinutes = minutes }));

    /// <summary>
    /// until is serialized only when marking items unavailable; with available set to true it is
    /// sent as null whatever the caller passes.
    /// </summary>
    public ProviderCommand BuildItemAvailability(IReadOnlyList<string> providerItemIds, bool available, DateTimeOffset? until, string? posProductId)
        => new("ITEM_AVAILABILITY", Json(new
        {
            action = "availability",
            partner = ProviderCode,
            productIds = providerItemIds,
            available,
            until = available ? null : until,
            posProductId
        }));

    /// <summary>
    /// Only the exact string ONLINE opens the store. Any other status, including lower-case online,
    /// becomes STORE_PAUSE with status CLOSED, and pauseMinutes is passed through even when null.
    /// </summary>
    public ProviderCommand BuildStoreStatus(string status, int? pauseMinutes)
        => new(status == "ONLINE" ? "STORE_OPEN" : "STORE_PAUSE",
               Json(new { action = "store_status", status = status == "ONLINE" ? "OPEN" : "CLOSED", pauseMinutes, partner = ProviderCode }));

    /// <summary>
    /// Maps Hub canonical order status to core status. DISPATCHED joins PICKED_UP, FAILED becomes
    /// DELIVERY_FAILED, and unknown or null input gives null.
    /// </summary>
    public static string? MapStatus(string? canonical) => canonical switch
    {
        "ACCEPTED" => "ACCEPTED",
        "PREPARING" => "PREPARING",
        "READY" => "READY",
        "PICKED_UP" or "DISPATCHED" => "PICKED_UP",
        "DELIVERED" => "DELIVERED",
        "CANCELLED" => "CANCELLED",
        "REJECTED" => "REJECTED",
        "FAILED" => "DELIVERY_FAILED",
        _ => null
    };

    // ---- JSON yardımcıları ----

    private static string Json(object o) => JsonSerializer.Serialize(o);

    /// <summary>
    /// Drops every non-digit and keeps only the last four digits visible. A ten-digit number
    /// becomes six asterisks followed by its last four digits, while four or fewer digits are fully
    /// masked. Null, empty or whitespace input is returned unchanged.
    /// </summary>
    private static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return phone;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return digits.Length > 4 ? new string('*', digits.Length - 4) + digits[^4..] : new string('*', digits.Length);
    }

    /// <summary>
    /// Only JSON strings count, so a number-valued field such as a numeric id reads as null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static JsonElement? Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : null;

    /// <summary>
    /// The array is copied into a list so callers can enumerate it more than once. A missing or
    /// non-array field gives an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>
    /// Missing or non-number fields read as 0. GetInt64 still throws FormatException for a number
    /// that is not an integer within long range.
    /// </summary>
    private static long Long(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0;

    // Tüm Hub para alanları { amountMinor } nesnesi (API DOCUMENTEN §Money).
    private static long Minor(JsonElement e, string name)
        => Obj(e, name) is { } m && m.TryGetProperty("amountMinor", out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0;

    // Hub zaman damgaları RFC 3339; offset korunur, UTC'ye çevrilmez.
    private static System.DateTimeOffset? Time(JsonElement e, string name)
    {
        // Parses with invariant culture. A string without an offset is taken as UTC through
        // AssumeUniversal, and an unparsable or non-string value gives null.
        var s = Str(e, name);
        return s is not null && System.DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;
    }
}
