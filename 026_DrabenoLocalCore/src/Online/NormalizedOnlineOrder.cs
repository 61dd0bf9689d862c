/*
 * Holds one online order as an immutable value after a provider's payload has been mapped onto a
 * single shape. The constructor copies each argument into the init-only property of the same name,
 * and Deconstruct hands the same values back in the same order. Because it is a record, equality
 * compares every property value, and `with` expressions make altered copies while leaving the
 * original unchanged. The constructor does no checks, so nullability, ranges and agreement between
 * the amounts depend entirely on the mapping code that builds it.
 */
namespace Drabeno.LocalCore.Online;

/// <summary>
/// Typed in-process DTO for an online order after a provider adapter has
/// mapped its raw, provider-shaped payload onto a single canonical shape.
/// Money is stored in the minor unit (bani) as <see cref="long"/>.
/// Strings must NEVER contain an unredacted secret, card, or raw payment
/// identifier.
/// </summary>
public sealed record NormalizedOnlineOrder
{
    /// <summary>
    /// The parameter order is the positional contract: 29 required values come first and 8 optional
    /// ones follow, so new optional fields belong at the end to keep existing positional calls
    /// compiling.
    /// </summary>
    public NormalizedOnlineOrder(
        string ProviderCode,
        string ProviderOrderId,
        string ProviderStoreId,
        string ProviderDisplayOrderId,
        string OrderType,
        string CustomerName,
        string CustomerPhoneMasked,
        string CustomerNote,
        string RestaurantNote,
        string DeliveryAddress,
        double? DeliveryLat,
        double? DeliveryLng,
        string DeliveryRegion,
        long SubtotalMinor,
        long DiscountMinor,
        long DeliveryFeeMinor,
        long ServiceFeeMinor,
        long TipMinor,
        long TotalMinor,
        string Currency,
        string PaymentStatus,
        string PaymentMethodRaw,
        string PaymentOwner,
        string DeliveryOwner,
        string ProviderStatusRaw,
        DateTimeOffset? RequestedDeliveryAt,
        DateTimeOffset? ScheduledAt,
        DateTimeOffset? ProviderEventTs,
        IReadOnlyList<NormalizedOnlineItem> Items,
        string? InitialStatus = null,
        bool IsTest = false,
        string? ProviderOrderCode = null,
        string? DeliveryInstructions = null,
        string? ProviderShortCode = null,
        IReadOnlyList<NormalizedOnlineDiscount>? Discounts = null,
        int? PreparationMinutes = null,
        DateTimeOffset? PromisedAt = null)
    {
        // The `this.` prefix is required because each parameter shares its property's name;
        // without it the line would assign the parameter to itself and leave the property at its
        // default.
        this.ProviderCode = ProviderCode;
        this.ProviderOrderId = ProviderOrderId;
        this.ProviderStoreId = ProviderStoreId;
        this.ProviderDisplayOrderId = ProviderDisplayOrderId;
        this.OrderType = OrderType;
        this.CustomerName = CustomerName;
        this.CustomerPhoneMasked = CustomerPhoneMasked;
        this.CustomerNote = CustomerNote;
        this.RestaurantNote = RestaurantNote;
        this.DeliveryAddress = DeliveryAddress;
        // Latitude and longitude are nullable independently, so code reading them should not
        // assume that one being set implies the other is.
        this.DeliveryLat = DeliveryLat;
        this.DeliveryLng = DeliveryLng;
        this.DeliveryRegion = DeliveryRegion;
        this.SubtotalMinor = SubtotalMinor;
        this.DiscountMinor = DiscountMinor;
        this.DeliveryFeeMinor = DeliveryFeeMinor;
        this.ServiceFeeMinor = ServiceFeeMinor;
        this.TipMinor = TipMinor;
        this.TotalMinor = TotalMinor;
        this.Currency = Currency;
        this.PaymentStatus = PaymentStatus;
        this.PaymentMethodRaw = PaymentMethodRaw;
        this.PaymentOwner = PaymentOwner;
        this.DeliveryOwner = DeliveryOwner;
        this.ProviderStatusRaw = ProviderStatusRaw;
        this.RequestedDeliveryAt = RequestedDeliveryAt;
        this.ScheduledAt = ScheduledAt;
        this.ProviderEventTs = ProviderEventTs;
        // The list reference is stored as passed, so a caller that later changes the underlying
        // list changes what this order exposes.
        this.Items = Items;
        // Omitted optional arguments leave these properties null, or false for IsTest, so readers
        // must treat null as "not supplied".
        this.InitialStatus = InitialStatus;
        this.IsTest = IsTest;
        this.ProviderOrderCode = ProviderOrderCode;
        this.DeliveryInstructions = DeliveryInstructions;
        this.ProviderShortCode = ProviderShortCode;
        this.Discounts = Discounts;
        this.PreparationMinutes = PreparationMinutes;
        this.PromisedAt = PromisedAt;
    }
    /// <summary>
    /// Init-only setters let object initializers and `with` expressions set values, while nothing
    /// can reassign them afterwards.
    /// </summary>
    public string ProviderCode { get; init; }
    public string ProviderOrderId { get; init; }
    public string ProviderStoreId { get; init; }
    public string ProviderDisplayOrderId { get; init; }
    public string OrderType { get; init; }
    public string CustomerName { get; init; }
    public string CustomerPhoneMasked { get; init; }
    public string CustomerNote { get; init; }
    public string RestaurantNote { get; init; }
    public string DeliveryAddress { get; init; }
    public double? DeliveryLat { get; init; }
    public double? DeliveryLng { get; init; }
    public string DeliveryRegion { get; init; }
    /// <summary>
    /// Amounts are whole minor units, so 25.90 in the order's currency is stored as 2590 and no
    /// rounding happens here.
    /// </summary>
    public long SubtotalMinor { get; init; }
    public long DiscountMinor { get; init; }
    public long DeliveryFeeMinor { get; init; }
    public long ServiceFeeMinor { get; init; }
    public long TipMinor { get; init; }
    /// <summary>
    /// TotalMinor is stored as given and is not recomputed from the other amounts. For example,
    /// subtotal 2590, discount 300, delivery 500, service 0 and tip 0 would only produce 2790 if
    /// the mapper wrote that value.
    /// </summary>
    public long TotalMinor { get; init; }
    public string Currency { get; init; }
    public string PaymentStatus { get; init; }
    public string PaymentMethodRaw { get; init; }
    public string PaymentOwner { get; init; }
    public string DeliveryOwner { get; init; }
    public string ProviderStatusRaw { get; init; }
    public DateTimeOffset? RequestedDeliveryAt { get; init; }
    public DateTimeOffset? ScheduledAt { get; init; }
    public DateTimeOffset? ProviderEventTs { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two orders with equal items held in
    /// different list instances compare as unequal.
    /// </summary>
    public IReadOnlyList<NormalizedOnlineItem> Items { get; init; }
    public string? InitialStatus { get; init; }
    public bool IsTest { get; init; }
    public string? ProviderOrderCode { get; init; }
    public string? DeliveryInstructions { get; init; }
    public string? ProviderShortCode { get; init; }
    /// <summary>
    /// Null here means no discount list was supplied, which readers may need to tell apart from an
    /// empty list.
    /// </summary>
    public IReadOnlyList<NormalizedOnlineDiscount>? Discounts { get; init; }
    public int? PreparationMinutes { get; init; }
    public DateTimeOffset? PromisedAt { get; init; }

    /// <summary>
    /// Supports positional deconstruction. A pattern or deconstructing assignment must list all 37
    /// values in constructor order, and adding a property means extending both the constructor and
    /// this method.
    /// </summary>
    public void Deconstruct(
        out string ProviderCode,
        out string ProviderOrderId,
        out string ProviderStoreId,
        out string ProviderDisplayOrderId,
        out string OrderType,
        out string CustomerName,
        out string CustomerPhoneMasked,
        out string CustomerNote,
        out string RestaurantNote,
        out string DeliveryAddress,
        out double? DeliveryLat,
        out double? DeliveryLng,
        out string DeliveryRegion,
        out long SubtotalMinor,
        out long DiscountMinor,
        out long DeliveryFeeMinor,
        out long ServiceFeeMinor,
        out long TipMinor,
        out long TotalMinor,
        out string Currency,
        out string PaymentStatus,
        out string PaymentMethodRaw,
        out string PaymentOwner,
        out string DeliveryOwner,
        out string ProviderStatusRaw,
        out DateTimeOffset? RequestedDeliveryAt,
        out DateTimeOffset? ScheduledAt,
        out DateTimeOffset? ProviderEventTs,
        out IReadOnlyList<NormalizedOnlineItem> Items,
        out string? InitialStatus,
        out bool IsTest,
        out string? ProviderOrderCode,
        out string? DeliveryInstructions,
        out string? ProviderShortCode,
        out IReadOnlyList<NormalizedOnlineDiscount>? Discounts,
        out int? PreparationMinutes,
        out DateTimeOffset? PromisedAt)
    {
        // The assignment order mirrors the constructor parameters exactly; reordering either one
        // silently swaps same-typed values for callers that deconstruct by position.
        ProviderCode = this.ProviderCode;
        ProviderOrderId = this.ProviderOrderId;
        ProviderStoreId = this.ProviderStoreId;
        ProviderDisplayOrderId = this.ProviderDisplayOrderId;
        OrderType = this.OrderType;
        CustomerName = this.CustomerName;
        CustomerPhoneMasked = this.CustomerPhoneMasked;
        CustomerNote = this.CustomerNote;
        RestaurantNote = this.RestaurantNote;
        DeliveryAddress = this.DeliveryAddress;
        DeliveryLat = this.DeliveryLat;
        DeliveryLng = this.DeliveryLng;
        DeliveryRegion = this.DeliveryRegion;
        SubtotalMinor = this.SubtotalMinor;
        DiscountMinor = this.DiscountMinor;
        DeliveryFeeMinor = this.DeliveryFeeMinor;
        ServiceFeeMinor = this.ServiceFeeMinor;
        TipMinor = this.TipMinor;
        TotalMinor = this.TotalMinor;
        Currency = this.Currency;
        PaymentStatus = this.PaymentStatus;
        PaymentMethodRaw = this.PaymentMethodRaw;
        PaymentOwner = this.PaymentOwner;
        DeliveryOwner = this.DeliveryOwner;
        ProviderStatusRaw = this.ProviderStatusRaw;
        RequestedDeliveryAt = this.RequestedDeliveryAt;
        ScheduledAt = this.ScheduledAt;
        ProviderEventTs = this.ProviderEventTs;
        // The out value is the same list instance the record holds, not a copy.
        Items = this.Items;
        InitialStatus = this.InitialStatus;
        IsTest = this.IsTest;
        ProviderOrderCode = this.ProviderOrderCode;
        DeliveryInstructions = this.DeliveryInstructions;
        ProviderShortCode = this.ProviderShortCode;
        Discounts = this.Discounts;
        PreparationMinutes = this.PreparationMinutes;
        PromisedAt = this.PromisedAt;
    }
}
